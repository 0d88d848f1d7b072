/*
 * Filters the assistant tool catalog down to what one signed-in actor may use. The actor is looked
 * up first, and the call fails if none exists; then each catalog tool is kept if it has no
 * required action or if the authorization service accepts that action for the actor. The result
 * keeps catalog order and is what the intent router offers the model.
 */
namespace BraneRen.Milanor.Application;

using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

public sealed class AssistantToolCatalogService : IAssistantToolCatalogService
{
    private readonly IActorDirectory actorDirectory;
    private readonly IMilanorAuthorization authorization;

    public AssistantToolCatalogService(IActorDirectory actorDirectory, IMilanorAuthorization authorization)
    {
        this.actorDirectory = actorDirectory;
        this.authorization = authorization;
    }

    public async Task<IReadOnlyList<AssistantToolDefinition>> GetAvailableAsync(OperationContext context, CancellationToken cancellationToken)
    {
        // An unknown actor stops the whole call with a sign-in validation error before any tool is
        // checked.
        var actor = await actorDirectory.GetAsync(context.ActorId, cancellationToken);
        if (actor is null)
        {
            throw new DomainValidationException("请先登录。");
        }

        var available = new List<AssistantToolDefinition>();
        foreach (var tool in AssistantToolCatalog.All)
        {
            if (string.IsNullOrWhiteSpace(tool.RequiredAction))
            {
                available.Add(tool);
                continue;
            }

            // An action name outside MilanorAction silently drops the tool.
            if (!Enum.TryParse<MilanorAction>(tool.RequiredAction, true, out var action))
            {
                continue;
            }

            // A ForbiddenOperationException only drops this tool; any other exception aborts the
            // whole listing. Tools sharing an action trigger one authorization call each.
            try
            {
                await authorization.EnsureAsync(context.ActorId, action, cancellationToken: cancellationToken);
                available.Add(tool);
            }
            catch (ForbiddenOperationException)
            {
            }
        }

        return available;
    }
}
