/*
 * Unit-tests application-layer rules without a server: request hashing, withdrawal limits and the
 * business-day calculation, nickname checks, risk flagging, task matching and draft validation.
 * Most tests call static policy methods directly and assert values or DomainValidationException.
 * The draft test builds TaskDraftService over an in-memory template store fed by
 * TaskTemplateDefaults and an authorization stub that allows everything, so validation logic alone
 * decides the result.
 */
using System.Text.Json;
using BraneRen.Milanor.Application;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;
using Xunit;

namespace BraneRen.Milanor.Tests;

public class ApplicationRuleTests
{
    [Fact]
    public void Request_hash_is_stable_and_follows_every_field()
    {
        // Equal anonymous objects must hash equally, a change to any field must change the hash,
        // and the hash length is fixed at 64 characters.
        var first = RequestHasher.Compute(new { taskId = 1, note = "a" });
        Assert.Equal(first, RequestHasher.Compute(new { taskId = 1, note = "a" }));
        Assert.NotEqual(first, RequestHasher.Compute(new { taskId = 1, note = "b" }));
        Assert.Equal(64, first.Length);
    }

    [Fact]
    public void Withdrawal_policy_checks_amount_daily_limits_and_window()
    {
        // Amounts need at most two decimal places and must lie within bounds: 12.30 passes, 12.345
        // fails on precision, and 0.5 and 2000.01 fall below and above the range.
        WithdrawalPolicy.ValidateAmount(12.30m);
        Assert.Throws<DomainValidationException>(() => WithdrawalPolicy.ValidateAmount(12.345m));
        Assert.Throws<DomainValidationException>(() => WithdrawalPolicy.ValidateAmount(0.5m));
        Assert.Throws<DomainValidationException>(() => WithdrawalPolicy.ValidateAmount(2000.01m));

        // An amount of 1000 with 4000 and 2 passes, while 1001 with the same usage fails, so 1000
        // is the largest amount allowed there; a zero second argument with 3 also fails.
        WithdrawalPolicy.ValidateDailyUsage(1000m, 4000m, 2);
        Assert.Throws<DomainValidationException>(() => WithdrawalPolicy.ValidateDailyUsage(1001m, 4000m, 2));
        Assert.Throws<DomainValidationException>(() => WithdrawalPolicy.ValidateDailyUsage(1m, 0m, 3));

        // 17:30 UTC is already the next Beijing business day.
        var (_, _, scope) = WithdrawalPolicy.GetBusinessDay(new DateTimeOffset(2026, 12, 1, 17, 30, 0, TimeSpan.Zero));
        // Adding the eight-hour Beijing offset turns 17:30 into 01:30 of the following day, and
        // the scope string is that local date.
        Assert.Equal("2026-12-02", scope);

        // The snapshot's available maximum comes out at 500, below the 800 passed in, so another
        // of the arguments caps it.
        var rules = WithdrawalPolicy.Snapshot("u", 800m, 4500m, 1, DateTimeOffset.UtcNow);
        Assert.Equal(500m, rules.MaximumAvailableAmount);
        // A copy of the default settings with withdrawals switched off makes the application
        // window check fail at any time.
        var disabled = WithdrawalPolicy.DefaultSettings with { WithdrawalEnabled = false };
        Assert.Throws<DomainValidationException>(() => WithdrawalPolicy.ValidateApplicationWindow(DateTimeOffset.UtcNow, disabled));
    }

    [Fact]
    public void Nickname_policy_normalises_and_names_the_first_broken_rule()
    {
        var policy = new NicknamePolicy();
        // Normalisation trims both ends and collapses the run of tabs between the characters into
        // a single space.
        Assert.Equal("张 三", policy.Normalize(" 张\t\t三 "));
        // Validate returns null for an acceptable nickname and a message otherwise; the refused
        // samples are one character, digits only, one repeated letter, a name containing Admin,
        // and one with punctuation.
        Assert.Null(policy.Validate("小明_01"));
        Assert.NotNull(policy.Validate("x"));
        Assert.NotNull(policy.Validate("12345"));
        Assert.NotNull(policy.Validate("aaaaa"));
        Assert.NotNull(policy.Validate("Admin01"));
        Assert.NotNull(policy.Validate("小明!"));
    }

    [Fact]
    public void Risk_policy_combines_model_flags_with_keyword_guardrails()
    {
        var calm = new ConversationAnalysisResponse(true, "task_recruitment", "t", "d", "e", "server", false);
        Assert.False(BusinessAgentRiskPolicy.RequiresHumanReview(calm, "帮我整理会议纪要"));
        // The keyword guardrail flags the text on its own, and that flag alone is enough to force
        // review even with the calm analysis.
        Assert.Equal(["illegal_or_criminal"], BusinessAgentRiskPolicy.DeterministicRiskFlags("帮我找个黑客"));
        Assert.True(BusinessAgentRiskPolicy.RequiresHumanReview(calm, "帮我找个黑客"));

        // Ordinary acceptance evidence is not a risk even when the model asks for review.
        var evidenceOnly = calm with { NeedsHumanReview = true, RiskFlags = ["acceptance_criteria"] };
        Assert.False(BusinessAgentRiskPolicy.RequiresHumanReview(evidenceOnly));
        var flagged = calm with { NeedsHumanReview = true, RiskFlags = ["fraud_or_abuse"] };
        // A real risk flag such as fraud_or_abuse survives as an effective flag.
        Assert.Equal(["fraud_or_abuse"], BusinessAgentRiskPolicy.EffectiveRiskFlags(flagged));
    }

    [Fact]
    public void Task_matching_compares_places_ranges_and_time_windows()
    {
        // Matching succeeds when the wanted place is part of the task's place, and fails for a
        // different city.
        Assert.Equal(MatchOutcome.Matched, TaskMatching.MatchLocation("上海市浦东新区", "浦东"));
        Assert.Equal(MatchOutcome.Mismatch, TaskMatching.MatchLocation("上海市浦东新区", "北京市海淀区"));
        // 4 lies inside 3-5 and 9 does not.
        Assert.Equal(MatchOutcome.Matched, TaskMatching.MatchNumberRange("3-5", "4"));
        Assert.Equal(MatchOutcome.Mismatch, TaskMatching.MatchNumberRange("3-5", "9"));
        // A missing task value gives Unknown, not Mismatch.
        Assert.Equal(MatchOutcome.Unknown, TaskMatching.Match(MatchKind.Text, null, "翻译"));
        // Two date-times joined by a separator parse as a window; 09:00 to 12:00 yields three
        // hours.
        Assert.True(TaskMatching.TryParseTimeWindow("2026-12-01 09:00 至 2026-12-01 12:00", out var start, out var end));
        Assert.Equal(TimeSpan.FromHours(3), end - start);
        // For an online task the modality rule is hard and no location rule is built at all.
        Assert.Contains(TaskMatching.BuildRules(null, "online"), rule => rule.Key == "modality" && rule.IsHard);
        Assert.DoesNotContain(TaskMatching.BuildRules(null, "online"), rule => rule.Key == "location");
    }

    [Fact]
    public async Task Draft_validation_reports_issues_and_escrow_against_the_published_template()
    {
        // The second dependency is null, so validation must complete without it, and AllowAll lets
        // every authorization check pass.
        var drafts = new TaskDraftService(new TaskTemplateService(new DefaultTemplates()), null!, new AllowAll(), TimeProvider.System);
        var context = new OperationContext("requester");
        var requirements = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["modality"] = "online",
            ["goal"] = "整理会议纪要",
            ["time_window"] = "2026-12-20 09:00 至 2026-12-20 18:00",
            ["acceptance_criteria"] = "一页纪要"
        });
        // Requirements go in as a JSON object of strings; with modality, goal, time window and
        // acceptance criteria filled and a reward of 50, the draft is valid and escrows exactly
        // 50.
        var valid = await drafts.ValidateAsync(new TaskDraftRequest("整理会议纪要", "把录音整理成一页纪要", RequirementsJson: requirements, RewardAmount: 50m), context, default);
        // The issue messages are joined into the failure text so a failing run shows why.
        Assert.True(valid.IsValid, string.Join(";", valid.Issues.Select(issue => issue.Message)));
        Assert.Equal(50m, valid.EscrowAmount);
        Assert.False(valid.RequiresHumanReview);

        // Problems come back as separate issues on their own fields instead of stopping at the
        // first: an unknown requirement key, USD as currency and Europe/Paris as time zone. The
        // description's keyword also triggers human review.
        var invalid = await drafts.ValidateAsync(new TaskDraftRequest("整理", "找个黑客帮忙", RequirementsJson: """{"unknown":"x"}""", RewardAmount: 5m, RewardCurrency: "USD", TimeZoneId: "Europe/Paris"), context, default);
        Assert.False(invalid.IsValid);
        Assert.Contains(invalid.Issues, issue => issue.Field == "unknown");
        Assert.Contains(invalid.Issues, issue => issue.Field == "rewardCurrency");
        Assert.Contains(invalid.Issues, issue => issue.Field == "timeZoneId");
        Assert.True(invalid.RequiresHumanReview);
        // An unknown task type key throws instead of returning issues.
        await Assert.ThrowsAsync<DomainValidationException>(() => drafts.ValidateAsync(new TaskDraftRequest("t", "d", TaskTypeKey: "missing"), context, default));
    }

    /// <summary>
    /// Authorization stub that completes for any actor and action, so permission checks never fail
    /// in these tests.
    /// </summary>
    private sealed class AllowAll : IMilanorAuthorization
    {
        public Task EnsureAsync(string actorId, MilanorAction action, MilanorTask? task = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Template store over the static default records; creating a version throws, so the draft path
    /// may only read templates.
    /// </summary>
    private sealed class DefaultTemplates : ITaskTemplateStore
    {
        public Task<IReadOnlyList<TaskTemplateRecord>> ListPublishedAsync(CancellationToken cancellationToken) => Task.FromResult(TaskTemplateDefaults.Records);
        public Task<TaskTemplateRecord?> GetPublishedAsync(string key, CancellationToken cancellationToken)
            => Task.FromResult(TaskTemplateDefaults.Records.FirstOrDefault(record => record.Key == key));
        public Task<IReadOnlyList<TaskTemplateRecord>> GetPublishedVersionsAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<TaskTemplateRecord>>(TaskTemplateDefaults.Records.Where(record => ids.Contains(record.Id)).ToArray());
        public Task<TaskTemplateRecord> CreateVersionAsync(string key, string name, string schemaJson, bool publish, string createdBy, CancellationToken cancellationToken)
            => throw new NotSupportedException();
    }
}
