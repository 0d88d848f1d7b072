/*
 * Coordinates a single lease owner across processes using four files in one root directory: the
 * lease state JSON, an exclusive lock file, an append-only JSONL audit log, and a fencing counter.
 * AcquireOrRenew and Release each create the directory and take the lock file first; every
 * "Unsafe" helper assumes that lock is held. A live lease held by another owner is rejected and
 * audited. The same owner renews, keeping its lease id, acquisition time and token. Anyone else
 * acquires with a fresh id and the next fencing token. ReadState and ReadAudit read without the
 * lock.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraneRen.Core.Evaluation;

/// <summary>
/// Single-active-leader fencing token backed by one file and one audit trail.
/// A second owner is rejected until the active lease expires or is released.
/// </summary>
public sealed class FileBraneRenTraceLeaderLease : IBraneRenTraceLeaseProvider
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, shared by the state file and
    /// the audit rows.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The lock is retried every 15 ms for about 5 s, roughly 333 attempts, before the IOException
    /// escapes.
    /// </summary>
    private const int LockTimeoutMilliseconds = 5_000;
    private const int LockRetryMilliseconds = 15;

    private readonly string _rootDirectory;
    private readonly string _statePath;
    private readonly string _lockPath;
    private readonly string _auditPath;
    private readonly string _fencingPath;
    private readonly string _ownerId;
    private readonly TimeSpan _duration;
    private readonly IBraneRenTraceClock _clock;

    public FileBraneRenTraceLeaderLease(
        string rootDirectory,
        string ownerId,
        TimeSpan duration,
        IBraneRenTraceClock? clock = null)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            throw new ArgumentException(
                "A trace root directory is required.",
                nameof(rootDirectory));
        if (string.IsNullOrWhiteSpace(ownerId))
            throw new ArgumentException("A leader lease owner is required.", nameof(ownerId));
        if (duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duration), "Leader lease duration must be positive.");

        // The path is made absolute once, so all derived file paths stay fixed even if the working
        // directory changes later.
        _rootDirectory = Path.GetFullPath(rootDirectory);
        _statePath = Path.Combine(_rootDirectory, ".trace-leader-lease.json");
        _lockPath = Path.Combine(_rootDirectory, ".trace-leader-lease.lock");
        _auditPath = Path.Combine(_rootDirectory, ".trace-leader-lease.audit.jsonl");
        _fencingPath = Path.Combine(_rootDirectory, ".trace-leader-lease.fencing");
        // The id is trimmed here, but comparisons elsewhere are ordinal, so " a" matches "a" while
        // "A" does not.
        _ownerId = ownerId.Trim();
        _duration = duration;
        _clock = clock ?? new SystemBraneRenTraceClock();
    }

    public string OwnerId => _ownerId;
    public TimeSpan Duration => _duration;
    public string StatePath => _statePath;
    public string AuditPath => _auditPath;
    public string FencingPath => _fencingPath;

    /// <summary>Acquires or renews the lease, incrementing the fencing token on ownership changes.</summary>
    public BraneRenTraceLeaderLeaseState AcquireOrRenew(CancellationToken cancellationToken = default)
    {
        // The directory must exist before the lock file inside it can be opened.
        Directory.CreateDirectory(_rootDirectory);
        // The lock stays held until this method returns, when disposing the stream closes the
        // file.
        using var fileLock = AcquireFileLock(cancellationToken);

        var now = _clock.UtcNow;
        var current = ReadStateUnsafe();
        // Expiry uses a strict comparison, so a lease whose ExpiresAtUtc equals now counts as
        // expired and can be taken over.
        if (current is not null &&
            current.ExpiresAtUtc > now &&
            !string.Equals(current.OwnerId, _ownerId, StringComparison.Ordinal))
        {
            // The rejection row pairs the holder's lease id and token with the requester's owner
            // id.
            AppendAuditUnsafe(new BraneRenTraceLeaderLeaseAudit(
                "rejected",
                current.LeaseId,
                _ownerId,
                now,
                current.ExpiresAtUtc,
                "active lease owned by " + current.OwnerId,
                current.FencingToken));
            throw new BraneRenTraceLeaderLeaseConflictException(current);
        }

        // An owner whose own lease has already expired still counts as renewing and keeps its
        // lease id.
        var renewing = current is not null &&
                        string.Equals(current.OwnerId, _ownerId, StringComparison.Ordinal);
        // For example, if owner B held token 4, its lease expired, and the fencing file says 5, a
        // new owner A gets token 6.
        var fencingToken = renewing && current!.FencingToken > 0
            ? current.FencingToken
            : NextFencingTokenUnsafe(current);
        var next = new BraneRenTraceLeaderLeaseState(
            renewing ? current!.LeaseId : Guid.NewGuid().ToString("N"),
            _ownerId,
            renewing ? current!.AcquiredAtUtc : now,
            now.Add(_duration),
            fencingToken);
        // State is written before the audit row, so a failed audit append leaves the new state in
        // place.
        WriteStateUnsafe(next);
        AppendAuditUnsafe(new BraneRenTraceLeaderLeaseAudit(
            renewing ? "renewed" : "acquired",
            next.LeaseId,
            next.OwnerId,
            now,
            next.ExpiresAtUtc,
            FencingToken: fencingToken));
        return next;
    }

    /// <summary>Releases the lease if this owner still owns it.</summary>
    public void Release(string reason = "released")
    {
        Directory.CreateDirectory(_rootDirectory);
        using var fileLock = AcquireFileLock(CancellationToken.None);
        var current = ReadStateUnsafe();
        // This does nothing unless the stored owner matches; expiry is not checked, so this
        // owner's expired lease is still released.
        if (current is null ||
            !string.Equals(current.OwnerId, _ownerId, StringComparison.Ordinal))
            return;

        var now = _clock.UtcNow;
        // The release is audited before the state file is deleted.
        AppendAuditUnsafe(new BraneRenTraceLeaderLeaseAudit(
            "released",
            current.LeaseId,
            current.OwnerId,
            now,
            current.ExpiresAtUtc,
            reason,
            current.FencingToken));
        try
        {
            File.Delete(_statePath);
        }
        catch (FileNotFoundException)
        {
            // The audit records the release; the state may already be gone.
        }
    }

    /// <summary>
    /// Null here means either no lease or a state file that could not be read or parsed.
    /// </summary>
    public BraneRenTraceLeaderLeaseState? ReadState()
    {
        try
        {
            return ReadStateUnsafe();
        }
        catch (IOException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The audit is read without the lock; blank or unparseable lines are skipped rather than
    /// failing the whole read.
    /// </summary>
    public IReadOnlyList<BraneRenTraceLeaderLeaseAudit> ReadAudit()
    {
        if (!File.Exists(_auditPath))
            return [];

        var rows = new List<BraneRenTraceLeaderLeaseAudit>();
        foreach (var line in File.ReadLines(_auditPath, Encoding.UTF8))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            try
            {
                var row = JsonSerializer.Deserialize<BraneRenTraceLeaderLeaseAudit>(line, JsonOptions);
                if (row is not null)
                    rows.Add(row);
            }
            catch (JsonException)
            {
                // Unreadable audit lines are skipped; valid rows remain available.
            }
        }

        return rows;
    }

    /// <summary>
    /// The caller must hold the lock; IO and JSON errors propagate to it.
    /// </summary>
    private BraneRenTraceLeaderLeaseState? ReadStateUnsafe()
    {
        if (!File.Exists(_statePath))
            return null;
        var json = File.ReadAllText(_statePath, Encoding.UTF8);
        return JsonSerializer.Deserialize<BraneRenTraceLeaderLeaseState>(json, JsonOptions);
    }

    private void WriteStateUnsafe(BraneRenTraceLeaderLeaseState state)
    {
        // The state is written to a temp file unique per process and GUID and then moved over the
        // target, so readers see either the whole old file or the whole new one.
        var temp = $"{_statePath}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(
            temp,
            JsonSerializer.Serialize(state, JsonOptions),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.Move(temp, _statePath, overwrite: true);
    }

    private void AppendAuditUnsafe(BraneRenTraceLeaderLeaseAudit audit)
    {
        // OpenOrCreate followed by a seek to the end acts as an append. FileShare.Read lets
        // ReadAudit read during the write, and WriteThrough plus flushToDisk push each row to
        // disk.
        using var stream = new FileStream(
            _auditPath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.Read,
            4096,
            FileOptions.WriteThrough);
        stream.Seek(0, SeekOrigin.End);
        using var writer = new StreamWriter(
            stream,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            leaveOpen: true);
        writer.WriteLine(JsonSerializer.Serialize(audit, JsonOptions));
        writer.Flush();
        stream.Flush(flushToDisk: true);
    }

    /// <summary>Allocates one fencing token while holding the same cross-process
    /// file lock as lease state and audit appends.</summary>
    private long NextFencingTokenUnsafe(BraneRenTraceLeaderLeaseState? current)
    {
        // The counter takes the larger of the state token and the fencing file, so tokens keep
        // rising after Release deletes the state. For example, no state and a file holding 7
        // yields 8. An unparseable file is ignored, and checked throws OverflowException at
        // long.MaxValue.
        var durable = current?.FencingToken ?? 0;
        if (File.Exists(_fencingPath) &&
            long.TryParse(File.ReadAllText(_fencingPath, Encoding.UTF8), out var allocated))
            durable = Math.Max(durable, allocated);
        var next = checked(durable + 1);
        var temp = $"{_fencingPath}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(
                temp,
                next.ToString(CultureInfo.InvariantCulture),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(temp, _fencingPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists; this cleanup only matters
            // when the write or move failed, and it swallows its own IO errors.
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch (IOException)
            {
            }
        }
        return next;
    }

    private FileStream AcquireFileLock(CancellationToken cancellationToken)
    {
        // TickCount64 is monotonic, so the timeout is unaffected by clock changes.
        var started = Environment.TickCount64;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the open fail in any other process or handle while this
                // stream is open, which is what the lock relies on.
                return new FileStream(
                    _lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.WriteThrough);
            }
            catch (IOException) when (Environment.TickCount64 - started < LockTimeoutMilliseconds)
            {
                Thread.Sleep(LockRetryMilliseconds);
            }
        }
    }
}

/// <summary>
/// Deriving from IOException means callers that catch IOException also catch conflicts; Current
/// exposes the holder's state.
/// </summary>
public sealed class BraneRenTraceLeaderLeaseConflictException : IOException
{
    public BraneRenTraceLeaderLeaseConflictException(BraneRenTraceLeaderLeaseState current)
        : base($"Trace leader lease is owned by '{current.OwnerId}' until {current.ExpiresAtUtc:O}.")
    {
        Current = current;
    }

    public BraneRenTraceLeaderLeaseState Current { get; }
}
