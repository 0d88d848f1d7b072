/*
 * Guards an AgentRunState behind a lock and moves its phase only along a fixed table of phase and
 * action pairs. Each accepted transition sets the new phase, increments AuthorityEpoch, records
 * the reason and refreshes the timestamp, so holders of an older epoch can tell the run has moved
 * on. TryTransition reports an illegal move with false, while Transition throws and returns a copy
 * of the new state. The state is cloned on the way in and out, so callers never hold the internal
 * object.
 */
namespace BraneRen.Core.Agent;

public sealed class AgentRunStateMachine
{
    private readonly object _gate = new();
    private AgentRunState _state;

    public AgentRunStateMachine(AgentRunState? initial = null)
    {
        // Cloning keeps later changes to the caller's object from reaching the machine's state.
        _state = (initial ?? new AgentRunState()).Clone();
    }

    public AgentRunState State
    {
        get
        {
            // Each read returns a new clone, so changing the result does not affect the machine.
            lock (_gate) return _state.Clone();
        }
    }

    public bool TryTransition(AgentRunAction action, string? reason = null)
    {
        lock (_gate)
        {
            // A rejected action changes nothing, not even the epoch or timestamp.
            if (!TryGetNextPhase(_state.Phase, action, out var next))
                return false;
            _state.Phase = next;
            _state.AuthorityEpoch++;
            _state.LastTransitionReason = reason;
            _state.UpdatedAt = DateTimeOffset.UtcNow;
            return true;
        }
    }

    public AgentRunState Transition(AgentRunAction action, string? reason = null)
    {
        lock (_gate)
        {
            if (!TryGetNextPhase(_state.Phase, action, out var next))
                throw new InvalidOperationException($"Illegal agent run transition: {_state.Phase} + {action}");
            _state.Phase = next;
            _state.AuthorityEpoch++;
            _state.LastTransitionReason = reason;
            _state.UpdatedAt = DateTimeOffset.UtcNow;
            return _state.Clone();
        }
    }

    /// <summary>
    /// When an action's guard does not hold, the switch falls to default and the move is rejected;
    /// next is preset to current so the out value is defined then. Example: Approve from Planning
    /// returns false, while Approve from AwaitingApproval yields Executing.
    /// </summary>
    private static bool TryGetNextPhase(AgentRunPhase current, AgentRunAction action,
        out AgentRunPhase next)
    {
        next = current;
        switch (action)
        {
            case AgentRunAction.EnterPlanning when current == AgentRunPhase.Inactive:
                next = AgentRunPhase.Planning;
                return true;
            case AgentRunAction.SubmitPlan when current == AgentRunPhase.Planning:
                next = AgentRunPhase.AwaitingApproval;
                return true;
            case AgentRunAction.Approve when current == AgentRunPhase.AwaitingApproval:
                next = AgentRunPhase.Executing;
                return true;
            case AgentRunAction.RevisePlan when current == AgentRunPhase.AwaitingApproval:
                next = AgentRunPhase.Planning;
                return true;
            case AgentRunAction.StartExecution
                when current is AgentRunPhase.Planning or AgentRunPhase.Revising:
                next = AgentRunPhase.Executing;
                return true;
            case AgentRunAction.BeginRevision when current == AgentRunPhase.Executing:
                next = AgentRunPhase.Revising;
                return true;
            case AgentRunAction.CommitRevision when current == AgentRunPhase.Revising:
                next = AgentRunPhase.Executing;
                return true;
            case AgentRunAction.Complete when current == AgentRunPhase.Executing:
                next = AgentRunPhase.Completed;
                return true;
            // Allowed from Blocked and Failed as well, so blocking again still counts as a
            // transition and bumps the epoch.
            case AgentRunAction.Block
                when current is not AgentRunPhase.Completed and not AgentRunPhase.Cancelled:
                next = AgentRunPhase.Blocked;
                return true;
            // Allowed from Cancelled, Failed and Blocked too; only Completed refuses it.
            case AgentRunAction.Cancel when current != AgentRunPhase.Completed:
                next = AgentRunPhase.Cancelled;
                return true;
            // A host run: a sent message starts execution, and once the tool policy is granted the
            // run awaits permission per tool call until it finishes or fails.
            case AgentRunAction.Send when current == AgentRunPhase.Inactive:
                next = AgentRunPhase.Executing;
                return true;
            case AgentRunAction.PermissionGranted when current == AgentRunPhase.Executing:
                next = AgentRunPhase.AwaitingPermission;
                return true;
            case AgentRunAction.Finish
                when current is AgentRunPhase.Executing or AgentRunPhase.AwaitingPermission:
                next = AgentRunPhase.Completed;
                return true;
            // Fail is rejected once the run is Completed, Cancelled or already Failed.
            case AgentRunAction.Fail
                when current is not AgentRunPhase.Completed and not AgentRunPhase.Cancelled and not AgentRunPhase.Failed:
                next = AgentRunPhase.Failed;
                return true;
            // Returns any other phase, terminal ones included, to Inactive, from which
            // EnterPlanning or Send can start a new run.
            case AgentRunAction.Exit when current != AgentRunPhase.Inactive:
                next = AgentRunPhase.Inactive;
                return true;
            default:
                return false;
        }
    }
}
