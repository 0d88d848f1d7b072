/*
 * In-memory implementations of the application's storage interfaces: tasks, accounts with password
 * hashes and permissions, the audit log and outbox, task templates, intake conversations,
 * notification read state and system messages, versioned settings, the agent model configuration,
 * and agent runs with their usage and human actions. Each class guards its collections with its
 * own Lock and returns already completed tasks, so callers use the async interfaces without real
 * I/O. Conflicts are detected by comparing the version or revision a caller read with the stored
 * one, either throwing or returning false. The actor directory reads tasks through ITaskRepository
 * to find what blocks deleting an account.
 */
using BraneRen.Milanor.Application;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Server;

/// <summary>
/// Tasks kept in memory. Readers get their own copy, so a failed operation leaves the stored task
/// unchanged; a save succeeds only for the version that was read.
/// </summary>
public sealed class InMemoryTaskRepository : ITaskRepository
{
    /// <summary>
    /// Holds instances produced by Copy rather than the ones callers pass in or receive.
    /// </summary>
    private readonly Dictionary<Guid, MilanorTask> _tasks = [];
    private readonly Lock _gate = new();

    public Task<MilanorTask?> GetAsync(Guid taskId, CancellationToken cancellationToken)
    {
        // An unknown id yields null rather than an exception.
        lock (_gate) return Task.FromResult(_tasks.TryGetValue(taskId, out var task) ? Copy(task) : null);
    }

    public Task<IReadOnlyList<MilanorTask>> ListAsync(MilanorTaskStatus? status = null, CancellationToken cancellationToken = default)
    {
        // A null status lists every task, in the same newest-first order that SearchAsync uses.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<MilanorTask>>(Newest(_tasks.Values)
                .Where(task => status is null || task.Status == status).Select(Copy).ToArray());
    }

    /// <summary>Claimable tasks, newest first, after the cursor, leaving out the caller's own.</summary>
    public Task<IReadOnlyList<MilanorTask>> SearchAsync(TaskSearchCriteria criteria, CancellationToken cancellationToken)
    {
        // Only VersionConfirmed and InProgress tasks are offered, and a blank TaskTypeKey matches
        // any type. The cursor follows Newest's order: a task passes if published strictly before
        // BeforePublishedAt, or at the same time with a smaller id. With the cursor (10:00, B), a
        // 09:59 task and a 10:00 task with id A pass, but B itself does not. Without a BeforeId,
        // every task at exactly the cursor time is skipped. A page size below 1 is treated as 1.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<MilanorTask>>(Newest(_tasks.Values)
                .Where(task => task.Status is MilanorTaskStatus.VersionConfirmed or MilanorTaskStatus.InProgress)
                .Where(task => string.IsNullOrWhiteSpace(criteria.TaskTypeKey)
                    || string.Equals(task.TaskTypeKey, criteria.TaskTypeKey, StringComparison.OrdinalIgnoreCase))
                .Where(task => criteria.ExcludeRequesterId is null || task.RequesterId != criteria.ExcludeRequesterId)
                .Where(task => criteria.BeforePublishedAt is not { } before || task.PublishedAt < before
                    || task.PublishedAt == before && criteria.BeforeId is { } id && task.Id.CompareTo(id) < 0)
                .Take(Math.Max(1, criteria.PageSize)).Select(Copy).ToArray());
    }

    public Task AddAsync(MilanorTask task, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // A duplicate id throws ConcurrencyConflictException and leaves the existing entry
            // unchanged.
            if (!_tasks.TryAdd(task.Id, Copy(task))) throw new ConcurrencyConflictException(task.Id);
        }
        return Task.CompletedTask;
    }

    public Task SaveAsync(MilanorTask task, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Saving needs an existing entry; AddAsync is the only way to create one.
            if (!_tasks.TryGetValue(task.Id, out var stored)) throw new TaskNotFoundException(task.Id);
            // Optimistic concurrency: if two callers read version 3, the first save stores version
            // 4, and the second then finds 4 instead of 3 and gets a conflict.
            if (stored.Version != task.Version) throw new ConcurrencyConflictException(task.Id);
            // The version is raised on the caller's instance as well, so that caller can save
            // again without reading the task first.
            task.SetPersistenceVersion(task.Version + 1);
            _tasks[task.Id] = Copy(task);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The id tie-break gives tasks with equal publish times a fixed order, which the cursor in
    /// SearchAsync continues from.
    /// </summary>
    private static IEnumerable<MilanorTask> Newest(IEnumerable<MilanorTask> tasks)
        => tasks.OrderByDescending(task => task.PublishedAt).ThenByDescending(task => task.Id);

    /// <summary>
    /// Rebuilds a task from all of its state, including version, versions, submissions, disputes,
    /// events and assignments. Used on every read and write in this repository.
    /// </summary>
    private static MilanorTask Copy(MilanorTask task) => MilanorTask.Rehydrate(
        task.Id, task.RequesterId, task.Title, task.Description, task.Status, task.PublishedAt, task.Version,
        task.RewardAmount, task.RewardCurrency, task.TaskTypeKey, task.TaskTemplateVersionId, task.RequirementsJson,
        task.DeliverySpecJson, task.RewardStatus, task.ClaimRules, task.RewardRules, task.Versions, task.Submissions,
        task.Disputes, task.Events, task.Assignments);
}

/// <summary>Accounts, their password hashes and permission grants.</summary>
public sealed class InMemoryActorDirectory(ITaskRepository tasks, TimeProvider clock) : IActorDirectory, ICredentialService
{
    /// <summary>
    /// Keyed by actor id with case-sensitive comparison.
    /// </summary>
    private readonly Dictionary<string, MilanorActorRecord> _actors = new(StringComparer.Ordinal);
    /// <summary>
    /// Password hashes, kept apart from the account records and keyed by the same actor id.
    /// </summary>
    private readonly Dictionary<string, string> _passwords = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by actor and lowercased permission name, so each actor has one entry per permission
    /// whatever its casing.
    /// </summary>
    private readonly Dictionary<(string Actor, string Permission), ActorPermissionRecord> _permissions = [];
    private readonly Lock _gate = new();

    public Task<string?> GetPasswordHashAsync(string actorId, CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(_passwords.GetValueOrDefault(actorId));
    }

    public Task SetPasswordAsync(string actorId, string password, CancellationToken cancellationToken)
    {
        // Checked before taking the lock: null, or a length outside 8 to 128 inclusive, is a
        // validation error.
        if (password is null || password.Length is < 8 or > 128)
            throw new DomainValidationException("密码长度需为 8-128 个字符。");
        lock (_gate)
        {
            // A password can only be set for an existing account. The stored hash replaces any
            // earlier one.
            if (!_actors.ContainsKey(actorId)) throw new DomainValidationException($"用户「{actorId}」不存在。");
            _passwords[actorId] = PasswordHasher.Hash(password);
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ActorPermissionRecord>> ListPermissionsAsync(string actorId, CancellationToken cancellationToken)
    {
        // Only the given actor's entries, ordered by permission name.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<ActorPermissionRecord>>(
                _permissions.Values.Where(item => item.ActorId == actorId).OrderBy(item => item.Permission).ToArray());
    }

    public Task<ActorPermissionRecord> SetPermissionAsync(string actorId, string permission, bool granted, string updatedBy, CancellationToken cancellationToken)
    {
        // The record keeps the permission as passed; only the dictionary key is lowercased. A
        // later call for the same actor and permission in any casing replaces this entry, so a
        // revocation is stored as granted false and not removed.
        var record = new ActorPermissionRecord(actorId, permission, granted, clock.GetUtcNow());
        lock (_gate) _permissions[(actorId, permission.ToLowerInvariant())] = record;
        return Task.FromResult(record);
    }

    public Task<MilanorActorRecord?> GetAsync(string actorId, CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(_actors.GetValueOrDefault(actorId));
    }

    public Task<IReadOnlyList<MilanorActorRecord>> ListAsync(CancellationToken cancellationToken)
    {
        // Oldest accounts first.
        lock (_gate) return Task.FromResult<IReadOnlyList<MilanorActorRecord>>(_actors.Values.OrderBy(item => item.CreatedAt).ToArray());
    }

    public Task AddAsync(MilanorActorRecord actor, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // A duplicate id is a validation error rather than an overwrite.
            if (!_actors.TryAdd(actor.Id, actor)) throw new DomainValidationException($"用户「{actor.Id}」已存在。");
        }
        return Task.CompletedTask;
    }

    public Task UpdateAsync(MilanorActorRecord actor, CancellationToken cancellationToken)
    {
        // Replaces or inserts without checking that the account exists.
        lock (_gate) _actors[actor.Id] = actor;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Like the other two setters, returns false for an unknown account and stores nothing.
    /// </summary>
    public Task<bool> SetDisplayNameAsync(string actorId, string displayName, CancellationToken cancellationToken)
        => Change(actorId, actor => actor with { DisplayName = displayName });

    public Task<bool> SetAvatarFileAsync(string actorId, string? avatarFile, CancellationToken cancellationToken)
        => Change(actorId, actor => actor with { AvatarFile = avatarFile });

    public Task<bool> SetAutoApproveApplicationsAsync(string actorId, bool autoApproveApplications, CancellationToken cancellationToken)
        => Change(actorId, actor => actor with { AutoApproveApplications = autoApproveApplications });

    public Task<IReadOnlyList<MilanorActorRecord>> ListByIdsAsync(IReadOnlyCollection<string> actorIds, CancellationToken cancellationToken)
    {
        // Duplicate ids collapse and unknown ids are dropped. The rest keep the order of their
        // first appearance in actorIds.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<MilanorActorRecord>>(
                actorIds.Distinct().Select(id => _actors.GetValueOrDefault(id)).OfType<MilanorActorRecord>().ToArray());
    }

    public Task<bool> IsDisplayNameTakenAsync(string displayName, string? exceptActorId, CancellationToken cancellationToken)
    {
        // Names compare case-insensitively. exceptActorId lets an account keep its own name when
        // renaming.
        lock (_gate)
            return Task.FromResult(_actors.Values.Any(actor => actor.Id != exceptActorId
                && string.Equals(actor.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)));
    }

    public async Task<IReadOnlyList<string>> DescribeDeletionBlockersAsync(string actorId, CancellationToken cancellationToken)
    {
        // Reads every task through the repository, outside this class's lock. Any task that is
        // neither Closed nor Cancelled counts as open.
        var open = (await tasks.ListAsync(cancellationToken: cancellationToken))
            .Where(task => task.Status is not (MilanorTaskStatus.Closed or MilanorTaskStatus.Cancelled))
            .ToArray();
        // An empty result means nothing blocks deletion. One open published task and two open
        // tasks with an active assignment give two messages, with counts 1 and 2.
        var blockers = new List<string>();
        var requested = open.Count(task => task.RequesterId == actorId);
        if (requested > 0) blockers.Add($"还有 {requested} 个未结束的发布任务");
        var supplied = open.Count(task => task.Assignments.Any(item => item.SupplierId == actorId && item.IsActive));
        if (supplied > 0) blockers.Add($"还有 {supplied} 个履约中的接取任务");
        return blockers;
    }

    public Task DeleteActorAsync(string actorId, CancellationToken cancellationToken)
    {
        // Checks no blockers itself. It removes the account, its password hash and all its
        // permission entries in one locked step.
        lock (_gate)
        {
            _actors.Remove(actorId);
            _passwords.Remove(actorId);
            // The matching keys are copied to an array first, because a dictionary cannot be
            // changed while it is being enumerated.
            foreach (var key in _permissions.Keys.Where(key => key.Actor == actorId).ToArray()) _permissions.Remove(key);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies the record change under the lock. An unknown account returns false and nothing is
    /// stored.
    /// </summary>
    private Task<bool> Change(string actorId, Func<MilanorActorRecord, MilanorActorRecord> change)
    {
        lock (_gate)
        {
            if (!_actors.TryGetValue(actorId, out var actor)) return Task.FromResult(false);
            _actors[actorId] = change(actor);
            return Task.FromResult(true);
        }
    }
}

/// <summary>The audit log and the outbox of domain events.</summary>
public sealed class InMemoryJournal : IAuditWriter, IOutboxWriter, IOutboxReader
{
    /// <summary>
    /// Append-only. Records are never changed or removed here.
    /// </summary>
    private readonly List<AuditRecord> _audit = [];
    private readonly List<OutboxRecord> _outbox = [];
    private readonly Lock _gate = new();

    public Task WriteAsync(AuditRecord record, CancellationToken cancellationToken)
    {
        lock (_gate) _audit.Add(record);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AuditRecord>> ListAsync(Guid? taskId = null, CancellationToken cancellationToken = default)
    {
        // A null taskId returns every record, newest first.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<AuditRecord>>(_audit.Where(item => taskId is null || item.TaskId == taskId)
                .OrderByDescending(item => item.OccurredAt).ToArray());
    }

    public Task WriteAsync(OutboxRecord record, CancellationToken cancellationToken)
    {
        lock (_gate) _outbox.Add(record);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<OutboxRecord>> ListAsync(bool includeProcessed, CancellationToken cancellationToken)
    {
        // Unless includeProcessed is set, only records whose ProcessedAt is still null are
        // returned.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<OutboxRecord>>(_outbox.Where(item => includeProcessed || item.ProcessedAt is null)
                .OrderByDescending(item => item.OccurredAt).ToArray());
    }
}

/// <summary>Task templates: the built-in defaults plus the versions operations publish.</summary>
public sealed class InMemoryTaskTemplateStore : ITaskTemplateStore
{
    /// <summary>
    /// Seeded from TaskTemplateDefaults, so created versions sit alongside the built-in ones and
    /// are numbered after them.
    /// </summary>
    private readonly List<TaskTemplateRecord> _records = [.. TaskTemplateDefaults.Records];
    private readonly Lock _gate = new();

    public Task<IReadOnlyList<TaskTemplateRecord>> ListPublishedAsync(CancellationToken cancellationToken)
    {
        // Only published records, grouped by key case-insensitively, with the highest version kept
        // per key. If a key has published 1, draft 2 and published 3, version 3 is listed. If 3
        // were a draft, version 1 would be listed.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<TaskTemplateRecord>>(_records.Where(IsPublished)
                .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.MaxBy(item => item.Version)!).ToArray());
    }

    public Task<TaskTemplateRecord?> GetPublishedAsync(string key, CancellationToken cancellationToken)
    {
        // Null when the key has no published version.
        lock (_gate)
            return Task.FromResult(_records.Where(item => IsPublished(item) && string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                .MaxBy(item => item.Version));
    }

    public Task<IReadOnlyList<TaskTemplateRecord>> GetPublishedVersionsAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
    {
        // Draft records and unknown ids are left out, so the result can be shorter than ids.
        lock (_gate) return Task.FromResult<IReadOnlyList<TaskTemplateRecord>>(_records.Where(item => IsPublished(item) && ids.Contains(item.Id)).ToArray());
    }

    public Task<TaskTemplateRecord> CreateVersionAsync(string key, string name, string schemaJson, bool publish, string createdBy, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Drafts count toward the numbering, which starts at 1. A key with a published version
            // 1 and a draft version 2 gets version 3 next.
            var version = _records.Where(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Version).DefaultIfEmpty(0).Max() + 1;
            var record = new TaskTemplateRecord(Guid.NewGuid(), key, name, version, publish ? "Published" : "Draft", schemaJson);
            _records.Add(record);
            return Task.FromResult(record);
        }
    }

    /// <summary>
    /// The status comparison ignores case.
    /// </summary>
    private static bool IsPublished(TaskTemplateRecord record) => string.Equals(record.Status, "Published", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Task intake conversations, each with its turns.</summary>
public sealed class InMemoryTaskIntakeRunStore : ITaskIntakeRunStore
{
    private readonly Dictionary<Guid, TaskIntakeRunRecord> _runs = [];
    private readonly Lock _gate = new();

    public Task<TaskIntakeRunRecord?> GetAsync(Guid id, string actorId, CancellationToken cancellationToken)
    {
        // A run owned by another actor is reported as null, the same as an unknown id.
        lock (_gate) return Task.FromResult(_runs.TryGetValue(id, out var run) && run.ActorId == actorId ? run : null);
    }

    public Task SaveAsync(TaskIntakeRunRecord run, ConversationTurn turn, CancellationToken cancellationToken)
    {
        // The turn is appended to the Turns of the run passed in, not to the stored run, so the
        // caller must pass a run that already carries the earlier turns. Null Turns count as
        // empty.
        lock (_gate) _runs[run.Id] = run with { Turns = [.. run.Turns ?? [], turn] };
        return Task.CompletedTask;
    }
}

/// <summary>Which notifications each account has read, and the operators' system messages.</summary>
public sealed class InMemoryNotificationStores : INotificationReadStore, ISystemMessageStore
{
    /// <summary>
    /// Read notification keys per account.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _read = new(StringComparer.Ordinal);
    private readonly List<SystemMessageRecord> _messages = [];
    private readonly Lock _gate = new();

    public Task<IReadOnlySet<string>> ListReadKeysAsync(string actorId, CancellationToken cancellationToken)
    {
        // Returns a new set, so changes by the caller do not reach the stored one. An account with
        // nothing read gets an empty set.
        lock (_gate) return Task.FromResult<IReadOnlySet<string>>(new HashSet<string>(_read.GetValueOrDefault(actorId) ?? []));
    }

    public Task MarkReadAsync(string actorId, IReadOnlyCollection<string> keys, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // The set is created on the first mark. UnionWith ignores keys that are already read.
            if (!_read.TryGetValue(actorId, out var read)) _read[actorId] = read = [];
            read.UnionWith(keys);
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<SystemMessageRecord>> ListAsync(bool includeInactive, CancellationToken cancellationToken)
    {
        // Inactive messages are included only on request. Newest first.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<SystemMessageRecord>>(_messages.Where(item => includeInactive || item.IsActive)
                .OrderByDescending(item => item.CreatedAt).ToArray());
    }

    public Task<SystemMessageRecord> AddAsync(SystemMessageRecord record, CancellationToken cancellationToken)
    {
        lock (_gate) _messages.Add(record);
        return Task.FromResult(record);
    }

    public Task<SystemMessageRecord> SetActiveAsync(Guid id, bool active, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Records are replaced through a with expression rather than changed in place. An
            // unknown id throws KeyNotFoundException, which HttpPipeline maps to 404.
            var index = _messages.FindIndex(item => item.Id == id);
            if (index < 0) throw new KeyNotFoundException("系统消息不存在。");
            return Task.FromResult(_messages[index] = _messages[index] with { IsActive = active });
        }
    }
}

/// <summary>Versioned single records: business memory per account and the withdrawal rules.</summary>
public sealed class InMemorySettingsStores(TimeProvider clock) : IUserBusinessMemoryStore, IWithdrawalPolicyConfigurationStore
{
    /// <summary>
    /// Keyed by actor id with case-sensitive comparison.
    /// </summary>
    private readonly Dictionary<string, UserBusinessMemoryRecord> _memories = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts from WithdrawalPolicy.DefaultSettings, stamped with the clock time at construction.
    /// </summary>
    private WithdrawalPolicyConfigurationRecord _withdrawal = new(WithdrawalPolicy.DefaultSettings, 1, clock.GetUtcNow(), "system");
    private readonly Lock _gate = new();

    public Task<UserBusinessMemoryRecord> GetAsync(string actorId, CancellationToken cancellationToken)
    {
        // An account with no saved memory gets a fresh default record, which is not stored until
        // it is saved.
        lock (_gate)
            return Task.FromResult(_memories.GetValueOrDefault(actorId) ?? new UserBusinessMemoryRecord(actorId, true, true, [], 0, null));
    }

    public Task<bool> TrySaveAsync(UserBusinessMemoryRecord memory, long expectedRevision, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // A missing record counts as revision 0, so the first save must expect 0. The record
            // is stored as given, so the caller sets its new revision.
            if ((_memories.GetValueOrDefault(memory.ActorId)?.Revision ?? 0) != expectedRevision) return Task.FromResult(false);
            _memories[memory.ActorId] = memory;
            return Task.FromResult(true);
        }
    }

    public Task<WithdrawalPolicyConfigurationRecord> GetAsync(CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(_withdrawal);
    }

    /// <summary>
    /// Holds no lock beyond the read. Concurrent changes are caught later by the revision check in
    /// TrySaveAsync.
    /// </summary>
    public Task<WithdrawalPolicyConfigurationRecord> LockCurrentAsync(CancellationToken cancellationToken) => GetAsync(cancellationToken);

    public Task<bool> TrySaveAsync(WithdrawalPolicyConfigurationRecord configuration, long expectedRevision, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Compare-and-swap: a stale expectedRevision returns false and leaves the current
            // configuration in place.
            if (_withdrawal.Revision != expectedRevision) return Task.FromResult(false);
            _withdrawal = configuration;
            return Task.FromResult(true);
        }
    }
}

/// <summary>The business agent's model route, with its API key kept only in protected form.</summary>
public sealed class InMemoryBusinessAgentConfigurationStore(TimeProvider clock) : IBusinessAgentConfigurationStore
{
    /// <summary>
    /// Starts at revision 0 with a default configuration and no update time or updater.
    /// </summary>
    private BusinessAgentConfigurationSnapshot _current = new(
        new BusinessAgentConfiguration("openai_compatible", "", "", 45, null, BusinessAgentPromptSet.Default), 0, null, null);
    private readonly Lock _gate = new();

    public Task<BusinessAgentConfigurationSnapshot> GetAsync(CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(_current);
    }

    public Task<BusinessAgentConfigurationSnapshot> SaveAsync(BusinessAgentConfiguration configuration, string updatedBy, int? expectedRevision, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // A null expectedRevision skips the check, and the last writer wins. Each save raises
            // the revision by one, so a first save expecting 0 yields revision 1.
            if (expectedRevision is { } revision && revision != _current.Revision)
                throw new BusinessAgentConfigurationException("智能服务配置已被其他人更新，请刷新后再保存。");
            return Task.FromResult(_current = new(configuration, _current.Revision + 1, clock.GetUtcNow(), updatedBy));
        }
    }
}

/// <summary>Assistant runs, their model usage and the human actions they ask operators for.</summary>
public sealed class InMemoryAgentRunStore(TimeProvider clock) : IAgentRunStore
{
    /// <summary>
    /// One row per model call. Summaries join it to its run through RunId.
    /// </summary>
    private sealed record Usage(Guid RunId, string Provider, string Model, int? InputTokens, int? OutputTokens, long? LatencyMs, string Status, DateTimeOffset OccurredAt);

    private readonly Dictionary<Guid, AgentRunRecord> _runs = [];
    private readonly List<Usage> _usage = [];
    private readonly Dictionary<Guid, HumanActionRecord> _actions = [];
    private readonly Lock _gate = new();

    public Task<AgentRunRecord> StartAsync(Guid? taskId, string agentType, string inputJson, string actorId, CancellationToken cancellationToken, AgentRunStartOptions? options = null)
    {
        var now = clock.GetUtcNow();
        // With no options, or StartImmediately unset, the run starts as Running with StartedAt
        // set. Otherwise it is Queued with no start time until ClaimAsync takes it.
        var immediate = options?.StartImmediately ?? true;
        var run = new AgentRunRecord(Guid.NewGuid(), taskId, agentType, immediate ? "Running" : "Queued", inputJson, "{}", now,
            immediate ? now : null, null, "", TokenBudget: options?.TokenBudget, ExpiresAt: options?.ExpiresAt, ActorId: actorId);
        // The record is built outside the lock; only the insertion is guarded.
        lock (_gate) _runs[run.Id] = run;
        return Task.FromResult(run);
    }

    public Task<AgentRunRecord?> GetAsync(Guid runId, string leaseOwner, CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(_runs.GetValueOrDefault(runId));
    }

    public Task<AgentRunRecord?> ClaimAsync(string agentType, string leaseOwner, TimeSpan leaseDuration, CancellationToken cancellationToken)
    {
        var now = clock.GetUtcNow();
        lock (_gate)
        {
            // Picks the oldest queued run of the given type by CreatedAt. Returns null if there is
            // none.
            var run = _runs.Values.Where(item => item.AgentType == agentType && item.Status == "Queued").MinBy(item => item.CreatedAt);
            if (run is null) return Task.FromResult<AgentRunRecord?>(null);
            // Done under the lock, so two claimers cannot take the same queued run. The lease runs
            // from now for leaseDuration, the attempt count rises by one, and a fresh AttemptToken
            // identifies this attempt.
            return Task.FromResult<AgentRunRecord?>(_runs[run.Id] = run with
            {
                Status = "Running", StartedAt = now, LeaseOwner = leaseOwner, LeaseUntil = now + leaseDuration,
                Attempts = run.Attempts + 1, AttemptToken = Guid.NewGuid()
            });
        }
    }

    public Task CompleteAsync(Guid runId, string status, string resultJson, string? failure, CancellationToken cancellationToken)
    {
        // An unknown run id is ignored. A null failure is stored as an empty string.
        lock (_gate)
            if (_runs.TryGetValue(runId, out var run))
                _runs[runId] = run with { Status = status, ResultJson = resultJson, Failure = failure ?? "", CompletedAt = clock.GetUtcNow() };
        return Task.CompletedTask;
    }

    public Task RecordProposalAsync(Guid runId, string proposalType, string payloadJson, string status, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task RecordUsageAsync(Guid runId, string provider, string model, int? inputTokens, int? outputTokens, long? latencyMs, string resultStatus, CancellationToken cancellationToken)
    {
        // Each call adds a row stamped with the current clock time. Rows are never merged.
        lock (_gate) _usage.Add(new(runId, provider, model, inputTokens, outputTokens, latencyMs, resultStatus, clock.GetUtcNow()));
        return Task.CompletedTask;
    }

    public Task<HumanActionRecord> CreateHumanActionAsync(Guid? taskId, Guid? agentRunId, string requestedBy, string actionType, string payloadJson, DateTimeOffset? expiresAt, CancellationToken cancellationToken)
    {
        // New actions start Pending, with no assigned actor, an empty "{}" result and no
        // completion time.
        var action = new HumanActionRecord(Guid.NewGuid(), taskId, agentRunId, requestedBy, actionType, payloadJson, "Pending", "",
            clock.GetUtcNow(), expiresAt, null, "{}");
        lock (_gate) _actions[action.Id] = action;
        return Task.FromResult(action);
    }

    public Task<IReadOnlyList<HumanActionRecord>> ListHumanActionsAsync(string? status, CancellationToken cancellationToken)
    {
        // A blank status lists every action. Otherwise the status must match, ignoring case.
        // Newest first.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<HumanActionRecord>>(_actions.Values
                .Where(item => string.IsNullOrWhiteSpace(status) || string.Equals(item.Status, status, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.CreatedAt).ToArray());
    }

    /// <summary>Returns null for an unknown or already completed action.</summary>
    public Task<HumanActionRecord> ResolveHumanActionAsync(Guid id, string actorId, string resultJson, bool complete, CancellationToken cancellationToken)
    {
        // Resolving without complete sets InProgress with CompletedAt null, so the action can be
        // resolved again later. Completing stamps the current time.
        lock (_gate)
        {
            if (!_actions.TryGetValue(id, out var action) || action.Status == "Completed") return Task.FromResult<HumanActionRecord>(null!);
            return Task.FromResult(_actions[id] = action with
            {
                Status = complete ? "Completed" : "InProgress", AssignedActorId = actorId, ResultJson = resultJson,
                CompletedAt = complete ? clock.GetUtcNow() : null
            });
        }
    }

    public Task<bool> ReopenHumanActionAsync(HumanActionRecord resolution, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Goes back to Pending with CompletedAt cleared. The assigned actor and result are
            // kept. Returns false for an unknown id.
            if (!_actions.TryGetValue(resolution.Id, out var action)) return Task.FromResult(false);
            _actions[resolution.Id] = action with { Status = "Pending", CompletedAt = null };
            return Task.FromResult(true);
        }
    }

    public Task<AgentUsageSummaryRecord> GetUsageSummaryAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Pairs each usage row with its run. A missing run counts under an empty agent type
            // and actor in the groupings.
            var rows = _usage.Select(item => (Usage: item, Run: _runs.GetValueOrDefault(item.RunId))).ToArray();
            // Null only when every value is null. Otherwise the non-null values are summed, so
            // [100, null, 50] gives 150.
            static int? Sum(IEnumerable<int?> values) => values.Any(value => value.HasValue) ? values.Sum() : null;
            // Nulls are ignored and the mean is truncated, so [100, null, 251] gives 175.
            static long? Average(IEnumerable<long?> values) => values.Any(value => value.HasValue) ? (long)values.Average()! : null;
            // Only the exact status "success" counts as a success, and every other status counts
            // as a failure. Buckets group by agent type, provider and model. Daily rows group by
            // UTC calendar date, and actor rows group by the run's actor.
            return Task.FromResult(new AgentUsageSummaryRecord(
                rows.Length,
                rows.Count(row => row.Usage.Status == "success"),
                rows.Count(row => row.Usage.Status != "success"),
                Sum(rows.Select(row => row.Usage.InputTokens)),
                Sum(rows.Select(row => row.Usage.OutputTokens)),
                Average(rows.Select(row => row.Usage.LatencyMs)),
                rows.GroupBy(row => (AgentType: row.Run?.AgentType ?? "", row.Usage.Provider, row.Usage.Model)).Select(group => new AgentUsageBucketRecord(
                    group.Key.AgentType, group.Key.Provider, group.Key.Model, group.Count(), Sum(group.Select(row => row.Usage.InputTokens)),
                    Sum(group.Select(row => row.Usage.OutputTokens)), Average(group.Select(row => row.Usage.LatencyMs)),
                    group.Max(row => row.Usage.OccurredAt))).ToArray(),
                rows.GroupBy(row => row.Usage.OccurredAt.UtcDateTime.Date).Select(group => new AgentUsageDailyRecord(
                    group.Key, group.Count(), group.Count(row => row.Usage.Status != "success"),
                    Sum(group.Select(row => row.Usage.InputTokens)), Sum(group.Select(row => row.Usage.OutputTokens)))).ToArray(),
                rows.GroupBy(row => row.Run?.ActorId ?? "").Select(group => new AgentUsageActorRecord(
                    group.Key, group.Count(), group.Count(row => row.Usage.Status != "success"), Sum(group.Select(row => row.Usage.InputTokens)),
                    Sum(group.Select(row => row.Usage.OutputTokens)), Average(group.Select(row => row.Usage.LatencyMs)),
                    group.Max(row => row.Usage.OccurredAt))).ToArray()));
        }
    }

    public Task<IReadOnlyList<AgentRunDetailRecord>> ListUsageAsync(string? actorId, bool onlyUnassigned, int limit, CancellationToken cancellationToken)
    {
        // Filters by actor and by unassigned runs, sorts newest first, then applies the limit.
        // Each run shows its most recently recorded usage row, or null usage fields if it has
        // none.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<AgentRunDetailRecord>>(_runs.Values
                .Where(run => actorId is null || run.ActorId == actorId)
                .Where(run => !onlyUnassigned || string.IsNullOrEmpty(run.ActorId))
                .OrderByDescending(run => run.CreatedAt).Take(limit)
                .Select(run => (Run: run, Usage: _usage.LastOrDefault(item => item.RunId == run.Id)))
                .Select(row => new AgentRunDetailRecord(row.Run.Id, row.Run.ActorId ?? "", row.Run.AgentType, row.Run.Status,
                    row.Usage?.Provider, row.Usage?.Model, row.Usage?.InputTokens, row.Usage?.OutputTokens, row.Usage?.LatencyMs,
                    row.Run.TaskId, row.Run.CreatedAt)).ToArray());
    }
}
