/*
 * Exercises the MilanorTask aggregate and its policy records directly: publication, clarification
 * and version confirmation, claims and applications, delivery, precheck, acceptance, tiered and
 * staged rewards, rework, disputes and closing. A fixed clock keeps due times and expiry
 * repeatable, and ConfirmedTask brings a fresh task to the status where suppliers can claim.
 * Refused steps raise DomainValidationException for bad input, wrong actors or broken rules, and
 * InvalidTaskTransitionException for a step the current status forbids.
 */
using BraneRen.Milanor.Domain;
using Xunit;

namespace BraneRen.Milanor.Tests;

public class DomainTests
{
    /// <summary>
    /// A fixed instant instead of the real clock, so offsets such as Now.AddHours(2) give
    /// repeatable due times.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Create leaves the task Published, which refuses claims, so StartClarification and then
    /// ConfirmVersion must run before RequestAssignment works; reward defaults to 100 and any claim
    /// or reward policy passes straight to Create.
    /// </summary>
    private static MilanorTask ConfirmedTask(decimal? reward = 100m, ClaimPolicy? claim = null, RewardPolicy? rewards = null)
    {
        var task = MilanorTask.Create(Guid.NewGuid(), "requester", "整理会议纪要", "把录音整理成一页纪要", Now, reward,
            claimRules: claim, rewardRules: rewards);
        task.StartClarification("requester", Now);
        task.ConfirmVersion("requester", "整理会议纪要", "把录音整理成一页纪要", Now);
        return task;
    }

    [Fact]
    public void Lifecycle_runs_from_publication_to_settlement()
    {
        var task = ConfirmedTask();
        Assert.Equal(MilanorTaskStatus.VersionConfirmed, task.Status);

        // Under the default claim policy the request claims at once and takes the only slot.
        var assignment = task.RequestAssignment("supplier", Now);
        Assert.Equal(AssignmentStatus.Claimed, assignment.Status);
        Assert.Equal(MilanorTaskStatus.InProgress, task.Status);
        Assert.Equal(0, task.OpenSlots);

        task.SubmitDelivery("supplier", assignment.Id, "纪要已完成", Now,
            [new DeliveryArtifact(Guid.Empty, 0, "text", "纪要", null, "正文", null, "supplier", Now)]);
        // Precheck sits between submission and acceptance here, though the reward test below
        // accepts without it.
        task.PassPrecheck("requester", assignment.Id, "格式齐全", Now);
        // With no reward policy the accepted assignment earns the full 100, and the reward becomes
        // ReadyForSettlement rather than paid.
        var accepted = task.Accept("requester", assignment.Id, Now);

        Assert.Equal(AssignmentStatus.Accepted, accepted.Status);
        Assert.Equal(100m, accepted.RewardAmount);
        Assert.Equal(MilanorTaskStatus.Completed, task.Status);
        Assert.Equal(MilanorRewardStatus.ReadyForSettlement, task.RewardStatus);

        var settled = task.SettleReward("requester", assignment.Id, Now);
        Assert.All(settled.Entries, entry => Assert.Equal(RewardEntryStatus.Settled, entry.Status));
        Assert.Equal(MilanorRewardStatus.Settled, task.RewardStatus);
        task.Close("requester", Now);
        Assert.Equal(MilanorTaskStatus.Closed, task.Status);
    }

    [Fact]
    public void Apply_mode_waits_for_approval_and_keeps_slots_free_until_then()
    {
        // In apply mode with one slot, applications take no slot until approved, so two applicants
        // still leave OpenSlots at 1.
        var task = ConfirmedTask(claim: new ClaimPolicy(ClaimMode.Apply, RepeatPolicy.PerPersonOnce, SlotCapacity: 1));
        var first = task.RequestAssignment("first", Now);
        var second = task.RequestAssignment("second", Now);
        Assert.Equal(AssignmentStatus.Applied, first.Status);
        Assert.Equal(1, task.OpenSlots);

        // Approving the second applicant fills the slot and starts the work; approving the first
        // afterwards is refused because the slot is full, while rejecting it with a reason still
        // works.
        task.ApproveAssignment("requester", second.Id, Now);
        Assert.Equal(MilanorTaskStatus.InProgress, task.Status);
        Assert.Throws<DomainValidationException>(() => task.ApproveAssignment("requester", first.Id, Now));
        Assert.Equal(AssignmentStatus.Rejected, task.RejectAssignment("requester", first.Id, "名额已满", Now).Status);
    }

    [Fact]
    public void Illegal_transitions_and_invalid_input_are_refused()
    {
        var task = MilanorTask.Create(Guid.NewGuid(), "requester", "标题", "描述", Now, 10m);
        // Closing a task that is only Published is an illegal transition, and the exception
        // reports the status it was in.
        var transition = Assert.Throws<InvalidTaskTransitionException>(() => task.Close("requester", Now));
        Assert.Equal(MilanorTaskStatus.Published, transition.Current);
        // Claims are likewise refused before a version is confirmed.
        Assert.Throws<InvalidTaskTransitionException>(() => task.RequestAssignment("supplier", Now));

        // An empty id and a blank title are refused at creation.
        Assert.Throws<DomainValidationException>(() => MilanorTask.Create(Guid.Empty, "requester", "标题", "描述", Now));
        Assert.Throws<DomainValidationException>(() => MilanorTask.Create(Guid.NewGuid(), "requester", " ", "描述", Now));
        // A multi-slot task must say how the reward is split.
        Assert.Throws<DomainValidationException>(() => MilanorTask.Create(Guid.NewGuid(), "requester", "标题", "描述", Now, 10m,
            claimRules: new ClaimPolicy(Repeat: RepeatPolicy.PerPersonOnce, SlotCapacity: 3)));
        // The reward split rule is also checked when a version is confirmed with new claim rules,
        // not only at creation.
        var clarifying = MilanorTask.Create(Guid.NewGuid(), "requester", "标题", "描述", Now, 10m);
        clarifying.StartClarification("requester", Now);
        Assert.Throws<DomainValidationException>(() => clarifying.ConfirmVersion("requester", "标题", "描述", Now,
            claimRules: new ClaimPolicy(Repeat: RepeatPolicy.PerPersonOnce, SlotCapacity: 3)));

        var confirmed = ConfirmedTask();
        // A requester cannot claim their own task.
        Assert.Throws<DomainValidationException>(() => confirmed.RequestAssignment("requester", Now));
        var assignment = confirmed.RequestAssignment("supplier", Now);
        // Only the assignee may submit, and an artifact of kind exe is refused.
        Assert.Throws<DomainValidationException>(() => confirmed.SubmitDelivery("intruder", assignment.Id, "x", Now));
        Assert.Throws<DomainValidationException>(() => confirmed.SubmitDelivery("supplier", assignment.Id, "x", Now,
            [new DeliveryArtifact(Guid.Empty, 0, "exe", "bad", null, "x", null, "supplier", Now)]));
    }

    [Fact]
    public void Reward_policies_compute_tiered_and_staged_amounts()
    {
        // Tiers cover 1 to 10 at 2 and 11 upward at 1.5, so 12.5 units give 10 × 2 + 2.5 × 1.5 =
        // 23.75, and zero units give zero.
        RewardTier[] tiers = [new(1, 10, 2m), new(11, null, 1.5m)];
        Assert.Equal(23.75m, RewardPolicy.ComputeTieredAmount(tiers, 12.5m));
        Assert.Equal(0m, RewardPolicy.ComputeTieredAmount(tiers, 0m));
        // A tier list that does not start at 1 fails normalisation, as do stages whose percentages
        // add up to 110.
        Assert.Throws<DomainValidationException>(() => new RewardPolicy(RewardMode.PerUnit, Tiers: [new RewardTier(2, null, 1m)]).Normalize());
        Assert.Throws<DomainValidationException>(() => new RewardPolicy(RewardMode.Staged, Stages:
            [new RewardStage("a", "A", 1, RewardStageTrigger.Manual, 60m, "percent"), new RewardStage("b", "B", 2, RewardStageTrigger.Manual, 50m, "percent")]).Normalize());

        // A 30 percent stage released on delivery acceptance and a 70 percent stage released by
        // hand.
        var staged = new RewardPolicy(RewardMode.Staged, Stages:
        [
            new RewardStage("deposit", "验收", 1, RewardStageTrigger.DeliveryAccepted, 30m, "percent"),
            new RewardStage("final", "尾款", 2, RewardStageTrigger.Manual, 70m, "percent")
        ]);
        var task = ConfirmedTask(200m, rewards: staged);
        var assignment = task.RequestAssignment("supplier", Now);
        task.SubmitDelivery("supplier", assignment.Id, "完成", Now);
        var accepted = task.Accept("requester", assignment.Id, Now);
        // Accepting the 200 reward releases only the first stage, 30 percent or 60, and leaves the
        // final stage Pending.
        Assert.Equal(60m, accepted.RewardAmount);
        Assert.Equal(RewardEntryStatus.Pending, accepted.Entries.Single(entry => entry.StageKey == "final").Status);
        // Settlement waits until every stage is released.
        Assert.Throws<DomainValidationException>(() => task.SettleReward("requester", assignment.Id, Now));

        // Releasing the final stage brings the total to 200; releasing the same stage again is
        // refused.
        var released = task.ReleaseRewardStage("requester", assignment.Id, "final", Now);
        Assert.Equal(200m, released.RewardAmount);
        Assert.Throws<DomainValidationException>(() => task.ReleaseRewardStage("requester", assignment.Id, "final", Now));

        // A released stage counts against the budget cap like an accepted one.
        var capped = ConfirmedTask(200m, rewards: staged with { BudgetCap = 100m });
        var work = capped.RequestAssignment("supplier", Now);
        capped.SubmitDelivery("supplier", work.Id, "完成", Now);
        capped.Accept("requester", work.Id, Now);
        // Under a cap of 100, the 60 already paid plus the final 140 would exceed it, so the
        // release fails and the amount stays at 60.
        Assert.Throws<DomainValidationException>(() => capped.ReleaseRewardStage("requester", work.Id, "final", Now));
        Assert.Equal(60m, capped.Assignments.Single().RewardAmount);
    }

    [Fact]
    public void Rework_due_time_no_longer_applies_once_a_dispute_returns_the_work()
    {
        var task = ConfirmedTask();
        var assignment = task.RequestAssignment("supplier", Now);
        task.SubmitDelivery("supplier", assignment.Id, "初稿", Now);
        // The rework sets a due time two hours after Now.
        task.RequestRework("requester", assignment.Id, 1, "补充结论", Now, Now.AddHours(2));
        task.SubmitDelivery("supplier", assignment.Id, "修改稿", Now.AddHours(1));
        task.OpenDispute("supplier", assignment.Id, "已按要求修改", Now.AddHours(1));
        task.ResolveDispute("operator", "需要再次修改", acceptDelivery: false, Now.AddHours(3));
        // Resolving against the delivery at three hours returns the work to Claimed, and expiry
        // run at that moment finds nothing even though the two-hour due time has passed.
        Assert.Empty(task.ExpireStaleAssignments(Now.AddHours(3)));
        Assert.Equal(AssignmentStatus.Claimed, task.Assignments.Single().Status);
    }

    [Fact]
    public void Claim_policy_normalisation_rejects_inconsistent_rules()
    {
        var valid = new ClaimPolicy(ClaimMode.FirstCome, RepeatPolicy.PerPersonOnce, SlotCapacity: 5);
        // A policy that is already consistent normalises to the same instance, not a copy.
        Assert.Same(valid, valid.Normalize());
        // The default policy counts as one slot.
        Assert.Equal(1, ClaimPolicy.Default.EffectiveSlotCapacity);

        // Each of these is refused: zero slots, two slots under the default repeat policy,
        // Assigned mode with PerPersonOnce, a window that opens and closes at the same instant,
        // and a cooldown on otherwise default settings.
        Assert.Throws<DomainValidationException>(() => new ClaimPolicy(SlotCapacity: 0).Normalize());
        Assert.Throws<DomainValidationException>(() => new ClaimPolicy(SlotCapacity: 2).Normalize());
        Assert.Throws<DomainValidationException>(() => new ClaimPolicy(ClaimMode.Assigned, RepeatPolicy.PerPersonOnce).Normalize());
        Assert.Throws<DomainValidationException>(() => new ClaimPolicy(OpensAt: Now, ClosesAt: Now).Normalize());
        Assert.Throws<DomainValidationException>(() => new ClaimPolicy(ClaimCooldownMinutes: 5).Normalize());
    }
}
