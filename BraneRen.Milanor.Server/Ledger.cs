/*
 * Keeps account money and platform rewards in memory, with each service guarding its own lists
 * with its own lock. LedgerBalanceService works out every balance by summing an actor's signed
 * entries. Top-ups, debits, credits, withdrawals and refunds are all appended, and no entry is
 * changed in place. Withdrawal records sit beside the ledger and change only through review.
 * PlatformRewardService keeps one rule per event type and a list of grants, checks per-actor and
 * platform-wide daily limits against WithdrawalPolicy's business day, and pays each grant through
 * the balance service's CreditAsync.
 */
using BraneRen.Milanor.Application;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Server;

/// <summary>
/// Account balances as a ledger of signed entries. Task escrow is what a task's requester paid in
/// ("escrow") less what went back ("escrow_refund"); rewards are paid out against the allocated
/// part. Top-up is the demo's ledger entry, with no payment behind it.
/// </summary>
public sealed class LedgerBalanceService(IWithdrawalPolicyConfigurationStore policies, TimeProvider clock) : IBalanceService
{
    /// <summary>
    /// Entries are only ever appended, so list order is time order; Entries reverses it to give the
    /// newest first.
    /// </summary>
    private readonly List<(string ActorId, BalanceTransactionRecord Entry)> _entries = [];
    /// <summary>
    /// Withdrawal requests in insertion order; review replaces an item at its index with an updated
    /// copy instead of appending.
    /// </summary>
    private readonly List<WithdrawalRecord> _withdrawals = [];
    /// <summary>
    /// Guards both lists, so a balance check and the entry it allows cannot be split by another
    /// thread.
    /// </summary>
    private readonly Lock _gate = new();

    public Task<BalanceSnapshotRecord> GetAsync(string actorId, CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(Snapshot(actorId));
    }

    public async Task<WithdrawalRulesResponse> GetWithdrawalRulesAsync(string actorId, CancellationToken cancellationToken)
    {
        // Policy and clock are read before the lock because an await cannot sit inside a lock
        // statement; usage and balance are then read together under the lock so they agree.
        var policy = await policies.GetAsync(cancellationToken);
        var now = clock.GetUtcNow();
        lock (_gate)
        {
            var (amount, count) = TodayUsage(actorId, now);
            return WithdrawalPolicy.Snapshot(actorId, Balance(actorId), amount, count, now, policy.Settings, policy.Revision);
        }
    }

    public Task<BalanceSnapshotRecord> TopUpAsync(string actorId, decimal amount, string? note, CancellationToken cancellationToken)
    {
        // Accepts 0.01 up to 100000 with at most two decimals: 50.5 passes, 0 and 100000.01 fail,
        // and 12.345 fails because rounding it gives 12.35, which differs.
        if (amount is <= 0 or > 100_000 || decimal.Round(amount, 2) != amount)
            throw new DomainValidationException("充值金额需大于 0、不超过 100000 元，最多两位小数。");
        lock (_gate)
        {
            // A null note falls back to the demo label; the entry kind is topup, with no task or
            // withdrawal link.
            Add(actorId, amount, "topup", null, null, note ?? "Demo 充值");
            return Task.FromResult(Snapshot(actorId));
        }
    }

    public Task<BalanceTransactionPageRecord> ListTransactionsAsync(string actorId, string? kind, int page, int pageSize, CancellationToken cancellationToken)
    {
        // Page 0 becomes 1 and a size of 500 becomes 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        lock (_gate)
        {
            // A blank kind means no filter; otherwise the kind must match exactly. Items come
            // newest first, and the total is counted before paging.
            var items = Entries(actorId).Where(item => string.IsNullOrWhiteSpace(kind) || item.Kind == kind).ToArray();
            // Page 3 at size 20 skips 40 items and takes the next 20; a page past the end gives an
            // empty array along with the real total.
            return Task.FromResult(new BalanceTransactionPageRecord(items.Skip((page - 1) * pageSize).Take(pageSize).ToArray(), items.Length, page, pageSize));
        }
    }

    public Task DebitAsync(string actorId, decimal amount, string kind, Guid? taskId, string? note, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // The check and the negative entry share one lock hold, so two concurrent debits
            // cannot both pass against the same balance; an amount equal to the balance is allowed
            // and leaves zero.
            if (Balance(actorId) < amount) throw new DomainValidationException($"余额不足：需要 {amount:0.00} 元，可用 {Balance(actorId):0.00} 元。");
            Add(actorId, -amount, kind, taskId, null, note);
        }
        return Task.CompletedTask;
    }

    public Task<decimal> GetEscrowBalanceAsync(Guid taskId, CancellationToken cancellationToken)
    {
        // Escrow entries are debits (negative) and refunds are credits (positive), so the sum is
        // negated: a 100 escrow and a 30 refund sum to -70 and return 70. Entries of every actor
        // count, matched only by task id.
        lock (_gate)
            return Task.FromResult(-_entries.Where(item => item.Entry.TaskId == taskId && item.Entry.Kind is "escrow" or "escrow_refund")
                .Sum(item => item.Entry.Amount));
    }

    public Task CreditAsync(string actorId, decimal amount, string kind, Guid? taskId, string? note, CancellationToken cancellationToken)
    {
        // Appends the amount as given, without the balance check DebitAsync makes.
        lock (_gate) Add(actorId, amount, kind, taskId, null, note);
        return Task.CompletedTask;
    }

    public async Task<WithdrawalRecord> RequestWithdrawalAsync(string actorId, decimal amount, string? accountNote, CancellationToken cancellationToken, long? expectedPolicyRevision = null)
    {
        var policy = await policies.GetAsync(cancellationToken);
        // A caller that read the rules earlier can pass that revision, and a mismatch refuses the
        // request before any other check runs; null skips this check.
        if (expectedPolicyRevision is { } revision && revision != policy.Revision) throw new WithdrawalPolicyChangedException();
        var now = clock.GetUtcNow();
        // Window and amount checks need only the policy and the time, so they run before the lock.
        WithdrawalPolicy.ValidateApplicationWindow(now, policy.Settings);
        WithdrawalPolicy.ValidateAmount(amount, policy.Settings);
        lock (_gate)
        {
            // Usage counts every withdrawal requested in the business day, whatever its status, so
            // a rejected request still counts toward today's amount and count.
            var (todayAmount, todayCount) = TodayUsage(actorId, now);
            WithdrawalPolicy.ValidateDailyUsage(amount, todayAmount, todayCount, policy.Settings);
            if (Balance(actorId) < amount) throw new DomainValidationException("可提现余额不足。");
            // The record starts Pending with the reviewer fields null; a missing account note is
            // stored as an empty string.
            var withdrawal = new WithdrawalRecord(Guid.NewGuid(), actorId, amount, "Pending", accountNote?.Trim() ?? "", now, null, null, null);
            _withdrawals.Add(withdrawal);
            // Money leaves the balance at request time, linked by the withdrawal id, so a pending
            // amount cannot be spent or withdrawn again until rejection adds it back.
            Add(actorId, -amount, "withdrawal", null, withdrawal.Id, "提现申请");
            return withdrawal;
        }
    }

    public Task<IReadOnlyList<WithdrawalRecord>> ListWithdrawalsAsync(string actorId, CancellationToken cancellationToken)
    {
        // Only this actor's requests, newest first.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<WithdrawalRecord>>(_withdrawals.Where(item => item.ActorId == actorId)
                .OrderByDescending(item => item.RequestedAt).ToArray());
    }

    /// <summary>Every account's withdrawals, for the operations review list.</summary>
    public IReadOnlyList<WithdrawalRecord> ListAllWithdrawals()
    {
        // Copied to an array under the lock, so callers enumerate a stable snapshot.
        lock (_gate) return _withdrawals.OrderByDescending(item => item.RequestedAt).ToArray();
    }

    /// <summary>Approval records the offline payment as Paid; rejection returns the amount.</summary>
    public Task<WithdrawalRecord> ReviewAsync(Guid withdrawalId, bool approve, string reviewerId, string? note, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            var index = _withdrawals.FindIndex(item => item.Id == withdrawalId);
            if (index < 0) throw new KeyNotFoundException("提现申请不存在。");
            var withdrawal = _withdrawals[index];
            // Only Pending can be reviewed, so a second review cannot refund twice or overturn a
            // Paid status.
            if (withdrawal.Status != "Pending") throw new DomainValidationException("这笔提现已经处理过了。");
            // A rejection needs a non-blank reason; an approval may leave the note empty.
            if (!approve && string.IsNullOrWhiteSpace(note)) throw new DomainValidationException("驳回提现需填写原因。");
            // Rejection appends a withdrawal_refund for the full amount, tied to the same
            // withdrawal id. Approval writes no ledger entry because the money already left at
            // request time.
            if (!approve) Add(withdrawal.ActorId, withdrawal.Amount, "withdrawal_refund", null, withdrawal.Id, "提现驳回退回");
            // The with-copy replaces the record at the same index, keeping list order; the stored
            // note is trimmed.
            return Task.FromResult(_withdrawals[index] = withdrawal with
            {
                Status = approve ? "Paid" : "Rejected", ReviewedAt = clock.GetUtcNow(), ReviewerId = reviewerId, ReviewNote = note?.Trim()
            });
        }
    }

    private (decimal Amount, int Count) TodayUsage(string actorId, DateTimeOffset now)
    {
        // The business day comes from WithdrawalPolicy, with an inclusive start and an exclusive
        // end; the third tuple part is not used here.
        var (start, end, _) = WithdrawalPolicy.GetBusinessDay(now);
        var today = _withdrawals.Where(item => item.ActorId == actorId && item.RequestedAt >= start && item.RequestedAt < end).ToArray();
        return (today.Sum(item => item.Amount), today.Length);
    }

    /// <summary>
    /// A lazy query, so callers enumerate it while still holding the lock.
    /// </summary>
    private IEnumerable<BalanceTransactionRecord> Entries(string actorId)
        => _entries.Where(item => item.ActorId == actorId).Select(item => item.Entry).Reverse();

    /// <summary>
    /// Recomputed from all of the actor's entries on each call; an actor with no entries has zero.
    /// </summary>
    private decimal Balance(string actorId) => _entries.Where(item => item.ActorId == actorId).Sum(item => item.Entry.Amount);

    /// <summary>
    /// A snapshot holds the balance and the 20 newest entries.
    /// </summary>
    private BalanceSnapshotRecord Snapshot(string actorId) => new(actorId, Balance(actorId), Entries(actorId).Take(20).ToArray());

    /// <summary>
    /// Each entry gets a fresh id and the clock's current time, and a null note becomes empty.
    /// Callers must hold the lock.
    /// </summary>
    private void Add(string actorId, decimal amount, string kind, Guid? taskId, Guid? withdrawalId, string? note)
        => _entries.Add((actorId, new BalanceTransactionRecord(Guid.NewGuid(), amount, kind, taskId, withdrawalId, note ?? "", clock.GetUtcNow())));
}

/// <summary>
/// Platform rewards for publishing, claiming and completing tasks: one rule per event type, at most
/// PerActorLimit grants of a rule to one account a day, and a platform-wide daily cap.
/// </summary>
public sealed class PlatformRewardService(IBalanceService balances, IMilanorAuthorization authorization, IOperationExecutor executor, TimeProvider clock)
    : IPlatformRewardService
{
    /// <summary>
    /// Copied into each new rule as PerActorLimit; updating a rule keeps its existing limit.
    /// </summary>
    private const int PerActorDailyLimit = 3;
    /// <summary>
    /// Cap on the sum of all grants in one business day, across every actor and rule.
    /// </summary>
    private const decimal DailyCap = 1000m;
    private readonly List<PlatformRewardRuleRecord> _rules = [];
    private readonly List<PlatformRewardGrantRecord> _grants = [];
    private readonly Lock _gate = new();

    public async Task<IReadOnlyList<PlatformRewardRuleRecord>> ListRulesAsync(string actorId, OperationContext context, CancellationToken cancellationToken)
    {
        // Reading rules needs ViewOperations; changing them needs ManagePlatformRewards.
        await authorization.EnsureAsync(actorId, MilanorAction.ViewOperations, cancellationToken: cancellationToken);
        lock (_gate) return _rules.ToArray();
    }

    public async Task<PlatformRewardRuleRecord> UpsertRuleAsync(string actorId, UpsertPlatformRewardRuleRequest request, OperationContext context, CancellationToken cancellationToken)
    {
        await authorization.EnsureAsync(actorId, MilanorAction.ManagePlatformRewards, cancellationToken: cancellationToken);
        // Event type and amount are checked before the executor runs; the amount must be above 0
        // and at most 1000.
        if (!PlatformRewardEventTypes.TryParse(request.EventType, out var eventType))
            throw new DomainValidationException($"不支持的奖励事件「{request.EventType}」。");
        if (request.Amount is <= 0 or > 1000) throw new DomainValidationException("奖励金额需大于 0 且不超过 1000 元。");
        // The write runs through the executor under the operation name, the actor and a hash of
        // the request.
        return await executor.ExecuteAsync("UpsertPlatformRewardRule", actorId, RequestHasher.Compute(request), context, _ =>
        {
            var now = clock.GetUtcNow();
            lock (_gate)
            {
                // Rules are matched by event type name, so each type has at most one rule; an
                // upsert for an existing type edits that rule and keeps its id.
                var index = _rules.FindIndex(rule => rule.EventType == eventType.ToString());
                // A new rule defaults to CNY, the event's described title and enabled. An update
                // keeps each field the request leaves null, but Amount is always replaced.
                var rule = index < 0
                    ? new PlatformRewardRuleRecord(Guid.NewGuid(), eventType.ToString(), request.Amount, request.Currency ?? "CNY",
                        request.Title ?? PlatformRewardEventTypes.Describe(eventType), request.Enabled ?? true, PerActorDailyLimit, now, now)
                    : _rules[index] with
                    {
                        Amount = request.Amount, Currency = request.Currency ?? _rules[index].Currency, Title = request.Title ?? _rules[index].Title,
                        Enabled = request.Enabled ?? _rules[index].Enabled, UpdatedAt = now
                    };
                if (index < 0) _rules.Add(rule); else _rules[index] = rule;
                return Task.FromResult(rule);
            }
        }, cancellationToken);
    }

    public async Task<PlatformRewardRuleRecord> SetEnabledAsync(string actorId, Guid ruleId, bool enabled, OperationContext context, CancellationToken cancellationToken)
    {
        await authorization.EnsureAsync(actorId, MilanorAction.ManagePlatformRewards, cancellationToken: cancellationToken);
        // Enabling and disabling writes straight to the list under the lock, without the executor.
        lock (_gate)
        {
            var index = _rules.FindIndex(rule => rule.Id == ruleId);
            if (index < 0) throw new KeyNotFoundException("奖励规则不存在。");
            return _rules[index] = _rules[index] with { Enabled = enabled, UpdatedAt = clock.GetUtcNow() };
        }
    }

    public async Task<PlatformRewardGrantPageRecord> ListGrantsAsync(string actorId, string? eventType, string? actorFilter, int page, int pageSize, OperationContext context, CancellationToken cancellationToken)
    {
        await authorization.EnsureAsync(actorId, MilanorAction.ViewOperations, cancellationToken: cancellationToken);
        // Paging is normalised as in the ledger listing. Grants are filtered by exact event type
        // and actor, newest first, and today's total and the cap come back with the page.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        lock (_gate)
        {
            var items = _grants.Where(grant => string.IsNullOrWhiteSpace(eventType) || grant.EventType == eventType)
                .Where(grant => string.IsNullOrWhiteSpace(actorFilter) || grant.ActorId == actorFilter)
                .OrderByDescending(grant => grant.GrantedAt).ToArray();
            return new(items.Skip((page - 1) * pageSize).Take(pageSize).ToArray(), items.Length, page, pageSize, TodayTotal(), DailyCap);
        }
    }

    public async Task GrantAsync(PlatformRewardEventType eventType, string actorId, Guid? taskId, CancellationToken cancellationToken)
    {
        PlatformRewardGrantRecord grant;
        lock (_gate)
        {
            // Only an enabled rule for this event type can pay.
            var rule = _rules.FirstOrDefault(item => item.Enabled && item.EventType == eventType.ToString());
            var (start, end, _) = WithdrawalPolicy.GetBusinessDay(clock.GetUtcNow());
            // Returns silently when there is no rule, or this rule already paid this actor for
            // this task (with a null task, any earlier null-task grant matches), or the actor
            // already has PerActorLimit grants of the rule today, or the grant would push today
            // past the cap. With 995 already granted, a 10 reward makes 1005 and is skipped; a 5
            // reward makes exactly 1000 and is paid.
            if (rule is null
                || _grants.Any(item => item.RuleId == rule.Id && item.ActorId == actorId && item.TaskId == taskId)
                || _grants.Count(item => item.RuleId == rule.Id && item.ActorId == actorId && item.GrantedAt >= start && item.GrantedAt < end) >= rule.PerActorLimit
                || TodayTotal() + rule.Amount > DailyCap)
                return;
            // The grant is added inside the lock so a concurrent call sees it in its limit checks;
            // the credit runs after the lock is released.
            grant = new PlatformRewardGrantRecord(Guid.NewGuid(), rule.Id, rule.EventType, rule.Title, actorId, taskId, rule.Amount, rule.Currency, clock.GetUtcNow());
            _grants.Add(grant);
        }
        // Credits the actor with kind platform_reward and uses the rule title as the entry note.
        await balances.CreditAsync(actorId, grant.Amount, "platform_reward", taskId, grant.RuleTitle, cancellationToken);
    }

    private decimal TodayTotal()
    {
        // Sums every grant in the current business day, whatever the rule or actor; callers hold
        // the lock.
        var (start, end, _) = WithdrawalPolicy.GetBusinessDay(clock.GetUtcNow());
        return _grants.Where(item => item.GrantedAt >= start && item.GrantedAt < end).Sum(item => item.Amount);
    }
}
