/*
 * Declares the daemon's gRPC contract in two halves. The first is an abstract server base whose
 * handlers reject every call as unimplemented until a subclass overrides them. The second is a
 * client whose methods reach the daemon through the CallInvoker inherited from ClientBase. On the
 * client, most calls come as an overload pair: a convenience form packs headers, deadline and
 * cancellation token into a CallOptions, then forwards to the form that hands the method
 * descriptor, a null host and the request to the invoker. The calls share no state beyond the
 * invoker and the channel behind it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;

namespace BraneRen.Daemon.Grpc;

public static partial class BraneRenDaemon
{
  public abstract partial class BraneRenDaemonBase
  {
    /// <summary>
    /// Server handler for login. The base version throws rather than returning a faulted task, so
    /// the exception leaves the call at once and the gRPC server reports status Unimplemented to
    /// the client. A subclass overrides only the handlers it serves; calling base from an override
    /// fails the call the same way.
    /// </summary>
    public virtual Task<LoginResponse> Login(LoginRequest request, ServerCallContext context)
    {
      // The status detail is an empty string, so the client receives only the code and no message
      // text to show or log.
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    /// <summary>
    /// The request is the well-known protobuf Empty message and carries no fields. Anything the
    /// handler needs, such as who is asking, must come from the ServerCallContext (for example its
    /// request headers) or from server state.
    /// </summary>
    public virtual Task<AccountProfileResponse> GetAccountProfile(Empty request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<AccountProfileResponse> UpdateAccountProfile(AccountProfileUpdateRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<ValidateLicenseResponse> ValidateLicense(ValidateLicenseRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<GetDebugOverviewResponse> GetDebugOverview(GetDebugOverviewRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<GetRemoteAgentConfigResponse> GetRemoteAgentConfig(GetRemoteAgentConfigRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<ListWorkspacesResponse> ListWorkspaces(ListWorkspacesRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<CreateWorkspaceResponse> CreateWorkspace(CreateWorkspaceRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<DeleteWorkspaceResponse> DeleteWorkspace(DeleteWorkspaceRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<SetActiveWorkspaceResponse> SetActiveWorkspace(SetActiveWorkspaceRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<SetWorkspaceDirectoryResponse> SetWorkspaceDirectory(SetWorkspaceDirectoryRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<UpdateWorkspaceResponse> UpdateWorkspace(UpdateWorkspaceRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<ListWorkspaceDirectoriesResponse> ListWorkspaceDirectories(ListWorkspaceDirectoriesRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    /// <summary>
    /// Server-streaming handler. The returned Task stands for the whole stream, which stays open
    /// until the Task completes. Each SystemEvent is sent by awaiting responseStream.WriteAsync,
    /// one write at a time. context.CancellationToken signals when the client has gone away or the
    /// deadline has passed.
    /// </summary>
    public virtual Task WatchSystemEvents(Empty request, IServerStreamWriter<SystemEvent> responseStream, ServerCallContext context)
    {
      // Throwing here ends the stream before any event is written, so the client sees
      // Unimplemented on its first read of the response stream.
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<ListScheduledTasksResponse> ListScheduledTasks(ListScheduledTasksRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<UpsertScheduledTaskResponse> UpsertScheduledTask(UpsertScheduledTaskRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<DeleteScheduledTaskResponse> DeleteScheduledTask(DeleteScheduledTaskRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<RunScheduledTaskNowResponse> RunScheduledTaskNow(RunScheduledTaskNowRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<ListBotConnectionsResponse> ListBotConnections(ListBotConnectionsRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<SaveBotConnectionResponse> SaveBotConnection(SaveBotConnectionRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<DeleteBotConnectionResponse> DeleteBotConnection(DeleteBotConnectionRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    /// <summary>
    /// Bot install is split into a start call and a poll call, each overridden on its own. A
    /// subclass that overrides only the start handler still leaves polling failing with
    /// Unimplemented.
    /// </summary>
    public virtual Task<BotInstallStartResponse> StartBotConnectionInstall(BotInstallStartRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<BotInstallPollResponse> PollBotConnectionInstall(BotInstallPollRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<BotConnectionDiagnoseResponse> DiagnoseBotConnection(BotConnectionDiagnoseRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<BotConnectionTestResponse> TestBotConnection(BotConnectionTestRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<SetBotSecretResponse> SetBotSecret(SetBotSecretRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<ClearBotSecretResponse> ClearBotSecret(ClearBotSecretRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    public virtual Task<BotRuntimeStatusResponse> GetBotRuntimeStatus(GetBotRuntimeStatusRequest request, ServerCallContext context)
    {
      throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }
  }

  public partial class BraneRenDaemonClient : ClientBase<BraneRenDaemonClient>
  {
    /// <summary>
    /// ClientBase wraps the channel in a call invoker, so every call below shares the channel's
    /// connection. The client has no dispose or shutdown of its own, so shutting the channel down
    /// stays with whoever created it.
    /// </summary>
    public BraneRenDaemonClient(ChannelBase channel) : base(channel)
    {
    }

    /// <summary>
    /// Taking an invoker directly lets a custom or intercepting invoker sit between these methods
    /// and the channel. Every call method below goes through CallInvoker.
    /// </summary>
    public BraneRenDaemonClient(CallInvoker callInvoker) : base(callInvoker)
    {
    }

    /// <summary>
    /// With no channel or invoker given, a subclass has to override any call it wants to make. A
    /// call left as is cannot reach a server.
    /// </summary>
    protected BraneRenDaemonClient() : base()
    {
    }

    /// <summary>
    /// The configuration carries the call invoker and host that ClientBase uses for every call made
    /// through this instance.
    /// </summary>
    protected BraneRenDaemonClient(ClientBase.ClientBaseConfiguration configuration) : base(configuration)
    {
    }

    /// <summary>
    /// Null headers adds no extra metadata, a null deadline sets no time limit, and the default
    /// token never cancels. All three are packed into one CallOptions so the real work stays in a
    /// single overload.
    /// </summary>
    public virtual RemoteConnectionResponse GetRemoteConnectionStatus(Empty request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return GetRemoteConnectionStatus(request, new CallOptions(headers, deadline, cancellationToken));
    }

    /// <summary>
    /// The calling thread waits for the full round trip. A non-OK status from the daemon surfaces
    /// as an RpcException instead of a response.
    /// </summary>
    public virtual RemoteConnectionResponse GetRemoteConnectionStatus(Empty request, CallOptions options)
    {
      // A null host leaves the target to the channel. The same null is passed by every call in
      // this client.
      return CallInvoker.BlockingUnaryCall(__Method_GetRemoteConnectionStatus, null, options, request);
    }

    /// <summary>
    /// Returns an AsyncUnaryCall immediately. Awaiting it yields the response or throws
    /// RpcException, and the same object also exposes response headers and trailers.
    /// </summary>
    public virtual AsyncUnaryCall<RemoteConnectionResponse> GetRemoteConnectionStatusAsync(Empty request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return GetRemoteConnectionStatusAsync(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual AsyncUnaryCall<RemoteConnectionResponse> GetRemoteConnectionStatusAsync(Empty request, CallOptions options)
    {
      // Disposing the returned call before it finishes cancels it on the client side.
      return CallInvoker.AsyncUnaryCall(__Method_GetRemoteConnectionStatus, null, options, request);
    }

    /// <summary>
    /// The settings call returns the same RemoteConnectionResponse shape as the status query, so a
    /// caller reads the resulting state the same way after either call.
    /// </summary>
    public virtual RemoteConnectionResponse SetRemoteConnection(RemoteConnectionSettings request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return SetRemoteConnection(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual RemoteConnectionResponse SetRemoteConnection(RemoteConnectionSettings request, CallOptions options)
    {
      return CallInvoker.BlockingUnaryCall(__Method_SetRemoteConnection, null, options, request);
    }

    public virtual AsyncUnaryCall<RemoteConnectionResponse> SetRemoteConnectionAsync(RemoteConnectionSettings request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return SetRemoteConnectionAsync(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual AsyncUnaryCall<RemoteConnectionResponse> SetRemoteConnectionAsync(RemoteConnectionSettings request, CallOptions options)
    {
      return CallInvoker.AsyncUnaryCall(__Method_SetRemoteConnection, null, options, request);
    }

    public virtual RemoteConnectionResponse DecideRemoteDevice(RemoteDeviceDecision request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return DecideRemoteDevice(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual RemoteConnectionResponse DecideRemoteDevice(RemoteDeviceDecision request, CallOptions options)
    {
      return CallInvoker.BlockingUnaryCall(__Method_DecideRemoteDevice, null, options, request);
    }

    public virtual AsyncUnaryCall<RemoteConnectionResponse> DecideRemoteDeviceAsync(RemoteDeviceDecision request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return DecideRemoteDeviceAsync(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual AsyncUnaryCall<RemoteConnectionResponse> DecideRemoteDeviceAsync(RemoteDeviceDecision request, CallOptions options)
    {
      return CallInvoker.AsyncUnaryCall(__Method_DecideRemoteDevice, null, options, request);
    }

    public virtual LanPhoneSession GetLanPhoneSession(GetSessionInfoRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return GetLanPhoneSession(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual LanPhoneSession GetLanPhoneSession(GetSessionInfoRequest request, CallOptions options)
    {
      return CallInvoker.BlockingUnaryCall(__Method_GetLanPhoneSession, null, options, request);
    }

    public virtual AsyncUnaryCall<LanPhoneSession> GetLanPhoneSessionAsync(GetSessionInfoRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return GetLanPhoneSessionAsync(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual AsyncUnaryCall<LanPhoneSession> GetLanPhoneSessionAsync(GetSessionInfoRequest request, CallOptions options)
    {
      return CallInvoker.AsyncUnaryCall(__Method_GetLanPhoneSession, null, options, request);
    }

    /// <summary>
    /// The request goes out once. LanPhoneSession messages are then read from ResponseStream with
    /// MoveNext until it returns false at the end of the stream. A deadline, if set, covers the
    /// whole stream rather than each message.
    /// </summary>
    public virtual AsyncServerStreamingCall<LanPhoneSession> WatchLanPhoneSession(GetSessionInfoRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return WatchLanPhoneSession(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual AsyncServerStreamingCall<LanPhoneSession> WatchLanPhoneSession(GetSessionInfoRequest request, CallOptions options)
    {
      // A caller that stops reading early should dispose the returned call; disposing cancels the
      // stream so the daemon stops sending.
      return CallInvoker.AsyncServerStreamingCall(__Method_WatchLanPhoneSession, null, options, request);
    }

    /// <summary>
    /// Same shape as the watch call, but the reply to one LanPhoneSendRequest arrives as a sequence
    /// of LanPhoneTurn items rather than a single response. The caller keeps reading until the
    /// stream ends.
    /// </summary>
    public virtual AsyncServerStreamingCall<LanPhoneTurn> RunLanPhoneMessage(LanPhoneSendRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return RunLanPhoneMessage(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual AsyncServerStreamingCall<LanPhoneTurn> RunLanPhoneMessage(LanPhoneSendRequest request, CallOptions options)
    {
      return CallInvoker.AsyncServerStreamingCall(__Method_RunLanPhoneMessage, null, options, request);
    }

    /// <summary>
    /// Duplex stream with no request argument. The caller writes ClientMessage items through
    /// RequestStream and reads ServerEvent items from ResponseStream, both on one call. Writes must
    /// not overlap, and calling CompleteAsync on RequestStream tells the daemon that no more
    /// messages follow.
    /// </summary>
    public virtual AsyncDuplexStreamingCall<ClientMessage, ServerEvent> Attach(Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return Attach(new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual AsyncDuplexStreamingCall<ClientMessage, ServerEvent> Attach(CallOptions options)
    {
      // No request is passed here, unlike the unary and server-streaming calls, because the caller
      // writes its first message only after the call has started.
      return CallInvoker.AsyncDuplexStreamingCall(__Method_Attach, null, options);
    }

    public virtual SendMessageResponse SendMessage(SendMessageRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return SendMessage(request, new CallOptions(headers, deadline, cancellationToken));
    }

    /// <summary>
    /// Blocking form like the other unary calls. A non-OK status is thrown as RpcException, so a
    /// caller that needs the outcome of a failed send must catch it rather than inspect the
    /// response.
    /// </summary>
    public virtual SendMessageResponse SendMessage(SendMessageRequest request, CallOptions options)
    {
      return CallInvoker.BlockingUnaryCall(__Method_SendMessage, null, options, request);
    }

    public virtual AsyncUnaryCall<SendMessageResponse> SendMessageAsync(SendMessageRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return SendMessageAsync(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual AsyncUnaryCall<SendMessageResponse> SendMessageAsync(SendMessageRequest request, CallOptions options)
    {
      return CallInvoker.AsyncUnaryCall(__Method_SendMessage, null, options, request);
    }

    public virtual CreateSessionResponse CreateSession(CreateSessionRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return CreateSession(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual CreateSessionResponse CreateSession(CreateSessionRequest request, CallOptions options)
    {
      return CallInvoker.BlockingUnaryCall(__Method_CreateSession, null, options, request);
    }

    public virtual AsyncUnaryCall<CreateSessionResponse> CreateSessionAsync(CreateSessionRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return CreateSessionAsync(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual AsyncUnaryCall<CreateSessionResponse> CreateSessionAsync(CreateSessionRequest request, CallOptions options)
    {
      return CallInvoker.AsyncUnaryCall(__Method_CreateSession, null, options, request);
    }

    /// <summary>
    /// Holds the calling thread for the full round trip. On a UI thread or inside async code, the
    /// Async form avoids that block.
    /// </summary>
    public virtual ListSessionsResponse ListSessions(ListSessionsRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return ListSessions(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual ListSessionsResponse ListSessions(ListSessionsRequest request, CallOptions options)
    {
      return CallInvoker.BlockingUnaryCall(__Method_ListSessions, null, options, request);
    }

    /// <summary>
    /// Packs headers, deadline and token into CallOptions exactly as every other convenience
    /// overload here does, then forwards the request unchanged.
    /// </summary>
    public virtual AsyncUnaryCall<ListSessionsResponse> ListSessionsAsync(ListSessionsRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
      return ListSessionsAsync(request, new CallOptions(headers, deadline, cancellationToken));
    }
  }
}
