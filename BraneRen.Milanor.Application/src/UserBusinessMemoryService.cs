/*
 * Keeps each user's list of business memory items, which the user edits as a whole and which can
 * also grow automatically from statements in chat. Every read goes through LoadAsync, which checks
 * the actor id and supplies an empty record at revision 0 when the store has none. Both writers
 * use optimistic concurrency: they bump the revision and ask the store to save only if the stored
 * revision still matches the one they loaded. Category and content are normalized and checked
 * through UserBusinessMemoryPolicy before an item is kept.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public sealed class UserBusinessMemoryService(
    IUserBusinessMemoryStore store,
    TimeProvider timeProvider) : IUserBusinessMemoryService
{
    public async Task<UserBusinessMemoryResponse> GetAsync(
        string actorId,
        CancellationToken cancellationToken)
    {
        var current = await LoadAsync(actorId, cancellationToken);
        return ToResponse(current);
    }

    public async Task<UserBusinessMemoryResponse> UpdateAsync(
        string actorId,
        UpdateUserBusinessMemoryRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The revision is compared here and again by TrySaveAsync, so a stale request fails early
        // and a save racing another writer still fails.
        var current = await LoadAsync(actorId, cancellationToken);
        if (request.ExpectedRevision != current.Revision)
        {
            throw new BusinessMemoryRevisionConflictException();
        }
        // A null list is rejected rather than treated as empty. Clearing every item therefore
        // needs an explicit empty list.
        if (request.Items is null || request.Items.Count > UserBusinessMemoryPolicy.MaximumItems)
        {
            throw new BusinessMemoryValidationException(
                $"业务记忆最多保存 {UserBusinessMemoryPolicy.MaximumItems} 条。");
        }

        var now = timeProvider.GetUtcNow();
        var normalized = new List<BusinessMemoryItem>();
        // The request replaces the whole list, so any stored item the request leaves out is
        // dropped.
        foreach (var input in request.Items)
        {
            if (input is null)
            {
                throw new BusinessMemoryValidationException("业务记忆内容不能为空。");
            }
            var category = UserBusinessMemoryPolicy.NormalizeCategory(input.Category);
            var content = UserBusinessMemoryPolicy.NormalizeContent(input.Content);
            var validation = UserBusinessMemoryPolicy.Validate(category, content);
            if (validation is not null)
            {
                throw new BusinessMemoryValidationException(validation);
            }
            // An item with no id is new. An id that is not in the loaded record means the client
            // edited a stale copy.
            var existing = input.Id is null
                ? null
                : current.Items.SingleOrDefault(item => item.Id == input.Id.Value);
            if (input.Id is not null && existing is null)
            {
                throw new BusinessMemoryValidationException(
                    "记忆条目不存在，请重新加载后再编辑。");
            }
            // Input.Id is null for new items, so the id comparison never matches them and only the
            // case-insensitive category and content check applies.
            if (normalized.Any(item =>
                item.Id == input.Id
                || SameContent(item, category, content)))
            {
                throw new BusinessMemoryValidationException("业务记忆中存在重复条目。");
            }
            // An unchanged existing item is kept as it is, with its source and timestamp. An
            // edited one keeps its id but gets the user_settings source and the current time.
            normalized.Add(existing is not null && existing.Category == category && existing.Content == content
                ? existing
                : new BusinessMemoryItem(
                    existing?.Id ?? Guid.NewGuid(),
                    category,
                    content,
                    "user_settings",
                    now));
        }

        var updated = current with
        {
            Enabled = request.Enabled,
            AutoLearn = request.AutoLearn,
            Items = normalized.ToArray(),
            Revision = checked(current.Revision + 1),
            UpdatedAt = now
        };
        if (!await store.TrySaveAsync(updated, current.Revision, cancellationToken))
        {
            throw new BusinessMemoryRevisionConflictException();
        }
        return ToResponse(updated);
    }

    /// <summary>
    /// Unlike UpdateAsync, this method never throws on a stale revision or a bad candidate. It
    /// returns the current state with an empty learned list instead.
    /// </summary>
    public async Task<BusinessMemoryLearningResult> LearnAsync(
        string actorId,
        IReadOnlyList<BusinessMemoryCandidate> candidates,
        string currentUserMessage,
        long expectedRevision,
        CancellationToken cancellationToken)
    {
        var current = await LoadAsync(actorId, cancellationToken);
        if (!current.Enabled || !current.AutoLearn || current.Revision != expectedRevision
            || candidates is null || string.IsNullOrWhiteSpace(currentUserMessage))
        {
            return new BusinessMemoryLearningResult(ToResponse(current), []);
        }

        var items = current.Items.ToList();
        var now = timeProvider.GetUtcNow();
        // Take limits how many candidates are looked at, and the check below stops once the stored
        // list is full. Null, invalid, ungrounded and duplicate candidates are skipped quietly.
        foreach (var candidate in candidates.Take(UserBusinessMemoryPolicy.MaximumItems))
        {
            if (items.Count >= UserBusinessMemoryPolicy.MaximumItems)
            {
                break;
            }
            if (candidate is null)
            {
                continue;
            }
            var category = UserBusinessMemoryPolicy.NormalizeCategory(candidate.Category);
            var content = UserBusinessMemoryPolicy.NormalizeContent(candidate.Content);
            if (UserBusinessMemoryPolicy.Validate(category, content) is not null
                || !UserBusinessMemoryPolicy.IsGroundedStatement(candidate, currentUserMessage, content)
                || items.Any(item => SameContent(item, category, content)))
            {
                continue;
            }
            items.Add(new BusinessMemoryItem(
                Guid.NewGuid(),
                category,
                content,
                "user_statement",
                now));
        }
        // Nothing was added, so nothing is saved and the revision stays the same.
        if (items.Count == current.Items.Count)
        {
            return new BusinessMemoryLearningResult(ToResponse(current), []);
        }
        var updated = current with
        {
            Items = items.ToArray(),
            Revision = checked(current.Revision + 1),
            UpdatedAt = now
        };
        if (!await store.TrySaveAsync(updated, current.Revision, cancellationToken))
        {
            // When another writer wins the race, the state is reloaded so the caller sees the
            // latest revision, and the learned list comes back empty.
            return new BusinessMemoryLearningResult(
                ToResponse(await LoadAsync(actorId, cancellationToken)),
                []);
        }
        return new BusinessMemoryLearningResult(
            ToResponse(updated),
            items.Skip(current.Items.Count).ToArray());
    }

    private async Task<UserBusinessMemoryRecord> LoadAsync(
        string actorId,
        CancellationToken cancellationToken)
    {
        // Blank ids and ids longer than 128 characters are rejected before the store is called.
        if (string.IsNullOrWhiteSpace(actorId) || actorId.Length > 128)
        {
            throw new BusinessMemoryValidationException("业务记忆需要有效的登录身份。");
        }
        return await store.GetAsync(actorId, cancellationToken)
            ?? new UserBusinessMemoryRecord(
                actorId,
                true,
                true,
                [],
                0,
                null);
    }

    /// <summary>
    /// Category must match exactly. Content is compared ordinally and ignores case.
    /// </summary>
    private static bool SameContent(BusinessMemoryItem item, string category, string content)
        => item.Category == category
            && string.Equals(item.Content, content, StringComparison.OrdinalIgnoreCase);

    private static UserBusinessMemoryResponse ToResponse(UserBusinessMemoryRecord value)
        => new(
            value.Enabled,
            value.AutoLearn,
            value.Items,
            value.Revision,
            value.UpdatedAt);
}
