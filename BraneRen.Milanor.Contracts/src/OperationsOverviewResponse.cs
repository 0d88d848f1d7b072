namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Aggregate snapshot consumed by the teaching operations console.
/// All counters are unauthenticated teaching estimates rooted at the confirmation-first flow; production governance
/// semantics (formal billing, dispute arbitration) are intentionally out of scope.
/// </summary>
/// <param name="TotalTasks">All tasks known to the teaching flow, regardless of status.</param>
/// <param name="AwaitingClaim">Tasks that are open for any supplier to claim.</param>
/// <param name="InProgress">Tasks claimed by a supplier and not yet submitted.</param>
/// <param name="AwaitingPrecheck">Submitted tasks waiting for the requester's precheck decision.</param>
/// <param name="AwaitingAcceptance">Prechecked tasks waiting for the final acceptance decision.</param>
/// <param name="AwaitingClose">Tasks whose lifecycle has reached the close gateway.</param>
/// <param name="Disputed">Tasks returned for rework during precheck or acceptance.</param>
/// <param name="Closed">Tasks whose lifecycle has reached the terminal close state.</param>
/// <param name="TotalActors">All known actors in the lifecycle store.</param>
/// <param name="OperationsActors">Actors currently flagged as operations or administration workers.</param>
/// <param name="InactiveActors">Actors that have been deactivated out of the live slice.</param>
/// <param name="PendingHumanActions">
/// Lifecycle tasks currently waiting on a human requester tick (precheck, acceptance, close, or dispute recovery).
/// </param>
/// <param name="RewardDeclared">Sum of teaching reward declarations across non-cancelled tasks.</param>
/// <param name="RewardSettled">
/// Sum of teaching reward declarations across settled closed tasks. Production billing remains out of scope.
/// </param>
/// <param name="AuditToday">Audit entries whose timestamp falls within today's UTC date.</param>
/// <param name="GeneratedAt">Server timestamp at which the snapshot was computed.</param>
/// <param name="Cancelled">Tasks that were cancelled by the requester before fulfillment.</param>
public sealed record OperationsOverviewResponse(
    int TotalTasks,
    int AwaitingClaim,
    int InProgress,
    int AwaitingPrecheck,
    int AwaitingAcceptance,
    int AwaitingClose,
    int Disputed,
    int Closed,
    int TotalActors,
    int OperationsActors,
    int InactiveActors,
    int PendingHumanActions,
    decimal RewardDeclared,
    decimal RewardSettled,
    int AuditToday,
    DateTimeOffset GeneratedAt,
    int Cancelled = 0);

/// <summary>
/// Compact task view used by the operations console's bottom task list.
/// </summary>
/// <param name="Id">Stable teaching task id.</param>
/// <param name="RequesterId">Requesting actor's id.</param>
/// <param name="Title">Visible task title.</param>
/// <param name="Status">Current lifecycle status.</param>
/// <param name="SupplierIds">Known supplier ids attached to the task.</param>
/// <param name="PublishedAt">Server-stamped publish timestamp.</param>
/// <param name="Version">Optimistic concurrency counter consumed by close workflows.</param>
/// <param name="RewardAmount">Teaching reward declaration amount, or <c>null</c> when no reward was declared.</param>
/// <param name="RewardCurrency">Teaching reward currency label (e.g. <c>CNY</c>), or <c>null</c> when no reward was declared.</param>
/// <param name="RewardStatus">Reward settlement label: <c>None</c>, <c>Declared</c>, <c>Settled</c>, or <c>Cancelled</c>.</param>
public sealed record OperationsTaskResponse(
    Guid Id,
    string RequesterId,
    string Title,
    string Status,
    IReadOnlyList<string> SupplierIds,
    DateTimeOffset PublishedAt,
    int Version,
    decimal? RewardAmount = null,
    string? RewardCurrency = null,
    string RewardStatus = "None");
