#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace BraneRen.Daemon.Grpc {
  public static partial class BraneRenDaemon
  {
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (message is global::Google.Protobuf.IBufferMessage)
      {
        context.SetPayloadLength(message.CalculateSize());
        global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
        context.Complete();
        return;
      }
      #endif
      context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      #endif
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return DaemonReflection.Descriptor.Services[0]; }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static grpc::ServerServiceDefinition BindService(BraneRenDaemonBase serviceImpl) {
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_GetRemoteConnectionStatus, serviceImpl.GetRemoteConnectionStatus)
          .AddMethod(__Method_SetRemoteConnection, serviceImpl.SetRemoteConnection)
          .AddMethod(__Method_DecideRemoteDevice, serviceImpl.DecideRemoteDevice)
          .AddMethod(__Method_GetLanPhoneSession, serviceImpl.GetLanPhoneSession)
          .AddMethod(__Method_WatchLanPhoneSession, serviceImpl.WatchLanPhoneSession)
          .AddMethod(__Method_RunLanPhoneMessage, serviceImpl.RunLanPhoneMessage)
          .AddMethod(__Method_Attach, serviceImpl.Attach)
          .AddMethod(__Method_SendMessage, serviceImpl.SendMessage)
          .AddMethod(__Method_CreateSession, serviceImpl.CreateSession)
          .AddMethod(__Method_ListSessions, serviceImpl.ListSessions)
          .AddMethod(__Method_GetSessionInfo, serviceImpl.GetSessionInfo)
          .AddMethod(__Method_GetSessionInteractionState, serviceImpl.GetSessionInteractionState)
          .AddMethod(__Method_GetSessionEpisode, serviceImpl.GetSessionEpisode)
          .AddMethod(__Method_QuerySessionTrace, serviceImpl.QuerySessionTrace)
          .AddMethod(__Method_QueryCorrelationTrace, serviceImpl.QueryCorrelationTrace)
          .AddMethod(__Method_QueryEpisodeTrace, serviceImpl.QueryEpisodeTrace)
          .AddMethod(__Method_QueryRunTrace, serviceImpl.QueryRunTrace)
          .AddMethod(__Method_QueryTraceId, serviceImpl.QueryTraceId)
          .AddMethod(__Method_QueryTraceDiagnostics, serviceImpl.QueryTraceDiagnostics)
          .AddMethod(__Method_GetSessionMessages, serviceImpl.GetSessionMessages)
          .AddMethod(__Method_StreamSessionMessages, serviceImpl.StreamSessionMessages)
          .AddMethod(__Method_RenameSession, serviceImpl.RenameSession)
          .AddMethod(__Method_DeleteSession, serviceImpl.DeleteSession)
          .AddMethod(__Method_ClearMessages, serviceImpl.ClearMessages)
          .AddMethod(__Method_RewindSession, serviceImpl.RewindSession)
          .AddMethod(__Method_PrepareWorkspaceRewind, serviceImpl.PrepareWorkspaceRewind)
          .AddMethod(__Method_CommitWorkspaceRewind, serviceImpl.CommitWorkspaceRewind)
          .AddMethod(__Method_UndoWorkspaceRewind, serviceImpl.UndoWorkspaceRewind)
          .AddMethod(__Method_ListSessionProcesses, serviceImpl.ListSessionProcesses)
          .AddMethod(__Method_StopSessionProcess, serviceImpl.StopSessionProcess)
          .AddMethod(__Method_ReadSessionProcessOutput, serviceImpl.ReadSessionProcessOutput)
          .AddMethod(__Method_ForkSession, serviceImpl.ForkSession)
          .AddMethod(__Method_SaveAgentActions, serviceImpl.SaveAgentActions)
          .AddMethod(__Method_GetDaemonStatus, serviceImpl.GetDaemonStatus)
          .AddMethod(__Method_Shutdown, serviceImpl.Shutdown)
          .AddMethod(__Method_ListModules, serviceImpl.ListModules)
          .AddMethod(__Method_GetModuleInfo, serviceImpl.GetModuleInfo)
          .AddMethod(__Method_StartModule, serviceImpl.StartModule)
          .AddMethod(__Method_StopModule, serviceImpl.StopModule)
          .AddMethod(__Method_GetActiveConfig, serviceImpl.GetActiveConfig)
          .AddMethod(__Method_UpdateActiveConfig, serviceImpl.UpdateActiveConfig)
          .AddMethod(__Method_GetDaemonConfig, serviceImpl.GetDaemonConfig)
          .AddMethod(__Method_UpdateDaemonConfig, serviceImpl.UpdateDaemonConfig)
          .AddMethod(__Method_ListMcpServers, serviceImpl.ListMcpServers)
          .AddMethod(__Method_AddMcpServer, serviceImpl.AddMcpServer)
          .AddMethod(__Method_RemoveMcpServer, serviceImpl.RemoveMcpServer)
          .AddMethod(__Method_GetMcpSettings, serviceImpl.GetMcpSettings)
          .AddMethod(__Method_ListMcpTools, serviceImpl.ListMcpTools)
          .AddMethod(__Method_ListSkills, serviceImpl.ListSkills)
          .AddMethod(__Method_GetVikingMemoryStatus, serviceImpl.GetVikingMemoryStatus)
          .AddMethod(__Method_ListVikingSkillReviews, serviceImpl.ListVikingSkillReviews)
          .AddMethod(__Method_ReviewVikingSkill, serviceImpl.ReviewVikingSkill)
          .AddMethod(__Method_ImportVikingResource, serviceImpl.ImportVikingResource)
          .AddMethod(__Method_SearchVikingContext, serviceImpl.SearchVikingContext)
          .AddMethod(__Method_ListVikingWorkspaceMemories, serviceImpl.ListVikingWorkspaceMemories)
          .AddMethod(__Method_MutateVikingWorkspaceMemory, serviceImpl.MutateVikingWorkspaceMemory)
          .AddMethod(__Method_ListPlugins, serviceImpl.ListPlugins)
          .AddMethod(__Method_GetPlugin, serviceImpl.GetPlugin)
          .AddMethod(__Method_GetPluginDiagnostics, serviceImpl.GetPluginDiagnostics)
          .AddMethod(__Method_InstallPlugin, serviceImpl.InstallPlugin)
          .AddMethod(__Method_UninstallPlugin, serviceImpl.UninstallPlugin)
          .AddMethod(__Method_RollbackPlugin, serviceImpl.RollbackPlugin)
          .AddMethod(__Method_GetCompatibility, serviceImpl.GetCompatibility)
          .AddMethod(__Method_GetTenantGovernance, serviceImpl.GetTenantGovernance)
          .AddMethod(__Method_AcquireWorkspaceLease, serviceImpl.AcquireWorkspaceLease)
          .AddMethod(__Method_ReleaseWorkspaceLease, serviceImpl.ReleaseWorkspaceLease)
          .AddMethod(__Method_AddWorkspaceComment, serviceImpl.AddWorkspaceComment)
          .AddMethod(__Method_ListWorkspaceComments, serviceImpl.ListWorkspaceComments)
          .AddMethod(__Method_ListTools, serviceImpl.ListTools)
          .AddMethod(__Method_RevokeDynamicTool, serviceImpl.RevokeDynamicTool)
          .AddMethod(__Method_QueryDynamicToolAudit, serviceImpl.QueryDynamicToolAudit)
          .AddMethod(__Method_GetToolArtifact, serviceImpl.GetToolArtifact)
          .AddMethod(__Method_ReadToolArtifactPage, serviceImpl.ReadToolArtifactPage)
          .AddMethod(__Method_Login, serviceImpl.Login)
          .AddMethod(__Method_GetAccountProfile, serviceImpl.GetAccountProfile)
          .AddMethod(__Method_UpdateAccountProfile, serviceImpl.UpdateAccountProfile)
          .AddMethod(__Method_ValidateLicense, serviceImpl.ValidateLicense)
          .AddMethod(__Method_GetDebugOverview, serviceImpl.GetDebugOverview)
          .AddMethod(__Method_GetRemoteAgentConfig, serviceImpl.GetRemoteAgentConfig)
          .AddMethod(__Method_ListWorkspaces, serviceImpl.ListWorkspaces)
          .AddMethod(__Method_CreateWorkspace, serviceImpl.CreateWorkspace)
          .AddMethod(__Method_DeleteWorkspace, serviceImpl.DeleteWorkspace)
          .AddMethod(__Method_SetActiveWorkspace, serviceImpl.SetActiveWorkspace)
          .AddMethod(__Method_SetWorkspaceDirectory, serviceImpl.SetWorkspaceDirectory)
          .AddMethod(__Method_UpdateWorkspace, serviceImpl.UpdateWorkspace)
          .AddMethod(__Method_ListWorkspaceDirectories, serviceImpl.ListWorkspaceDirectories)
          .AddMethod(__Method_WatchSystemEvents, serviceImpl.WatchSystemEvents)
          .AddMethod(__Method_ListScheduledTasks, serviceImpl.ListScheduledTasks)
          .AddMethod(__Method_UpsertScheduledTask, serviceImpl.UpsertScheduledTask)
          .AddMethod(__Method_DeleteScheduledTask, serviceImpl.DeleteScheduledTask)
          .AddMethod(__Method_RunScheduledTaskNow, serviceImpl.RunScheduledTaskNow)
          .AddMethod(__Method_ListBotConnections, serviceImpl.ListBotConnections)
          .AddMethod(__Method_SaveBotConnection, serviceImpl.SaveBotConnection)
          .AddMethod(__Method_DeleteBotConnection, serviceImpl.DeleteBotConnection)
          .AddMethod(__Method_StartBotConnectionInstall, serviceImpl.StartBotConnectionInstall)
          .AddMethod(__Method_PollBotConnectionInstall, serviceImpl.PollBotConnectionInstall)
          .AddMethod(__Method_DiagnoseBotConnection, serviceImpl.DiagnoseBotConnection)
          .AddMethod(__Method_TestBotConnection, serviceImpl.TestBotConnection)
          .AddMethod(__Method_SetBotSecret, serviceImpl.SetBotSecret)
          .AddMethod(__Method_ClearBotSecret, serviceImpl.ClearBotSecret)
          .AddMethod(__Method_GetBotRuntimeStatus, serviceImpl.GetBotRuntimeStatus).Build();
    }

  }
}
#endregion
