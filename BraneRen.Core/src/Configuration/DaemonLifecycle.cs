namespace BraneRen.Core.Configuration;

/// <summary>
/// The startup lifecycle of the BraneRen trust boundary.
/// A standalone boundary is intentionally independent of the IPC daemon service.
/// </summary>
public enum DaemonLifecycle { Managed, Standalone, OnDemand }
