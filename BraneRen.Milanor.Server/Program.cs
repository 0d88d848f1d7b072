using BraneRen.Milanor.Application;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;
using BraneRen.Milanor.Server;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
services.AddMilanorApplication();
services.AddSingleton<ITaskRepository, InMemoryTaskRepository>();
services.AddSingleton<InMemoryActorDirectory>();
services.AddSingleton<IActorDirectory>(provider => provider.GetRequiredService<InMemoryActorDirectory>());
services.AddSingleton<ICredentialService>(provider => provider.GetRequiredService<InMemoryActorDirectory>());
services.AddSingleton<InMemoryJournal>();
services.AddSingleton<IAuditWriter>(provider => provider.GetRequiredService<InMemoryJournal>());
services.AddSingleton<IOutboxWriter>(provider => provider.GetRequiredService<InMemoryJournal>());
services.AddSingleton<IOutboxReader>(provider => provider.GetRequiredService<InMemoryJournal>());
services.AddSingleton<ITaskTemplateStore, InMemoryTaskTemplateStore>();
services.AddSingleton<ITaskIntakeRunStore, InMemoryTaskIntakeRunStore>();
services.AddSingleton<InMemoryNotificationStores>();
services.AddSingleton<INotificationReadStore>(provider => provider.GetRequiredService<InMemoryNotificationStores>());
services.AddSingleton<ISystemMessageStore>(provider => provider.GetRequiredService<InMemoryNotificationStores>());
services.AddSingleton<InMemorySettingsStores>();
services.AddSingleton<IUserBusinessMemoryStore>(provider => provider.GetRequiredService<InMemorySettingsStores>());
services.AddSingleton<IWithdrawalPolicyConfigurationStore>(provider => provider.GetRequiredService<InMemorySettingsStores>());
services.AddSingleton<IBusinessAgentConfigurationStore, InMemoryBusinessAgentConfigurationStore>();
services.AddSingleton<IAgentRunStore, InMemoryAgentRunStore>();
services.AddHostedService<QueuedAgentRunWorker>();
services.AddSingleton<LedgerBalanceService>();
services.AddSingleton<IBalanceService>(provider => provider.GetRequiredService<LedgerBalanceService>());
services.AddSingleton<IPlatformRewardService, PlatformRewardService>();
services.AddSingleton<SessionTokens>();
services.AddSingleton<ITokenIssuer>(provider => provider.GetRequiredService<SessionTokens>());
services.AddSingleton<PasswordIdentityService>();
services.AddSingleton<IIdentityService>(provider => provider.GetRequiredService<PasswordIdentityService>());
services.AddSingleton<IRegistrationService>(provider => provider.GetRequiredService<PasswordIdentityService>());
services.AddSingleton<IMilanorAuthorization, MilanorServerAuthorization>();
services.AddSingleton<ReceiptOperationExecutor>();
services.AddSingleton<IOperationExecutor>(provider => provider.GetRequiredService<ReceiptOperationExecutor>());
services.AddScoped<IUserProfileService, UserProfileService>();
services.AddSingleton<BlobStore>();
services.AddSingleton<DeliveryArtifactStore>();
services.AddSingleton<IDeliveryArtifactValidator>(provider => provider.GetRequiredService<DeliveryArtifactStore>());
services.AddSingleton<DesktopInferenceRuns>();
services.AddDataProtection();
services.AddSingleton<IBusinessAgentSecretProtector, DataProtectionSecretProtector>();
// The assistant answers by rule until operations configure a model route; business memory wraps it.
services.AddSingleton<RuleBasedConversationAssistant>();
services.AddHttpClient<OpenAiCompatibleConversationAssistant>();
services.AddHttpClient();
services.AddScoped<IConversationAssistant>(provider => new MemoryAwareConversationAssistant(
    provider.GetRequiredService<OpenAiCompatibleConversationAssistant>(),
    provider.GetRequiredService<IUserBusinessMemoryService>(),
    provider.GetRequiredService<AssistantMemoryContext>()));

var app = builder.Build();
await SeedOperatorAsync(app);
app.UseMilanorErrors();
app.UseMilanorSessions();
app.MapGet("/health", () => new ServiceHealthResponse("ok", "milanor"));
app.MapMilanorAuthRoutes();
app.MapMilanorSignInRoutes();
app.MapMilanorTaskRoutes();
app.MapMilanorAssistantRoutes();
app.MapMilanorAccountRoutes();
app.MapMilanorDesktopRoutes();
app.MapMilanorOperationsRoutes();
app.Run();

// The operations console needs one super-admin to sign in and grant everyone else.
static async Task SeedOperatorAsync(WebApplication app)
{
    var actorId = app.Configuration["Milanor:SeedOperator:ActorId"];
    var password = app.Configuration["Milanor:SeedOperator:Password"];
    if (string.IsNullOrWhiteSpace(actorId) || string.IsNullOrWhiteSpace(password)) return;
    var actors = app.Services.GetRequiredService<InMemoryActorDirectory>();
    await actors.AddAsync(new MilanorActorRecord(actorId, MilanorActorRole.SuperAdmin, true, DateTimeOffset.UtcNow, "system", "运营管理员"), default);
    await actors.SetPasswordAsync(actorId, password, default);
}

public partial class Program;
