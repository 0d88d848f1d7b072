/*
 * Builds a versioned tool contract (ToolSpec) that records a tool's binding, side-effect class,
 * replay policy, approval, scope, tenancy and lifetime fields, plus input and output JSON schemas.
 * FromTool derives a spec from an ITool, checking the optional IToolReadOnly and
 * IToolLifecycleMetadata interfaces to pick defaults. BuildSchema turns the tool's parameter set
 * into a JSON-schema-like object.
 */
using System.Text.Json;
using BraneRen.Core.Agent;

namespace BraneRen.Core.Interfaces;

public enum ToolBindingKind
{
    Local,
    Plugin,
    Mcp
}

/// <summary>Coarse-grained side effect category used by policy and replay controls.</summary>
public enum ToolSideEffectClass
{
    Unknown = 0,
    ReadOnly = 1,
    WriteIdempotent = 2,
    WriteNonIdempotent = 3,
    ExternalMutation = 4,
    BrowserControl = 5,
    RemoteExecution = 6
}

/// <summary>
/// Versioned tool contract independent of the physical implementation location.
/// </summary>
public sealed record ToolSpec
{
    /// <summary>
    /// Every spec that does not set ContractVersion carries this value.
    /// </summary>
    public const string CurrentContractVersion = "2";

    public string ContractVersion { get; init; } = CurrentContractVersion;
    public required string Name { get; init; }
    public string Provider { get; init; } = "braneren";
    public string Version { get; init; } = "1.0.0";
    public string Description { get; init; } = string.Empty;
    public string BindingId { get; init; } = string.Empty;
    public ToolBindingKind BindingKind { get; init; }

    /// <summary>Side effect class used by policy before invoking the tool.</summary>
    public ToolSideEffectClass SideEffects { get; init; } = ToolSideEffectClass.Unknown;

    /// <summary>How an interrupted run should treat this tool during resume.</summary>
    public AgentReplayPolicy ReplayPolicy { get; init; } = AgentReplayPolicy.HumanResume;

    public int TimeoutSeconds { get; init; } = 120;
    public bool RequiresApproval { get; init; }
    public bool RequiresCheckpoint { get; init; }
    public bool SupportsPreview { get; init; }
    public bool SupportsCancellation { get; init; } = true;
    public string[] RequiredScopes { get; init; } = Array.Empty<string>();
    public string? TenantId { get; init; }
    public string? OwnerId { get; init; }
    public string? WorkspaceId { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public DateTimeOffset? RevokedAtUtc { get; init; }
    /// <summary>
    /// Both schemas default to a bare object type, so a spec built without schemas still has valid
    /// JSON elements.
    /// </summary>
    public JsonElement InputSchema { get; init; } = JsonSerializer.SerializeToElement(new { type = "object" });
    public JsonElement OutputSchema { get; init; } = JsonSerializer.SerializeToElement(new { type = "object" });

    public static ToolSpec FromTool(
        ITool tool,
        string? bindingId = null,
        string? tenantId = null,
        string? workspaceId = null,
        string? ownerId = null,
        bool requiresApproval = false)
    {
        ArgumentNullException.ThrowIfNull(tool);
        // A tool counts as read-only only when it implements IToolReadOnly and reports true. Every
        // other tool is treated as a non-idempotent writer that needs a checkpoint and human
        // resume.
        var isReadOnly = tool is IToolReadOnly readOnly && readOnly.IsReadOnly;
        var lifecycle = tool as IToolLifecycleMetadata;

        // An explicit bindingId, tenantId, ownerId or workspaceId overrides the lifecycle
        // metadata. A blank binding becomes "local:" plus the tool name, so a tool named "grep"
        // becomes "local:grep".
        return new ToolSpec
        {
            Name = tool.Name,
            Version = lifecycle?.Version ?? "1.0.0",
            Description = tool.Description ?? string.Empty,
            BindingId = string.IsNullOrWhiteSpace(bindingId) ? $"local:{tool.Name}" : bindingId,
            SideEffects = isReadOnly ? ToolSideEffectClass.ReadOnly : ToolSideEffectClass.WriteNonIdempotent,
            ReplayPolicy = isReadOnly ? AgentReplayPolicy.RetrySafe : AgentReplayPolicy.HumanResume,
            RequiresApproval = requiresApproval,
            RequiresCheckpoint = !isReadOnly,
            SupportsPreview = false,
            TenantId = tenantId ?? lifecycle?.TenantId,
            OwnerId = ownerId ?? lifecycle?.OwnerId,
            WorkspaceId = workspaceId ?? lifecycle?.WorkspaceId,
            ExpiresAtUtc = lifecycle?.ExpiresAtUtc,
            RevokedAtUtc = lifecycle?.RevokedAtUtc,
            InputSchema = BuildSchema(tool.Parameters),
            OutputSchema = JsonSerializer.SerializeToElement(new { type = "object" })
        };
    }

    private static JsonElement BuildSchema(ToolParameters parameters)
    {
        // A property with no type is emitted as "string". The verbatim @enum name serializes as
        // the JSON key "enum".
        var properties = parameters.Properties.ToDictionary(
            pair => pair.Key,
            pair => (object)new
            {
                type = pair.Value.Type ?? "string",
                description = pair.Value.Description,
                @enum = pair.Value.Enum
            });

        // The result takes the form {"type":"object","properties":{...},"required":[...]}, where
        // required is copied from the tool's parameters.
        return JsonSerializer.SerializeToElement(new
        {
            type = "object",
            properties,
            required = parameters.Required
        });
    }
}
