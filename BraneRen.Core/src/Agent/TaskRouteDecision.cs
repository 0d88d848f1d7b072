/*
 * Holds a chosen execution route, a numeric risk score and the reasons behind them, as an
 * immutable record with init-only properties.
 */
using BraneRen.Core.Agent;

namespace BraneRen.Core.Agent;

public sealed record TaskRouteDecision
{
    public TaskRouteDecision(TaskExecutionRoute Route, int RiskScore, IReadOnlyList<string> Reasons)
    {
        this.Route = Route;
        this.RiskScore = RiskScore;
        this.Reasons = Reasons;
    }

    public TaskExecutionRoute Route { get; init; }

    public int RiskScore { get; init; }

    public IReadOnlyList<string> Reasons { get; init; }

    /// <summary>
    /// Enables positional deconstruction such as var (route, score, reasons) = decision.
    /// </summary>
    public void Deconstruct(out TaskExecutionRoute Route, out int RiskScore, out IReadOnlyList<string> Reasons)
    {
        Route = this.Route;
        RiskScore = this.RiskScore;
        Reasons = this.Reasons;
    }
}
