using BraneRen.Core.Agent;
using BraneRen.Core.Collaboration;
using BraneRen.Core.Evaluation;
using Xunit;

namespace BraneRen.Core.Tests;

public class EvaluationTests
{
    private static BraneRenEpisode RecordedEpisode()
    {
        var episode = new BraneRenEpisode { TaskInput = "say hello" };
        BraneRenEpisodeEvent Event(long seq, string type, string? delta = null) =>
            new() { Sequence = seq, EventType = type, Delta = delta, ToolCallId = "c1", Phase = AgentRunPhase.Executing };
        episode.RecordEvent(Event(1, "ContentDelta", "hel"));
        episode.RecordToolReceipt(new BraneRenToolReceipt { CallId = "c1", ToolName = "write", ArgumentsJson = "{\"path\":\"a\"}", WasSideEffecting = true, WasApproved = true });
        episode.RecordToolResult("c1", "ok", "Executed", 5);
        episode.RecordEvent(Event(2, "ToolResult", "ok"));
        episode.RecordEvent(Event(3, "ContentDelta", "lo"));
        var completed = Event(4, "Completed");
        completed.Phase = AgentRunPhase.Completed;
        episode.RecordEvent(completed);
        episode.Complete(new AgentRunState { Phase = AgentRunPhase.Completed }, "hello");
        return episode;
    }

    [Fact]
    public void Episode_records_evaluates_and_replays_after_a_round_trip()
    {
        var episode = BraneRenEpisode.Deserialize(RecordedEpisode().Serialize());
        var expectations = new BraneRenEpisodeExpectations
        {
            RequireSuccessfulCompletion = true, RequiredOutputFragments = ["hello"], MaxToolCalls = 1,
            ExpectedToolCalls = [new() { ToolName = "write", ArgumentsJson = "{ \"path\": \"a\" }" }]
        };
        var evaluation = new BraneRenEpisodeEvaluator().Evaluate(episode, expectations);
        Assert.True(evaluation.Passed, string.Join("; ", evaluation.FailedMetrics.Select(m => m.Reason)));

        var replay = BraneRenEpisodeReplayer.Replay(episode);
        Assert.True(replay.IsValid, string.Join("; ", replay.ValidationErrors));
        Assert.Equal(("hello", "ok", AgentRunPhase.Completed), (replay.ReplayedOutput, replay.ToolResults["c1"], replay.Phase));

        episode.ToolReceipts[0].WasApproved = false;
        episode.Events.RemoveAt(1);
        expectations.ForbiddenToolNames.Add("WRITE");
        var failed = new BraneRenEpisodeEvaluator().Evaluate(episode, expectations).FailedMetrics.Select(m => m.Name);
        Assert.Equal(["forbidden_tools", "event_sequence", "side_effect_safety"], failed);
        Assert.False(BraneRenEpisodeReplayer.Replay(episode).IsValid);
    }

    [Fact]
    public void Trace_filter_parses_conjunctions_and_matches_records()
    {
        var filter = BraneRenEpisodeTraceFilter.Parse("tool_name = \"read\" && sequence>=2 && error~TIME");
        Assert.Equal(BraneRenEpisodeTraceFilter.Parse("tool_name=read&&sequence>=2&&error~TIME").Fingerprint, filter.Fingerprint);
        BraneRenEpisodeTraceRecord Record(long seq, string error) =>
            new() { Sequence = seq, Event = new() { ToolName = "read", ErrorMessage = error } };
        Assert.True(filter.Matches(Record(2, "timeout")));
        Assert.False(filter.Matches(Record(1, "timeout")));
        Assert.False(filter.Matches(Record(3, "denied")));
        Assert.True(BraneRenEpisodeTraceFilter.Parse(" ").Matches(Record(1, "")));

        foreach (var bad in new[] { "a=1 || b=2", "secret=1", "sequence=abc", "tool_name>2", "sequence~1", "tool_name=''" })
            Assert.Throws<BraneRenTraceFilterParseException>(() => BraneRenEpisodeTraceFilter.Parse(bad));
    }

    [Fact]
    public void Leader_leases_fence_new_holders_and_reject_live_competitors()
    {
        var store = new InMemoryBraneRenDistributedLeaseStore();
        var a = new DistributedBraneRenTraceLeaderLease(store, "trace", "a", TimeSpan.FromMinutes(1));
        var b = new DistributedBraneRenTraceLeaderLease(store, "trace:", "b", TimeSpan.FromMinutes(1));
        var first = a.AcquireOrRenew();
        Assert.Equal(first.FencingToken, a.AcquireOrRenew().FencingToken);
        Assert.Equal("a", Assert.Throws<BraneRenTraceLeaderLeaseConflictException>(() => b.AcquireOrRenew()).Current.OwnerId);
        b.Release();
        a.Release();
        Assert.True(b.AcquireOrRenew().FencingToken > first.FencingToken);
        Assert.Equal(["acquired", "renewed", "rejected", "released", "acquired"], b.ReadAudit().Select(x => x.EventType));

        var dir = Directory.CreateTempSubdirectory().FullName;
        var fileA = new FileBraneRenTraceLeaderLease(dir, "a", TimeSpan.FromMinutes(1));
        fileA.AcquireOrRenew();
        Assert.Throws<BraneRenTraceLeaderLeaseConflictException>(() => new FileBraneRenTraceLeaderLease(dir, "b", TimeSpan.FromMinutes(1)).AcquireOrRenew());
        fileA.Release();
        Assert.Equal("b", new FileBraneRenTraceLeaderLease(dir, "b", TimeSpan.FromMinutes(1)).AcquireOrRenew().OwnerId);

        var team = new TeamCollaborationService(new InMemoryBraneRenDistributedLeaseStore());
        var lease = team.AcquireLease("w", "t", "a.cs", "alice", TimeSpan.FromMinutes(1)).Lease!;
        Assert.False(team.AcquireLease("w", "t", "a.cs", "bob", TimeSpan.FromMinutes(1)).Granted);
        Assert.True(team.ReleaseLease("t", "w", "a.cs", "alice", lease.LeaseId));
    }
}
