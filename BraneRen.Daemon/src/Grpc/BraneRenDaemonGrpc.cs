#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace BraneRen.Daemon.Grpc {
  /// <summary>
  /// BraneRen 本地 daemon v1 契约。
  /// 业务系统与 agent 通过独立进程交互；daemon 持有执行环境、沙箱与审计。
  /// </summary>
  public static partial class BraneRenDaemon
  {
    /// <summary>
    /// The GeneratedCode attribute names the grpc_csharp_plugin tool and leaves the version null,
    /// so tools that read the attribute see only the generator's name. BindService accepts a null
    /// serviceImpl. In that case every AddMethod call still runs, but with a null handler, so a
    /// binder can gather all of the method descriptors without any implementation behind them. With
    /// a non-null serviceImpl, every descriptor is paired with the matching method on that one
    /// instance, and all of these calls share that instance's state.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static void BindService(grpc::ServiceBinderBase serviceBinder, BraneRenDaemonBase serviceImpl)
    {
      // Each line checks serviceImpl for null before it builds a delegate. This matters because
      // converting a method group on a null instance into a delegate throws a
      // NullReferenceException, so the check is what lets descriptor-only binding work.
      // GetRemoteConnectionStatus takes google.protobuf.Empty, which means a client sends no
      // fields at all. Its reply type, RemoteConnectionResponse, is also the reply type of
      // SetRemoteConnection and DecideRemoteDevice.
      serviceBinder.AddMethod(__Method_GetRemoteConnectionStatus, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::BraneRen.Daemon.Grpc.RemoteConnectionResponse>(serviceImpl.GetRemoteConnectionStatus));
      // SetRemoteConnection takes RemoteConnectionSettings and returns the same
      // RemoteConnectionResponse as the status query. A client can therefore read the connection
      // state from the reply to a change without making a second call. Any field added to
      // RemoteConnectionResponse appears in the replies of all three remote-connection methods.
      serviceBinder.AddMethod(__Method_SetRemoteConnection, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.RemoteConnectionSettings, global::BraneRen.Daemon.Grpc.RemoteConnectionResponse>(serviceImpl.SetRemoteConnection));
      // DecideRemoteDevice sends one RemoteDeviceDecision as a single unary call. Its result uses
      // the same RemoteConnectionResponse shape as the two calls above it, so code that parses one
      // of these replies can parse all three.
      serviceBinder.AddMethod(__Method_DecideRemoteDevice, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.RemoteDeviceDecision, global::BraneRen.Daemon.Grpc.RemoteConnectionResponse>(serviceImpl.DecideRemoteDevice));
      // GetSessionInfoRequest is the request type of three calls: GetLanPhoneSession,
      // WatchLanPhoneSession and GetSessionInfo. Any change to that message changes the input of
      // all three. GetLanPhoneSession replies once with a LanPhoneSession snapshot.
      serviceBinder.AddMethod(__Method_GetLanPhoneSession, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetSessionInfoRequest, global::BraneRen.Daemon.Grpc.LanPhoneSession>(serviceImpl.GetLanPhoneSession));
      // WatchLanPhoneSession is server streaming. The handler receives the request, a response
      // stream writer and the call context, and it may write any number of LanPhoneSession
      // messages. The call ends when the handler's Task completes. Each streamed item has the same
      // type as the unary snapshot from GetLanPhoneSession, so a client can handle both with the
      // same code.
      serviceBinder.AddMethod(__Method_WatchLanPhoneSession, serviceImpl == null ? null : new grpc::ServerStreamingServerMethod<global::BraneRen.Daemon.Grpc.GetSessionInfoRequest, global::BraneRen.Daemon.Grpc.LanPhoneSession>(serviceImpl.WatchLanPhoneSession));
      // RunLanPhoneMessage is also server streaming: a single LanPhoneSendRequest produces a
      // series of LanPhoneTurn messages, each written to the response stream. The client reads
      // them until the handler's Task finishes, at which point the stream closes.
      serviceBinder.AddMethod(__Method_RunLanPhoneMessage, serviceImpl == null ? null : new grpc::ServerStreamingServerMethod<global::BraneRen.Daemon.Grpc.LanPhoneSendRequest, global::BraneRen.Daemon.Grpc.LanPhoneTurn>(serviceImpl.RunLanPhoneMessage));
      // Attach is the only duplex registration here. The handler gets a reader for a stream of
      // ClientMessage and a writer for a stream of ServerEvent. Both directions stay open
      // together, and neither side has to wait for the other before sending. The call lasts until
      // the handler's Task completes.
      serviceBinder.AddMethod(__Method_Attach, serviceImpl == null ? null : new grpc::DuplexStreamingServerMethod<global::BraneRen.Daemon.Grpc.ClientMessage, global::BraneRen.Daemon.Grpc.ServerEvent>(serviceImpl.Attach));
      // SendMessage is unary: one SendMessageRequest in and one SendMessageResponse out, with no
      // stream kept open, unlike the Attach call registered just before it.
      serviceBinder.AddMethod(__Method_SendMessage, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.SendMessageRequest, global::BraneRen.Daemon.Grpc.SendMessageResponse>(serviceImpl.SendMessage));
      // CreateSession, ListSessions and GetSessionInfo each have their own response type. The
      // fields of each reply can therefore change without affecting the others, even though
      // GetSessionInfo shares its request type with the LAN phone calls.
      serviceBinder.AddMethod(__Method_CreateSession, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.CreateSessionRequest, global::BraneRen.Daemon.Grpc.CreateSessionResponse>(serviceImpl.CreateSession));
      serviceBinder.AddMethod(__Method_ListSessions, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListSessionsRequest, global::BraneRen.Daemon.Grpc.ListSessionsResponse>(serviceImpl.ListSessions));
      serviceBinder.AddMethod(__Method_GetSessionInfo, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetSessionInfoRequest, global::BraneRen.Daemon.Grpc.GetSessionInfoResponse>(serviceImpl.GetSessionInfo));
      // GetSessionInteractionState and GetSessionEpisode are plain unary lookups. Each one has a
      // dedicated request/response pair, so neither is tied to the GetSessionInfoRequest shape.
      serviceBinder.AddMethod(__Method_GetSessionInteractionState, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetSessionInteractionStateRequest, global::BraneRen.Daemon.Grpc.GetSessionInteractionStateResponse>(serviceImpl.GetSessionInteractionState));
      serviceBinder.AddMethod(__Method_GetSessionEpisode, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetSessionEpisodeRequest, global::BraneRen.Daemon.Grpc.GetSessionEpisodeResponse>(serviceImpl.GetSessionEpisode));
      // Five trace queries in a row (session, correlation, episode, run and trace id) each take
      // their own request type but all return TraceQueryResponse. A reader of trace results can
      // therefore handle any of the five the same way, and a field added to that response shows up
      // in all five.
      serviceBinder.AddMethod(__Method_QuerySessionTrace, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.QuerySessionTraceRequest, global::BraneRen.Daemon.Grpc.TraceQueryResponse>(serviceImpl.QuerySessionTrace));
      serviceBinder.AddMethod(__Method_QueryCorrelationTrace, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.QueryCorrelationTraceRequest, global::BraneRen.Daemon.Grpc.TraceQueryResponse>(serviceImpl.QueryCorrelationTrace));
      serviceBinder.AddMethod(__Method_QueryEpisodeTrace, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.QueryEpisodeTraceRequest, global::BraneRen.Daemon.Grpc.TraceQueryResponse>(serviceImpl.QueryEpisodeTrace));
      serviceBinder.AddMethod(__Method_QueryRunTrace, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.QueryRunTraceRequest, global::BraneRen.Daemon.Grpc.TraceQueryResponse>(serviceImpl.QueryRunTrace));
      serviceBinder.AddMethod(__Method_QueryTraceId, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.QueryTraceIdRequest, global::BraneRen.Daemon.Grpc.TraceQueryResponse>(serviceImpl.QueryTraceId));
      // QueryTraceDiagnostics breaks from the trace queries above: both its request and its reply
      // are TraceDiagnostics types, so its result is not a TraceQueryResponse.
      serviceBinder.AddMethod(__Method_QueryTraceDiagnostics, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.TraceDiagnosticsRequest, global::BraneRen.Daemon.Grpc.TraceDiagnosticsResponse>(serviceImpl.QueryTraceDiagnostics));
      // GetSessionMessages and StreamSessionMessages take the same GetSessionMessagesRequest. The
      // unary call returns everything in one GetSessionMessagesResponse. The streaming call writes
      // a series of SessionMessageChunk messages, so a client receives them piece by piece instead
      // of in one reply.
      serviceBinder.AddMethod(__Method_GetSessionMessages, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetSessionMessagesRequest, global::BraneRen.Daemon.Grpc.GetSessionMessagesResponse>(serviceImpl.GetSessionMessages));
      // Since the request type is shared, any filter or paging field added to
      // GetSessionMessagesRequest applies to both the single-reply and the chunked form.
      serviceBinder.AddMethod(__Method_StreamSessionMessages, serviceImpl == null ? null : new grpc::ServerStreamingServerMethod<global::BraneRen.Daemon.Grpc.GetSessionMessagesRequest, global::BraneRen.Daemon.Grpc.SessionMessageChunk>(serviceImpl.StreamSessionMessages));
      // RenameSession, DeleteSession and ClearMessages are unary calls, and each has its own
      // request and response pair.
      serviceBinder.AddMethod(__Method_RenameSession, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.RenameSessionRequest, global::BraneRen.Daemon.Grpc.RenameSessionResponse>(serviceImpl.RenameSession));
      serviceBinder.AddMethod(__Method_DeleteSession, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.DeleteSessionRequest, global::BraneRen.Daemon.Grpc.DeleteSessionResponse>(serviceImpl.DeleteSession));
      serviceBinder.AddMethod(__Method_ClearMessages, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ClearMessagesRequest, global::BraneRen.Daemon.Grpc.ClearMessagesResponse>(serviceImpl.ClearMessages));
      // RewindSession returns ConversationMutationResponse. That type is separate from the
      // WorkspaceRewindResponse used by the three workspace rewind calls that follow.
      serviceBinder.AddMethod(__Method_RewindSession, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.RewindSessionRequest, global::BraneRen.Daemon.Grpc.ConversationMutationResponse>(serviceImpl.RewindSession));
      // PrepareWorkspaceRewind, CommitWorkspaceRewind and UndoWorkspaceRewind all return
      // WorkspaceRewindResponse. Only Prepare has a request type of its own.
      serviceBinder.AddMethod(__Method_PrepareWorkspaceRewind, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.PrepareWorkspaceRewindRequest, global::BraneRen.Daemon.Grpc.WorkspaceRewindResponse>(serviceImpl.PrepareWorkspaceRewind));
      // CommitWorkspaceRewind and UndoWorkspaceRewind both take WorkspaceRewindOperationRequest,
      // so changing that message changes the input of both calls.
      serviceBinder.AddMethod(__Method_CommitWorkspaceRewind, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.WorkspaceRewindOperationRequest, global::BraneRen.Daemon.Grpc.WorkspaceRewindResponse>(serviceImpl.CommitWorkspaceRewind));
      serviceBinder.AddMethod(__Method_UndoWorkspaceRewind, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.WorkspaceRewindOperationRequest, global::BraneRen.Daemon.Grpc.WorkspaceRewindResponse>(serviceImpl.UndoWorkspaceRewind));
      // ListSessionProcesses has its own request type. The two calls below it, StopSessionProcess
      // and ReadSessionProcessOutput, share SessionProcessRequest but return different responses.
      serviceBinder.AddMethod(__Method_ListSessionProcesses, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListSessionProcessesRequest, global::BraneRen.Daemon.Grpc.ListSessionProcessesResponse>(serviceImpl.ListSessionProcesses));
      serviceBinder.AddMethod(__Method_StopSessionProcess, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.SessionProcessRequest, global::BraneRen.Daemon.Grpc.StopSessionProcessResponse>(serviceImpl.StopSessionProcess));
      // ReadSessionProcessOutput returns ReadSessionProcessOutputResponse from a single unary
      // call, so each read comes back in one reply instead of as a stream.
      serviceBinder.AddMethod(__Method_ReadSessionProcessOutput, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.SessionProcessRequest, global::BraneRen.Daemon.Grpc.ReadSessionProcessOutputResponse>(serviceImpl.ReadSessionProcessOutput));
      // ForkSession and SaveAgentActions are unary calls with dedicated request and response
      // types.
      serviceBinder.AddMethod(__Method_ForkSession, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ForkSessionRequest, global::BraneRen.Daemon.Grpc.ForkSessionResponse>(serviceImpl.ForkSession));
      serviceBinder.AddMethod(__Method_SaveAgentActions, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.SaveAgentActionsRequest, global::BraneRen.Daemon.Grpc.SaveAgentActionsResponse>(serviceImpl.SaveAgentActions));
      // GetDaemonStatus replies with a DaemonStatus message. Shutdown pairs ShutdownRequest with
      // ShutdownResponse.
      serviceBinder.AddMethod(__Method_GetDaemonStatus, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetDaemonStatusRequest, global::BraneRen.Daemon.Grpc.DaemonStatus>(serviceImpl.GetDaemonStatus));
      serviceBinder.AddMethod(__Method_Shutdown, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ShutdownRequest, global::BraneRen.Daemon.Grpc.ShutdownResponse>(serviceImpl.Shutdown));
      // ListModules and GetModuleInfo are read calls. StartModule and StopModule take different
      // requests but share ModuleActionResponse, so the result of either action arrives in the
      // same shape.
      serviceBinder.AddMethod(__Method_ListModules, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListModulesRequest, global::BraneRen.Daemon.Grpc.ListModulesResponse>(serviceImpl.ListModules));
      serviceBinder.AddMethod(__Method_GetModuleInfo, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetModuleInfoRequest, global::BraneRen.Daemon.Grpc.ModuleInfoResponse>(serviceImpl.GetModuleInfo));
      serviceBinder.AddMethod(__Method_StartModule, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.StartModuleRequest, global::BraneRen.Daemon.Grpc.ModuleActionResponse>(serviceImpl.StartModule));
      serviceBinder.AddMethod(__Method_StopModule, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.StopModuleRequest, global::BraneRen.Daemon.Grpc.ModuleActionResponse>(serviceImpl.StopModule));
      // Active config and daemon config are separate pairs of get and update calls. Each of the
      // four has its own request and response types, so the two configs never share a message.
      serviceBinder.AddMethod(__Method_GetActiveConfig, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetActiveConfigRequest, global::BraneRen.Daemon.Grpc.GetActiveConfigResponse>(serviceImpl.GetActiveConfig));
      serviceBinder.AddMethod(__Method_UpdateActiveConfig, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.UpdateActiveConfigRequest, global::BraneRen.Daemon.Grpc.UpdateActiveConfigResponse>(serviceImpl.UpdateActiveConfig));
      serviceBinder.AddMethod(__Method_GetDaemonConfig, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetDaemonConfigRequest, global::BraneRen.Daemon.Grpc.GetDaemonConfigResponse>(serviceImpl.GetDaemonConfig));
      serviceBinder.AddMethod(__Method_UpdateDaemonConfig, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.UpdateDaemonConfigRequest, global::BraneRen.Daemon.Grpc.UpdateDaemonConfigResponse>(serviceImpl.UpdateDaemonConfig));
      // The five MCP calls (list, add, remove, settings and tools) are unary, and each has
      // dedicated request and response messages.
      serviceBinder.AddMethod(__Method_ListMcpServers, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListMcpServersRequest, global::BraneRen.Daemon.Grpc.ListMcpServersResponse>(serviceImpl.ListMcpServers));
      serviceBinder.AddMethod(__Method_AddMcpServer, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.AddMcpServerRequest, global::BraneRen.Daemon.Grpc.AddMcpServerResponse>(serviceImpl.AddMcpServer));
      serviceBinder.AddMethod(__Method_RemoveMcpServer, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.RemoveMcpServerRequest, global::BraneRen.Daemon.Grpc.RemoveMcpServerResponse>(serviceImpl.RemoveMcpServer));
      serviceBinder.AddMethod(__Method_GetMcpSettings, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetMcpSettingsRequest, global::BraneRen.Daemon.Grpc.GetMcpSettingsResponse>(serviceImpl.GetMcpSettings));
      serviceBinder.AddMethod(__Method_ListMcpTools, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListMcpToolsRequest, global::BraneRen.Daemon.Grpc.ListMcpToolsResponse>(serviceImpl.ListMcpTools));
      // ListSkills and ListVikingSkillReviews both return ListSkillsResponse from different
      // request types. A field added to that response therefore appears in both lists.
      serviceBinder.AddMethod(__Method_ListSkills, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListSkillsRequest, global::BraneRen.Daemon.Grpc.ListSkillsResponse>(serviceImpl.ListSkills));
      serviceBinder.AddMethod(__Method_GetVikingMemoryStatus, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetVikingMemoryStatusRequest, global::BraneRen.Daemon.Grpc.VikingMemoryStatus>(serviceImpl.GetVikingMemoryStatus));
      serviceBinder.AddMethod(__Method_ListVikingSkillReviews, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListVikingSkillReviewsRequest, global::BraneRen.Daemon.Grpc.ListSkillsResponse>(serviceImpl.ListVikingSkillReviews));
      // ReviewVikingSkill uses its own response type. ImportVikingResource returns a
      // VikingContextInfo directly, with no wrapping response message.
      serviceBinder.AddMethod(__Method_ReviewVikingSkill, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ReviewVikingSkillRequest, global::BraneRen.Daemon.Grpc.ReviewVikingSkillResponse>(serviceImpl.ReviewVikingSkill));
      serviceBinder.AddMethod(__Method_ImportVikingResource, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ImportVikingResourceRequest, global::BraneRen.Daemon.Grpc.VikingContextInfo>(serviceImpl.ImportVikingResource));
      // SearchVikingContext, ListVikingWorkspaceMemories and MutateVikingWorkspaceMemory each
      // register a dedicated request and response pair.
      serviceBinder.AddMethod(__Method_SearchVikingContext, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.SearchVikingContextRequest, global::BraneRen.Daemon.Grpc.SearchVikingContextResponse>(serviceImpl.SearchVikingContext));
      serviceBinder.AddMethod(__Method_ListVikingWorkspaceMemories, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListVikingWorkspaceMemoriesRequest, global::BraneRen.Daemon.Grpc.ListVikingWorkspaceMemoriesResponse>(serviceImpl.ListVikingWorkspaceMemories));
      serviceBinder.AddMethod(__Method_MutateVikingWorkspaceMemory, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.MutateVikingWorkspaceMemoryRequest, global::BraneRen.Daemon.Grpc.MutateVikingWorkspaceMemoryResponse>(serviceImpl.MutateVikingWorkspaceMemory));
      // ListPlugins, GetPlugin and GetPluginDiagnostics are reads with their own reply types. The
      // three plugin-changing calls below share one reply type.
      serviceBinder.AddMethod(__Method_ListPlugins, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListPluginsRequest, global::BraneRen.Daemon.Grpc.ListPluginsResponse>(serviceImpl.ListPlugins));
      serviceBinder.AddMethod(__Method_GetPlugin, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetPluginRequest, global::BraneRen.Daemon.Grpc.GetPluginResponse>(serviceImpl.GetPlugin));
      serviceBinder.AddMethod(__Method_GetPluginDiagnostics, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetPluginDiagnosticsRequest, global::BraneRen.Daemon.Grpc.PluginDiagnosticsResponse>(serviceImpl.GetPluginDiagnostics));
      // InstallPlugin, UninstallPlugin and RollbackPlugin all return PluginMutationResponse, so a
      // client handles the outcome of each of the three the same way.
      serviceBinder.AddMethod(__Method_InstallPlugin, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.InstallPluginRequest, global::BraneRen.Daemon.Grpc.PluginMutationResponse>(serviceImpl.InstallPlugin));
      serviceBinder.AddMethod(__Method_UninstallPlugin, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.UninstallPluginRequest, global::BraneRen.Daemon.Grpc.PluginMutationResponse>(serviceImpl.UninstallPlugin));
      serviceBinder.AddMethod(__Method_RollbackPlugin, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.RollbackPluginRequest, global::BraneRen.Daemon.Grpc.PluginMutationResponse>(serviceImpl.RollbackPlugin));
      // GetCompatibility and GetTenantGovernance are unary reads with dedicated request types.
      serviceBinder.AddMethod(__Method_GetCompatibility, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetCompatibilityRequest, global::BraneRen.Daemon.Grpc.CompatibilityResponse>(serviceImpl.GetCompatibility));
      serviceBinder.AddMethod(__Method_GetTenantGovernance, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetTenantGovernanceRequest, global::BraneRen.Daemon.Grpc.TenantGovernanceResponse>(serviceImpl.GetTenantGovernance));
      // AcquireWorkspaceLease and ReleaseWorkspaceLease both return WorkspaceLeaseResponse, so the
      // acquire reply and the release reply have the same shape.
      serviceBinder.AddMethod(__Method_AcquireWorkspaceLease, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.AcquireWorkspaceLeaseRequest, global::BraneRen.Daemon.Grpc.WorkspaceLeaseResponse>(serviceImpl.AcquireWorkspaceLease));
      serviceBinder.AddMethod(__Method_ReleaseWorkspaceLease, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ReleaseWorkspaceLeaseRequest, global::BraneRen.Daemon.Grpc.WorkspaceLeaseResponse>(serviceImpl.ReleaseWorkspaceLease));
      // AddWorkspaceComment returns a single WorkspaceCommentResponse. ListWorkspaceComments
      // returns the plural WorkspaceCommentsResponse.
      serviceBinder.AddMethod(__Method_AddWorkspaceComment, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.AddWorkspaceCommentRequest, global::BraneRen.Daemon.Grpc.WorkspaceCommentResponse>(serviceImpl.AddWorkspaceComment));
      serviceBinder.AddMethod(__Method_ListWorkspaceComments, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListWorkspaceCommentsRequest, global::BraneRen.Daemon.Grpc.WorkspaceCommentsResponse>(serviceImpl.ListWorkspaceComments));
      // ListTools, RevokeDynamicTool and QueryDynamicToolAudit are unary calls. Revoking a tool
      // replies with DynamicToolAdminResponse.
      serviceBinder.AddMethod(__Method_ListTools, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListToolsRequest, global::BraneRen.Daemon.Grpc.ListToolsResponse>(serviceImpl.ListTools));
      serviceBinder.AddMethod(__Method_RevokeDynamicTool, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.RevokeDynamicToolRequest, global::BraneRen.Daemon.Grpc.DynamicToolAdminResponse>(serviceImpl.RevokeDynamicTool));
      serviceBinder.AddMethod(__Method_QueryDynamicToolAudit, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.QueryDynamicToolAuditRequest, global::BraneRen.Daemon.Grpc.QueryDynamicToolAuditResponse>(serviceImpl.QueryDynamicToolAudit));
      // GetToolArtifact and ReadToolArtifactPage are two separate unary calls, each with its own
      // request and response pair.
      serviceBinder.AddMethod(__Method_GetToolArtifact, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetToolArtifactRequest, global::BraneRen.Daemon.Grpc.GetToolArtifactResponse>(serviceImpl.GetToolArtifact));
      serviceBinder.AddMethod(__Method_ReadToolArtifactPage, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ReadToolArtifactPageRequest, global::BraneRen.Daemon.Grpc.ReadToolArtifactPageResponse>(serviceImpl.ReadToolArtifactPage));
      // GetAccountProfile takes Empty, so the request carries no fields. It shares
      // AccountProfileResponse with UpdateAccountProfile, which means an update replies with the
      // same shape as a read.
      serviceBinder.AddMethod(__Method_Login, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.LoginRequest, global::BraneRen.Daemon.Grpc.LoginResponse>(serviceImpl.Login));
      serviceBinder.AddMethod(__Method_GetAccountProfile, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::BraneRen.Daemon.Grpc.AccountProfileResponse>(serviceImpl.GetAccountProfile));
      serviceBinder.AddMethod(__Method_UpdateAccountProfile, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.AccountProfileUpdateRequest, global::BraneRen.Daemon.Grpc.AccountProfileResponse>(serviceImpl.UpdateAccountProfile));
      // ValidateLicense, GetDebugOverview and GetRemoteAgentConfig are unary calls with dedicated
      // request and response types.
      serviceBinder.AddMethod(__Method_ValidateLicense, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ValidateLicenseRequest, global::BraneRen.Daemon.Grpc.ValidateLicenseResponse>(serviceImpl.ValidateLicense));
      serviceBinder.AddMethod(__Method_GetDebugOverview, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetDebugOverviewRequest, global::BraneRen.Daemon.Grpc.GetDebugOverviewResponse>(serviceImpl.GetDebugOverview));
      serviceBinder.AddMethod(__Method_GetRemoteAgentConfig, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetRemoteAgentConfigRequest, global::BraneRen.Daemon.Grpc.GetRemoteAgentConfigResponse>(serviceImpl.GetRemoteAgentConfig));
      // The seven workspace calls (list, create, delete, set active, set directory, update and
      // list directories) are unary, and each has its own request and response pair.
      serviceBinder.AddMethod(__Method_ListWorkspaces, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListWorkspacesRequest, global::BraneRen.Daemon.Grpc.ListWorkspacesResponse>(serviceImpl.ListWorkspaces));
      serviceBinder.AddMethod(__Method_CreateWorkspace, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.CreateWorkspaceRequest, global::BraneRen.Daemon.Grpc.CreateWorkspaceResponse>(serviceImpl.CreateWorkspace));
      serviceBinder.AddMethod(__Method_DeleteWorkspace, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.DeleteWorkspaceRequest, global::BraneRen.Daemon.Grpc.DeleteWorkspaceResponse>(serviceImpl.DeleteWorkspace));
      serviceBinder.AddMethod(__Method_SetActiveWorkspace, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.SetActiveWorkspaceRequest, global::BraneRen.Daemon.Grpc.SetActiveWorkspaceResponse>(serviceImpl.SetActiveWorkspace));
      serviceBinder.AddMethod(__Method_SetWorkspaceDirectory, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.SetWorkspaceDirectoryRequest, global::BraneRen.Daemon.Grpc.SetWorkspaceDirectoryResponse>(serviceImpl.SetWorkspaceDirectory));
      serviceBinder.AddMethod(__Method_UpdateWorkspace, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.UpdateWorkspaceRequest, global::BraneRen.Daemon.Grpc.UpdateWorkspaceResponse>(serviceImpl.UpdateWorkspace));
      serviceBinder.AddMethod(__Method_ListWorkspaceDirectories, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListWorkspaceDirectoriesRequest, global::BraneRen.Daemon.Grpc.ListWorkspaceDirectoriesResponse>(serviceImpl.ListWorkspaceDirectories));
      // WatchSystemEvents takes Empty and writes a stream of SystemEvent messages. Because the
      // request has no fields, every subscriber sends the same request, and there is nothing in it
      // to filter events with.
      serviceBinder.AddMethod(__Method_WatchSystemEvents, serviceImpl == null ? null : new grpc::ServerStreamingServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::BraneRen.Daemon.Grpc.SystemEvent>(serviceImpl.WatchSystemEvents));
      // The four scheduled-task calls (list, upsert, delete and run now) are unary, each with
      // dedicated messages.
      serviceBinder.AddMethod(__Method_ListScheduledTasks, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListScheduledTasksRequest, global::BraneRen.Daemon.Grpc.ListScheduledTasksResponse>(serviceImpl.ListScheduledTasks));
      serviceBinder.AddMethod(__Method_UpsertScheduledTask, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.UpsertScheduledTaskRequest, global::BraneRen.Daemon.Grpc.UpsertScheduledTaskResponse>(serviceImpl.UpsertScheduledTask));
      serviceBinder.AddMethod(__Method_DeleteScheduledTask, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.DeleteScheduledTaskRequest, global::BraneRen.Daemon.Grpc.DeleteScheduledTaskResponse>(serviceImpl.DeleteScheduledTask));
      serviceBinder.AddMethod(__Method_RunScheduledTaskNow, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.RunScheduledTaskNowRequest, global::BraneRen.Daemon.Grpc.RunScheduledTaskNowResponse>(serviceImpl.RunScheduledTaskNow));
      // Bot connection management covers list, save, delete, an install start and poll pair,
      // diagnose, and test. Each of these registers a dedicated request and response type.
      serviceBinder.AddMethod(__Method_ListBotConnections, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ListBotConnectionsRequest, global::BraneRen.Daemon.Grpc.ListBotConnectionsResponse>(serviceImpl.ListBotConnections));
      serviceBinder.AddMethod(__Method_SaveBotConnection, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.SaveBotConnectionRequest, global::BraneRen.Daemon.Grpc.SaveBotConnectionResponse>(serviceImpl.SaveBotConnection));
      serviceBinder.AddMethod(__Method_DeleteBotConnection, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.DeleteBotConnectionRequest, global::BraneRen.Daemon.Grpc.DeleteBotConnectionResponse>(serviceImpl.DeleteBotConnection));
      serviceBinder.AddMethod(__Method_StartBotConnectionInstall, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.BotInstallStartRequest, global::BraneRen.Daemon.Grpc.BotInstallStartResponse>(serviceImpl.StartBotConnectionInstall));
      serviceBinder.AddMethod(__Method_PollBotConnectionInstall, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.BotInstallPollRequest, global::BraneRen.Daemon.Grpc.BotInstallPollResponse>(serviceImpl.PollBotConnectionInstall));
      serviceBinder.AddMethod(__Method_DiagnoseBotConnection, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.BotConnectionDiagnoseRequest, global::BraneRen.Daemon.Grpc.BotConnectionDiagnoseResponse>(serviceImpl.DiagnoseBotConnection));
      serviceBinder.AddMethod(__Method_TestBotConnection, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.BotConnectionTestRequest, global::BraneRen.Daemon.Grpc.BotConnectionTestResponse>(serviceImpl.TestBotConnection));
      // SetBotSecret and ClearBotSecret are separate unary calls with their own request and
      // response types.
      serviceBinder.AddMethod(__Method_SetBotSecret, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.SetBotSecretRequest, global::BraneRen.Daemon.Grpc.SetBotSecretResponse>(serviceImpl.SetBotSecret));
      serviceBinder.AddMethod(__Method_ClearBotSecret, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.ClearBotSecretRequest, global::BraneRen.Daemon.Grpc.ClearBotSecretResponse>(serviceImpl.ClearBotSecret));
      // GetBotRuntimeStatus is the last registration. Once it is added, BindService returns to its
      // caller.
      serviceBinder.AddMethod(__Method_GetBotRuntimeStatus, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::BraneRen.Daemon.Grpc.GetBotRuntimeStatusRequest, global::BraneRen.Daemon.Grpc.BotRuntimeStatusResponse>(serviceImpl.GetBotRuntimeStatus));
    }
  }
}
#endregion
