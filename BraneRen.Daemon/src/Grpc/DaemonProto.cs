#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace BraneRen.Daemon.Grpc {

  #region Enums
  /// <summary>
  /// Cancel is the zero value, so a message whose action field is unset reads as Cancel. An
  /// explicit Cancel cannot be told apart from an absent value.
  /// </summary>
  public enum ControlAction {
    [pbr::OriginalName("CANCEL")] Cancel = 0,
    [pbr::OriginalName("PAUSE")] Pause = 1,
    [pbr::OriginalName("RESUME")] Resume = 2,
    [pbr::OriginalName("COMPACT")] Compact = 3,
    [pbr::OriginalName("SET_MODEL")] SetModel = 4,
    [pbr::OriginalName("SET_EFFORT")] SetEffort = 5,
    [pbr::OriginalName("SET_GOAL")] SetGoal = 6,
  }

  /// <summary>
  /// Continue is the zero value, so an unset decision reads as Continue rather than Discard.
  /// </summary>
  public enum InterruptedTurnDecisionAction {
    [pbr::OriginalName("CONTINUE")] Continue = 0,
    [pbr::OriginalName("DISCARD")] Discard = 1,
  }

  /// <summary>
  /// Start is the zero value and is also what a message reports when no decision was set.
  /// </summary>
  public enum PlanDecisionAction {
    [pbr::OriginalName("START")] Start = 0,
    [pbr::OriginalName("REVISE")] Revise = 1,
    [pbr::OriginalName("EXIT")] Exit = 2,
  }

  /// <summary>
  /// The Unspecified zero value marks an unset source, keeping the three real sources distinct from
  /// the default.
  /// </summary>
  public enum ScheduledExecutionSourceType {
    [pbr::OriginalName("SCHEDULED_SOURCE_UNSPECIFIED")] ScheduledSourceUnspecified = 0,
    [pbr::OriginalName("SCHEDULED_SOURCE_SCHEDULED")] ScheduledSourceScheduled = 1,
    [pbr::OriginalName("SCHEDULED_SOURCE_MANUAL")] ScheduledSourceManual = 2,
    [pbr::OriginalName("SCHEDULED_SOURCE_REMOTE")] ScheduledSourceRemote = 3,
  }

  /// <summary>
  /// The eight values span from Unspecified (0) to Interrupted (7). An unrecognised number arriving
  /// on the wire is still kept as that integer in this C# enum.
  /// </summary>
  public enum ScheduledRunStatusType {
    [pbr::OriginalName("SCHEDULED_RUN_UNSPECIFIED")] ScheduledRunUnspecified = 0,
    [pbr::OriginalName("SCHEDULED_RUN_PENDING")] ScheduledRunPending = 1,
    [pbr::OriginalName("SCHEDULED_RUN_QUEUED")] ScheduledRunQueued = 2,
    [pbr::OriginalName("SCHEDULED_RUN_RUNNING")] ScheduledRunRunning = 3,
    [pbr::OriginalName("SCHEDULED_RUN_SUCCEEDED")] ScheduledRunSucceeded = 4,
    [pbr::OriginalName("SCHEDULED_RUN_FAILED")] ScheduledRunFailed = 5,
    [pbr::OriginalName("SCHEDULED_RUN_SKIPPED")] ScheduledRunSkipped = 6,
    [pbr::OriginalName("SCHEDULED_RUN_INTERRUPTED")] ScheduledRunInterrupted = 7,
  }

  /// <summary>
  /// An unset repeat rule reads as Unspecified (0), not as Once.
  /// </summary>
  public enum ScheduledTaskRepeatType {
    [pbr::OriginalName("SCHEDULE_REPEAT_UNSPECIFIED")] ScheduleRepeatUnspecified = 0,
    [pbr::OriginalName("SCHEDULE_REPEAT_ONCE")] ScheduleRepeatOnce = 1,
    [pbr::OriginalName("SCHEDULE_REPEAT_DAILY")] ScheduleRepeatDaily = 2,
    [pbr::OriginalName("SCHEDULE_REPEAT_WEEKLY")] ScheduleRepeatWeekly = 3,
    [pbr::OriginalName("SCHEDULE_REPEAT_MONTHLY")] ScheduleRepeatMonthly = 4,
  }

  /// <summary>
  /// Values are grouped in blocks of ten, with 34 left unused. Only the number travels in the
  /// binary format, so renumbering a member breaks messages exchanged with peers built from the
  /// older numbering.
  /// </summary>
  public enum SystemEventType {
    [pbr::OriginalName("SYSTEM_EVENT_UNSPECIFIED")] SystemEventUnspecified = 0,
    [pbr::OriginalName("WORKSPACE_CREATED")] WorkspaceCreated = 20,
    [pbr::OriginalName("WORKSPACE_DELETED")] WorkspaceDeleted = 21,
    [pbr::OriginalName("WORKSPACE_CHANGED")] WorkspaceChanged = 22,
    [pbr::OriginalName("WORKSPACE_UPDATED")] WorkspaceUpdated = 23,
    [pbr::OriginalName("SESSION_CREATED")] SessionCreated = 30,
    [pbr::OriginalName("SESSION_DELETED")] SessionDeleted = 31,
    [pbr::OriginalName("SESSION_RENAMED")] SessionRenamed = 32,
    [pbr::OriginalName("SESSION_MESSAGES_CLEARED")] SessionMessagesCleared = 33,
    [pbr::OriginalName("SESSION_HISTORY_UPDATED")] SessionHistoryUpdated = 35,
    [pbr::OriginalName("MODULE_STARTED")] ModuleStarted = 40,
    [pbr::OriginalName("MODULE_STOPPED")] ModuleStopped = 41,
    [pbr::OriginalName("MODULE_SYNC_COMPLETED")] ModuleSyncCompleted = 42,
    [pbr::OriginalName("MODULE_SYNC_ERROR")] ModuleSyncError = 43,
    [pbr::OriginalName("CONFIG_UPDATED")] ConfigUpdated = 50,
    [pbr::OriginalName("MCP_SERVER_ADDED")] McpServerAdded = 51,
    [pbr::OriginalName("MCP_SERVER_REMOVED")] McpServerRemoved = 52,
    [pbr::OriginalName("STATUS_UPDATE")] StatusUpdate = 60,
    [pbr::OriginalName("CONNECTION_STATUS_CHANGED")] ConnectionStatusChanged = 61,
    [pbr::OriginalName("CHANNEL_CONNECTED")] ChannelConnected = 70,
    [pbr::OriginalName("CHANNEL_DISCONNECTED")] ChannelDisconnected = 71,
    [pbr::OriginalName("CHANNEL_MESSAGE_RECEIVED")] ChannelMessageReceived = 72,
    [pbr::OriginalName("REMOTE_GRANT_REQUESTED")] RemoteGrantRequested = 80,
  }

  /// <summary>
  /// The C# names drop the long prefix, but OriginalName keeps it. JSON output therefore writes,
  /// for example, VIKING_WORKSPACE_MEMORY_ACTION_FORGET for Forget.
  /// </summary>
  public enum VikingWorkspaceMemoryAction {
    [pbr::OriginalName("VIKING_WORKSPACE_MEMORY_ACTION_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("VIKING_WORKSPACE_MEMORY_ACTION_REMEMBER")] Remember = 1,
    [pbr::OriginalName("VIKING_WORKSPACE_MEMORY_ACTION_CORRECT")] Correct = 2,
    [pbr::OriginalName("VIKING_WORKSPACE_MEMORY_ACTION_FORGET")] Forget = 3,
  }

  #endregion Enums
}

#endregion Designer generated code
