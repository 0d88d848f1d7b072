using System.Text.Json;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Agent;

/// <summary>
/// Everything DesktopLocalHost keeps across restarts: the bound session, the grants, the runs and
/// the operation records.
/// </summary>
public sealed class LocalHostState
{
    public LocalSessionIdentity? Session { get; set; }
    public List<PersistedGrant> Grants { get; set; } = [];
    public List<LocalRunSnapshot> Runs { get; set; } = [];
    public List<LocalOperationSnapshot> Operations { get; set; } = [];
}

/// <summary>
/// A client grant as stored. Only the hash of the token is kept; the plain token is returned once
/// when the grant is issued.
/// </summary>
public sealed class PersistedGrant
{
    public string Id { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string TokenHash { get; set; } = "";
    public string ActorId { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public long Generation { get; set; }
    public List<string> ToolNames { get; set; } = [];
    public bool CanDelegate { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public bool Revoked { get; set; }
    public string? PairingId { get; set; }

    public LocalGrantInfo Info() => new(Id, ClientName, ToolNames.ToArray(), CanDelegate, ExpiresAt, Revoked, PairingId);
}

/// <summary>
/// One tool call as recorded by the host: PendingApproval, Prepared, Executing, Completed, Failed,
/// Uncertain, Reconciled, Rejected or Revoked.
/// </summary>
public sealed class LocalOperationSnapshot
{
    public string Id { get; set; } = "";
    public string ActorId { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public long Generation { get; set; }
    public string? GrantId { get; set; }
    public string? PairingId { get; set; }
    public string? RunId { get; set; }
    public string ToolName { get; set; } = "";
    public JsonElement Arguments { get; set; }
    public string ArgumentHash { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public string Status { get; set; } = "Prepared";
    public string? Error { get; set; }
    public JsonElement? Result { get; set; }
    public DesktopOperationIdentity? AuthoritativeIdentity { get; set; }

    /// <summary>The line a list shows for this operation.</summary>
    public string Title => $"{CreatedAt.ToLocalTime():MM/dd HH:mm} · {ToolName} · {Status}";
}

public sealed record LocalRunEvent(long Sequence, string RunId, string Kind, string Text, DateTimeOffset CreatedAt, JsonElement? Data = null);

/// <summary>
/// One local agent run: Queued, Running, AwaitingApproval, then Completed, Failed, Cancelled or
/// Interrupted.
/// </summary>
public sealed class LocalRunSnapshot
{
    public string Id { get; set; } = "";
    public string OperationId { get; set; } = "";
    public string ConversationId { get; set; } = "";
    public string ActorId { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public long Generation { get; set; }
    public string? GrantId { get; set; }
    public string Prompt { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public int TokenBudget { get; set; }
    public int MaxRounds { get; set; }
    public List<string>? AllowedToolNames { get; set; }
    public string Status { get; set; } = "Queued";
    public string? ErrorCode { get; set; }
    public string? Output { get; set; }
    public string RuntimeStateJson { get; set; } = "";
    public List<LocalRunEvent> Events { get; set; } = [];

    /// <summary>The line a list shows for this run.</summary>
    public string Summary => $"{CreatedAt.ToLocalTime():MM/dd HH:mm} · {Status} · {Prompt}";
}

/// <summary>
/// Keeps the host state as one JSON file under the runtime folder. A save writes a temporary file
/// and moves it over the old one, so a crash never leaves a half-written state.
/// </summary>
public sealed class LocalStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;

    public LocalStateStore(string dataDirectory)
        => _path = Path.Combine(Path.GetFullPath(dataDirectory), "local-host-state.json");

    public async Task<LocalHostState> LoadAsync(CancellationToken ct)
    {
        if (!File.Exists(_path)) return new LocalHostState();
        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<LocalHostState>(stream, JsonOptions, ct) ?? new LocalHostState();
    }

    public async Task SaveAsync(LocalHostState state, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions), ct);
            File.Move(temporary, _path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>Deep copies, so callers outside the host cannot change its state.</summary>
    public static LocalRunSnapshot Copy(LocalRunSnapshot run) => Clone(run);

    public static LocalOperationSnapshot Copy(LocalOperationSnapshot operation) => Clone(operation);

    private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions), JsonOptions)!;
}
