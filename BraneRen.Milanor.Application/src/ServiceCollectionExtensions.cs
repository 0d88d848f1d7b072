/*
 * Registers the application layer's services in a dependency-injection container through one
 * extension call, returning the same collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BraneRen.Milanor.Application;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Calling this twice adds duplicate registrations, and resolving a single service then returns
    /// the last one added.
    /// </summary>
    public static IServiceCollection AddMilanorApplication(this IServiceCollection services)
    {
        // Registered as a fixed singleton instance, so any service taking a TimeProvider reads the
        // system clock.
        services.AddSingleton(TimeProvider.System);
        // As a singleton the nickname policy is shared by all scopes, so it must not depend on the
        // scoped services below.
        services.AddSingleton<INicknamePolicy, NicknamePolicy>();
        // Scoped and registered by concrete type, so all services resolved in one scope share a
        // single memory context.
        services.AddScoped<AssistantMemoryContext>();
        services.AddScoped<IUserBusinessMemoryService, UserBusinessMemoryService>();
        services.AddScoped<IWithdrawalPolicyConfigurationService, WithdrawalPolicyConfigurationService>();
        services.AddScoped<ITaskService, TaskService>();
        // Registered by class only, so callers must request these two by concrete type.
        services.AddScoped<TaskExpirationService>();
        services.AddScoped<TaskDraftService>();
        services.AddScoped<IActorService, ActorService>();
        services.AddScoped<IOperationsService, OperationsService>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<ITaskTemplateService, TaskTemplateService>();
        services.AddScoped<ITaskIntakeService, TaskIntakeService>();
        services.AddScoped<ISupplierAssistantService, SupplierAssistantService>();
        services.AddScoped<IAssistantIntentRouter, AssistantIntentRouter>();
        services.AddScoped<IAssistantActionPlanService, AssistantActionPlanService>();
        services.AddScoped<IAssistantToolCatalogService, AssistantToolCatalogService>();
        services.AddScoped<ITaskSearchService, TaskSearchService>();
        services.AddScoped<IOperationsAutomationService, OperationsAutomationService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<ISystemMessageService, SystemMessageService>();
        return services;
    }
}
