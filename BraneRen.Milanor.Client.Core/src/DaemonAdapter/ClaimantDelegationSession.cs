using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraneRen.Daemon.Contracts;

namespace BraneRen.Milanor.DaemonAdapter;

/// <summary>
/// Delegation to 行之 for one signed-in actor of one 共工 service. Receipts and pending delegated
/// submissions are kept as JSON files under {data}/delegation/{scope}/, where the scope is the
/// SHA-256 of service address and actor (also the client scope 行之 knows this session by). The
/// live connection is held in memory only; the pairing generation (which pairing a receipt was
/// started under) and the local resume token are kept beside the receipts, so a pairing resumed
/// over the local pipe keeps its generation across restarts.
/// </summary>
public sealed class ClaimantDelegationSession : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _folder;
    private readonly string _scope;
    private readonly SemaphoreSlim _files = new(1, 1);
    private PairingState _pairing;

    private sealed record PairingState(string? PairingId, long Generation, string? ResumeToken);

    public ClaimantDelegationSession(string dataDirectory, string apiBaseUrl, string actorId)
    {
        _scope = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(apiBaseUrl.TrimEnd('/') + "\n" + actorId)));
        _folder = Path.Combine(dataDirectory, "delegation", _scope);
        // An unreadable pairing file only loses the generation and resume token: the next pairing
        // starts a new generation.
        try { _pairing = JsonSerializer.Deserialize<PairingState>(File.ReadAllText(Path.Combine(_folder, "pairing.json")), Json) ?? new(null, 0, null); }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { _pairing = new(null, 0, null); }
    }

    public MilanorBraneRenDelegationClient? Connection { get; private set; }
    public long PairingGeneration => _pairing.Generation;

    /// <summary>Pairs from the text 行之 generated («生成并复制»).</summary>
    public async Task PairAsync(string pairing, CancellationToken ct)
        => await AdoptAsync(await MilanorBraneRenDelegationClient.PairAsync(pairing, _scope, ct), null, ct);

    /// <summary>
    /// Asks the 行之 of this user and session for a pairing over the local pipe, waiting until 行之
    /// answers; the first time 行之 asks its user to confirm the workspace for the task titled.
    /// </summary>
    public async Task PairLocalAsync(string title, CancellationToken ct)
    {
        LocalDelegationPairingResponse response;
        await using (var pipe = new NamedPipeClientStream(".", LocalDelegationPairingProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly))
        {
            await pipe.ConnectAsync(ct);
            await LocalDelegationPairingProtocol.WriteAsync(pipe, new LocalDelegationPairingRequest(_scope, title, _pairing.ResumeToken ?? ""), ct);
            response = await LocalDelegationPairingProtocol.ReadAsync<LocalDelegationPairingResponse>(pipe, ct);
        }
        if (response is not { Status: "paired", Pairing: { } text })
            throw new MilanorDelegationException(response.Status, $"行之没有完成连接（{response.Status}）。");
        await AdoptAsync(await MilanorBraneRenDelegationClient.PairAsync(text, _scope, ct),
            LocalDelegationPairingProtocol.IsKey(response.ResumeToken) ? response.ResumeToken : null, ct);
    }

    /// <summary>Forgets the connection here; the authorization and its runs stay in 行之.</summary>
    public Task DisconnectAsync()
    {
        var connection = Connection;
        Connection = null;
        connection?.Dispose();
        return Task.CompletedTask;
    }

    public Task<ClaimantDelegationReceipt?> ReadAsync(Guid taskId, Guid assignmentId, CancellationToken ct)
        => ReadFileAsync<ClaimantDelegationReceipt>(Receipt(taskId, assignmentId), ct);

    public async Task<ClaimantDelegationReceipt> SaveAsync(ClaimantDelegationReceipt receipt, CancellationToken ct)
    {
        await WriteFileAsync(Receipt(receipt.TaskId, receipt.AssignmentId), receipt, ct);
        return receipt;
    }

    public Task<ClaimantDelegationReceipt> AcknowledgeClosedAsync(ClaimantDelegationReceipt receipt, CancellationToken ct)
        => SaveAsync(receipt with { ManuallyClosed = true }, ct);

    public Task<PendingDelegatedSubmission?> ReadSubmissionAsync(Guid taskId, Guid assignmentId, CancellationToken ct)
        => ReadFileAsync<PendingDelegatedSubmission>(Submission(taskId, assignmentId), ct);

    public Task SaveSubmissionAsync(Guid taskId, PendingDelegatedSubmission submission, CancellationToken ct)
        => WriteFileAsync(Submission(taskId, submission.Request.AssignmentId), submission, ct);

    /// <summary>Removes the saved submission only while it is still the one given (same key).</summary>
    public async Task ClearSubmissionAsync(Guid taskId, PendingDelegatedSubmission submission)
    {
        var path = Submission(taskId, submission.Request.AssignmentId);
        await _files.WaitAsync();
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<PendingDelegatedSubmission>(await File.ReadAllBytesAsync(path), Json)?.Key == submission.Key) File.Delete(path);
        }
        finally { _files.Release(); }
    }

    public ValueTask DisposeAsync() => new(DisconnectAsync());

    /// <summary>
    /// Makes a new connection current. The same authorization as before (a resumed pairing) keeps
    /// its generation; another one gets a new, larger generation.
    /// </summary>
    private async Task AdoptAsync(MilanorBraneRenDelegationClient connection, string? resumeToken, CancellationToken ct)
    {
        var generation = connection.PairingId == _pairing.PairingId && _pairing.Generation != 0
            ? _pairing.Generation : Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _pairing.Generation + 1);
        var state = new PairingState(connection.PairingId, generation, resumeToken);
        try
        {
            await WriteFileAsync(Path.Combine(_folder, "pairing.json"), state, ct);
        }
        catch
        {
            connection.Dispose();
            throw;
        }
        _pairing = state;
        var previous = Connection;
        Connection = connection;
        previous?.Dispose();
    }

    private string Receipt(Guid taskId, Guid assignmentId) => Path.Combine(_folder, "receipts", $"{taskId:N}.{assignmentId:N}.json");
    private string Submission(Guid taskId, Guid assignmentId) => Path.Combine(_folder, "submissions", $"{taskId:N}.{assignmentId:N}.json");

    private async Task<T?> ReadFileAsync<T>(string path, CancellationToken ct) where T : class
    {
        await _files.WaitAsync(ct);
        try
        {
            if (!File.Exists(path)) return null;
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, Json, ct);
        }
        finally { _files.Release(); }
    }

    /// <summary>Writes through a temporary file moved over the target, so a file is never half written.</summary>
    private async Task WriteFileAsync<T>(string path, T value, CancellationToken ct)
    {
        await _files.WaitAsync(ct);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(value, Json), ct);
            File.Move(temporary, path, true);
        }
        finally
        {
            File.Delete(temporary);
            _files.Release();
        }
    }
}
