namespace BraneRen.Core.Agent;

/// <summary>Process-wide workspace write leases preventing overlapping sibling-agent writes.</summary>
public sealed class WritePathLeaseManager
{
    private readonly object _gate = new();
    private readonly List<ActiveLease> _active = [];

    /// <summary>Number of active write leases.</summary>
    public int ActiveLeaseCount
    {
        get
        {
            lock (_gate) { return _active.Count; }
        }
    }

    /// <summary>Try to acquire all requested writable paths, or fail without lifetime-masking exceptions.</summary>
    /// <param name="sessionId">Stable identity of the lease owner.</param>
    /// <param name="workingDirectory">Absolute session root that owns every requested path.</param>
    /// <param name="writePaths">Session-relative or absolute writable paths to protect.</param>
    /// <param name="readOnly">Whether this lease coordinates read-only isolated execution.</param>
    /// <param name="lease">Successful lease or <see cref="WritePathLease.Empty"/>.</param>
    /// <param name="conflictReason">Human-readable conflict reason when acquisition fails.</param>
    /// <returns>True when acquisition succeeds.</returns>
    /// <remarks>Failure returns <see cref="WritePathLease.Empty"/> and never throws for overlap or escape.</remarks>
    public bool TryAcquire(
        string sessionId,
        string workingDirectory,
        IReadOnlyList<string> writePaths,
        bool readOnly,
        out WritePathLease lease,
        out string? conflictReason)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) throw new ArgumentException("A session id is required.", nameof(sessionId));
        if (string.IsNullOrWhiteSpace(workingDirectory)) throw new ArgumentException("A working directory is required.", nameof(workingDirectory));

        // The root is canonicalized lexically with GetFullPath. Overlap checks compare these
        // strings while ignoring case.
        var root = Canonicalize(workingDirectory);
        var paths = CanonicalizePaths(root, writePaths, readOnly);
        if (paths is null)
        {
            lease = WritePathLease.Empty;
            conflictReason = "A write path escapes the working directory.";
            return false;
        }

        lock (_gate)
        {
            // The check and the add happen under one lock, so two callers cannot both acquire
            // overlapping paths. Only leases on the same root are compared. Read-only leases hold
            // no paths, so they neither conflict nor block others.
            var conflict = _active.FirstOrDefault(active =>
                string.Equals(active.Root, root, StringComparison.OrdinalIgnoreCase)
                && paths.Any(candidate => active.Paths.Any(existing => PathsOverlap(candidate, existing))));
            if (conflict is not null)
            {
                lease = WritePathLease.Empty;
                conflictReason = $"Workspace paths overlap an active lease held by session '{conflict.SessionId}'.";
                return false;
            }

            var record = new ActiveLease(this, sessionId, root, paths, readOnly);
            _active.Add(record);
            lease = new WritePathLease(record);
            conflictReason = null;
            return true;
        }
    }

    internal void Release(ActiveLease lease)
    {
        // Removal is by reference, so only this exact record is dropped.
        lock (_gate) _active.Remove(lease);
    }

    /// <summary>Return whether two absolute directory/file paths contain each other.</summary>
    public static bool PathsOverlap(string left, string right)
    {
        // Example: "/w/src" and "/w/src/a.cs" overlap, as do "/w/src/" and "/w/src". "/w/src2"
        // does not overlap "/w/src" because a separator is required after the shorter path.
        var a = Canonicalize(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var b = Canonicalize(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
            || a.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || b.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string>? CanonicalizePaths(string root, IReadOnlyList<string>? requested, bool readOnly)
    {
        if (readOnly) return Array.Empty<string>();
        // A null or empty request reserves the whole root.
        var paths = new List<string>((requested is { Count: > 0 } ? requested : [root]).Count);
        foreach (var raw in requested is { Count: > 0 } ? requested : [root])
        {
            // One blank or escaping entry fails the whole request, and nothing partial is
            // reserved.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var path = Canonicalize(Path.IsPathRooted(raw) ? raw : Path.Combine(root, raw));
            if (!IsWithin(path, root)) return null;
            // Duplicates are dropped when their spelling differs only by case.
            if (!paths.Contains(path, StringComparer.OrdinalIgnoreCase)) paths.Add(path);
        }

        return paths;
    }

    private static string Canonicalize(string path) => Path.GetFullPath(path.Trim());
    private static bool IsWithin(string path, string root)
    {
        // Same separator rule as PathsOverlap: "/w" does not contain "/w2".
        var prefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    internal sealed class ActiveLease
    {
        public ActiveLease(WritePathLeaseManager owner, string sessionId, string root, IReadOnlyList<string> paths, bool readOnly)
        {
            // The lease id is a fresh GUID in "N" format, which is 32 hex digits with no dashes.
            Owner = owner; LeaseId = Guid.NewGuid().ToString("N"); SessionId = sessionId;
            Root = root; Paths = paths; ReadOnly = readOnly;
        }

        public WritePathLeaseManager Owner { get; }
        public string LeaseId { get; }
        public string SessionId { get; }
        public string Root { get; }
        public IReadOnlyList<string> Paths { get; }
        public bool ReadOnly { get; }
    }
}

/// <summary>Disposable handle for one acquired workspace write lease.</summary>
public sealed class WritePathLease : IDisposable
{
    /// <summary>Empty lease representing no reservation.</summary>
    public static WritePathLease Empty { get; } = new(null);

    private readonly WritePathLeaseManager.ActiveLease? _active;
    private int _released;
    internal WritePathLease(WritePathLeaseManager.ActiveLease? active) { _active = active; }

    /// <summary>Owning session identity.</summary>
    public string SessionId => _active?.SessionId ?? string.Empty;
    /// <summary>Stable lease identifier.</summary>
    public string LeaseId => _active?.LeaseId ?? string.Empty;
    /// <summary>Absolute owning workspace root.</summary>
    public string WorkingDirectory => _active?.Root ?? string.Empty;
    /// <summary>All absolute paths reserved by this lease.</summary>
    public IReadOnlyList<string> Paths => _active?.Paths ?? Array.Empty<string>();
    /// <summary>Whether this lease coordinates only read-only execution.</summary>
    public bool ReadOnly => _active?.ReadOnly ?? true;
    /// <summary>Whether the lease has been released.</summary>
    public bool IsReleased => _active is null || Volatile.Read(ref _released) != 0;

    /// <summary>Release the lease; multiple calls are harmless.</summary>
    public void Dispose()
    {
        // Interlocked ensures Release runs at most once. Disposing Empty does nothing.
        if (_active is null || Interlocked.Exchange(ref _released, 1) != 0) return;
        _active.Owner.Release(_active);
    }
}
