/*
 * Exposes a fixed catalog of business tools and runs each one by name, either against the Milanor
 * API client or against a local workspace folder. ExecuteAsync and ExecuteTrackedAsync both
 * delegate to ExecuteCoreAsync. That method looks up the tool, demands an operationId for write
 * tools, stamps the session actorId into a JSON copy of the arguments, and dispatches through a
 * switch to nested helpers. Write calls go through PostAsync, which hashes the request and passes
 * the operation name and hash to the caller's recordIdentity callback before posting;
 * ReadReceiptAsync later looks up receipts with that same identity. Task results have every
 * requirementsJson replaced by "{}", and workspace tools resolve paths through WorkspacePath.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using BraneRen.Milanor.Application;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Core;

/// <summary>
/// The tool catalog is built once in the constructor, so Tools is fixed for the life of each
/// instance and is also the lookup table ExecuteCoreAsync checks names against.
/// </summary>
public sealed class MilanorBusinessActions : IBusinessToolGateway
{
    /// <summary>
    /// Web defaults give camelCase property names on output and case-insensitive property matching
    /// when deserializing request bodies.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    MilanorApiClient api;
    /// <summary>
    /// When null, every workspace and artifact file tool fails in WorkspacePath with
    /// InvalidOperationException, while the pure API tools still work.
    /// </summary>
    string? workspaceRoot;
    public MilanorBusinessActions(MilanorApiClient api, string? workspaceRoot = null)
    { this.api=api; this.workspaceRoot=workspaceRoot; Tools=CreateTools(); }
    public IReadOnlyList<BusinessToolDefinition> Tools { get; }

    /// <summary>
    /// Reuses the operation name and hash recorded during execution, so the lookup matches the
    /// identity captured by PostAsync, PublishTaskAsync or UploadArtifactAsync.
    /// </summary>
    public Task<DesktopOperationReceiptResponse> ReadReceiptAsync(DesktopOperationIdentity identity,string operationId,CancellationToken ct)
    {
        // The boolean is true only for uploads, because UploadArtifactAsync records its identity
        // under the operation name "UploadDeliveryArtifact".
        return api.ReadOperationReceiptAsync(operationId,identity.Operation=="UploadDeliveryArtifact",ct,identity.Operation,identity.RequestHash);
    }
    public Task<JsonElement> ExecuteAsync(string toolName,JsonElement arguments,string? operationId,CancellationToken ct)
    {
        // Preserve the ordinary desktop call shape while all real tool execution has exactly
        // one implementation. The no-op receipt hook is used only by this compatibility call.
        return ExecuteCoreAsync(toolName,arguments,operationId,
            (_,_)=>Task.CompletedTask,
            ct);
    }
    /// <summary>
    /// The recordIdentity callback runs inside ExecuteCoreAsync before the network request, so an
    /// identity may already be stored when any exception below is thrown.
    /// </summary>
    public async Task<JsonElement> ExecuteTrackedAsync(string toolName,JsonElement arguments,string? operationId,
        Func<DesktopOperationIdentity,CancellationToken,Task> recordIdentity,CancellationToken ct)
    {
        try { return await ExecuteCoreAsync(toolName,arguments,operationId,recordIdentity,ct); }
        // Only a genuine business rejection means no operation was accepted. Network, timeout,
        // conflict and retry-in-progress responses may be recoverable, so the local receipt, if
        // already written, must remain as the sole material investigation lead.
        catch (MilanorApiException ex)
            when(ex.StatusCode >= 400 && ex.StatusCode < 500 && ex.StatusCode != 408
                && ex.StatusCode != 499 && ex.Code != "idempotency_conflict")
        { throw new BusinessToolRejectedException(ex.Message,ex); }
    }
    async Task<JsonElement> ExecuteCoreAsync(string toolName,JsonElement arguments,string? operationId,
        Func<DesktopOperationIdentity,CancellationToken,Task> recordIdentity,CancellationToken ct)
    {
        // An undeclared name fails here, before any login check or network call; SingleOrDefault
        // also relies on tool names being unique in CreateTools.
        var tool=Tools.SingleOrDefault(item=>item.Name==toolName)??throw new ArgumentException("未声明的业务工具。",nameof(toolName));
        // Every tool declared with read false needs an operationId, including local ones like
        // workspace_write that never send it. The id is what PostRawAsync, uploads and publishing
        // forward to the API.
        if(!tool.IsReadOnly&&string.IsNullOrWhiteSpace(operationId))
            throw new ArgumentException("写操作需要稳定的 operationId。",nameof(operationId));
        var actorId=api.ActorId;
        // Thrown as a 401 API exception so that ExecuteTrackedAsync's filter turns it into a
        // business rejection.
        if(string.IsNullOrWhiteSpace(actorId))
            throw new MilanorApiException("请先登录。",401,"not_authenticated");
        // The raw text is reparsed into a fresh mutable node so that edits to body never touch the
        // caller's element. Arrays, strings, numbers and null all yield an empty object.
        JsonObject body=arguments.ValueKind==JsonValueKind.Object
            ?JsonNode.Parse(arguments.GetRawText())!.AsObject()
            :new();
        // The actor always comes from the logged-in session, overriding any supplied actorId, and
        // caller-supplied accessToken and requesterId are dropped so they never reach the API.
        body["actorId"]=actorId;
        body.Remove("accessToken");
        body.Remove("requesterId");
        // GetValue<string> requires these to be JSON strings when present; a numeric taskId throws
        // here for every tool, even ones that do not use it.
        var taskId=body["taskId"]?.GetValue<string>();
        var assignmentId=body["assignmentId"]?.GetValue<string>();
        // Parsing is deferred to these local functions, so tools without a taskId or assignmentId
        // fail only when a route or hash actually needs one.
        Guid TaskId()=>Guid.TryParse(taskId,out var value)?value:throw new ArgumentException("需要明确的 taskId。");
        Guid AssignmentId()=>Guid.TryParse(assignmentId,out var value)?value:throw new ArgumentException("需要明确的 assignmentId。");
        string TaskPath()=>$"api/milanor/tasks/{TaskId():D}";
        string AssignmentPath()=>$"{TaskPath()}/assignments/{AssignmentId():D}";
        Task RecordAsync(string operation,string hash)=>recordIdentity(new(operation,hash),ct);
        // Plain GETs send no body and no operationId; requirement stripping is opt-in here, while
        // PostRawAsync strips by default.
        async Task<JsonElement> RawAsync(string path,bool omitTaskRequirements=false)
        {
            var result=await api.InvokeBusinessAsync(HttpMethod.Get,path,null,null,ct);
            return omitTaskRequirements?OmitTaskRequirements(result):result;
        }
        // The whole body, including the injected actorId and any route ids, is mapped onto the
        // request record; a JSON null result is reported as invalid arguments.
        T Deserialize<T>() where T:class=>body.Deserialize<T>(JsonOptions)??throw new ArgumentException("业务参数格式无效。");
        // Hash inputs by case: update_task hashes {taskId, request}; approve_application
        // (assignmentInRoute true) hashes {taskId, assignmentId, request}; release_reward_stage
        // passes stageKey and hashes {taskId, assignmentId, stageKey, request}. A missing id
        // throws before anything is recorded.
        async Task<JsonElement> PostAsync<T>(string path,string operation,T request,bool assignmentInRoute=false,string? stageKey=null)
        {
            var taskId=TaskId();
            var requestHash=stageKey is null
                ? (assignmentInRoute?RequestHasher.Compute(new{taskId,assignmentId=AssignmentId(),request}):RequestHasher.Compute(new{taskId,request}))
                : RequestHasher.Compute(new{taskId,assignmentId=AssignmentId(),stageKey,request});
            // Recording is awaited before the POST, so an identity exists even if the request then
            // times out and the receipt must be looked up later.
            await RecordAsync(operation,requestHash);
            return await PostRawAsync(path,request);
        }
        // When value is null the whole mutated body is posted. Search and draft validation pass
        // false to keep requirementsJson in their results.
        async Task<JsonElement> PostRawAsync(string path,object? value=null,bool omitTaskRequirements=true)
        {
            var result=await api.InvokeBusinessAsync(HttpMethod.Post,path,value??body,operationId,ct);
            return omitTaskRequirements?OmitTaskRequirements(result):result;
        }
        async Task<JsonElement> GetTaskAsync()
        {
            // Fallback order: the full task view comes first with requirements stripped. Only a
            // forbidden response switches to the candidate view, which is returned unstripped.
            try { return await RawAsync(TaskPath(),true); }
            catch(MilanorApiException ex) when(ex.IsForbidden)
            { return await RawAsync(TaskPath()+"/candidate"); }
        }
        async Task<JsonElement> SearchTasksAsync()
        {
            // Undoes the actorId stamping done above, so search requests carry no actor field in
            // their body.
            body.Remove("actorId");
            // Example: {"query":"logo"} with no criteria becomes criteria {query:"logo",
            // extractedFields:{}, conditions:[]}; a missing query becomes an empty string.
            if(body["criteria"]==null)
                body["criteria"]=new JsonObject{["query"]=body["query"]?.DeepClone()??"",["extractedFields"]=new JsonObject(),["conditions"]=new JsonArray()};
            return await PostRawAsync("api/milanor/tasks/search",null,false);
        }
        // An invalid draft returns the validation result as the tool output without recording or
        // publishing. A valid one is hashed in its create-request form, recorded, and then
        // published using the validated draft and its DraftHash.
        async Task<JsonElement> PublishTaskAsync()
        {
            var request=JsonSerializer.Deserialize<TaskDraftRequest>(DraftBody(body),JsonOptions)??throw new ArgumentException("任务草案无效。");
            var validation=await api.ValidateDraftAsync(request,ct);
            if(!validation.IsValid)return JsonSerializer.SerializeToElement(validation,JsonOptions);
            await RecordAsync("CreateTask",RequestHasher.Compute(TaskDraftService.ToCreateRequest(validation,actorId)));
            return OmitTaskRequirements(JsonSerializer.SerializeToElement(await api.PublishDraftAsync(new(validation.Draft,validation.DraftHash,true),operationId,ct),JsonOptions));
        }
        async Task<JsonElement> UploadArtifactAsync()
        {
            // A path is mandatory here, unlike workspace_list, which defaults to the workspace
            // root.
            var path=body["path"]?.GetValue<string>()??throw new ArgumentException("需要授权工作区文件路径。");
            var file=WorkspacePath(path); var info=new FileInfo(file);
            // The limit is 10 * 1024 * 1024 = 10485760 bytes, checked on the file length before
            // the whole file is read into memory.
            if(info.Length>10L*1024*1024)throw new ArgumentException("单个交付文件不能超过 10 MB。");
            var name=Path.GetFileName(file);
            var bytes=await File.ReadAllBytesAsync(file,ct);
            // The recorded hash covers task, assignment, file name, lowercase hex SHA-256 of the
            // content and the fixed content type. TaskId() and AssignmentId() therefore fail
            // before any upload if either is missing.
            await RecordAsync("UploadDeliveryArtifact",RequestHasher.DeliveryUpload(TaskId(),AssignmentId(),name,Convert.ToHexStringLower(SHA256.HashData(bytes)),"application/octet-stream"));
            return await api.UploadDeliveryArtifactAsync(TaskId(),AssignmentId(),name,"application/octet-stream",bytes,operationId,ct);
        }
        async Task<JsonElement> DownloadArtifactAsync()
        {
            // The target is validated against the workspace before the download starts, so a bad
            // path costs no network transfer.
            var target=WorkspacePath(body["path"]?.GetValue<string>()??throw new ArgumentException("需要授权工作区目标路径。"));
            var bytes=await api.DownloadDeliveryArtifactAsync(body["uri"]?.GetValue<string>()??throw new ArgumentException("需要交付材料 uri。"),ct);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // CreateNew throws if the target already exists, so a download never overwrites an
            // existing workspace file.
            await using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write);
            await output.WriteAsync(bytes,ct);
            // The reported path is relative to the workspace root, and the size and hash let a
            // reviewer check the saved bytes against the artifact.
            return JsonSerializer.SerializeToElement(new{path=Path.GetRelativePath(Path.GetFullPath(workspaceRoot!),target),size=bytes.Length,sha256=Convert.ToHexStringLower(SHA256.HashData(bytes))},JsonOptions);
        }
        JsonElement WorkspaceList(string path)
        {
            // Returns at most the first 200 entries in enumeration order, each flagged as a
            // directory or not; deeper levels are not listed.
            var entries=Directory.EnumerateFileSystemEntries(WorkspacePath(path)).Take(200)
                .Select(entry=>new{name=Path.GetFileName(entry),directory=Directory.Exists(entry)});
            return JsonSerializer.SerializeToElement(entries,JsonOptions);
        }
        async Task<JsonElement> WorkspaceReadAsync(string path)
        {
            var file=WorkspacePath(path);
            // The 1 MB limit is 1048576 bytes of file length, checked before reading the text.
            if(new FileInfo(file).Length>1024L*1024)throw new ArgumentException("单个文本文件最多读取 1 MB。");
            var relative=Path.GetRelativePath(Path.GetFullPath(workspaceRoot!),file);
            var content=await File.ReadAllTextAsync(file,ct);
            return JsonSerializer.SerializeToElement(new{path=relative,content},JsonOptions);
        }
        async Task<JsonElement> WorkspaceWriteAsync(string path,string content)
        {
            var file=WorkspacePath(path);
            // This limit counts UTF-16 characters, not bytes. Unlike downloads, an existing file
            // is overwritten.
            if(content.Length>1024*1024)throw new ArgumentException("文本文件内容过大。");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file,content,ct);
            return JsonSerializer.SerializeToElement(new{path=Path.GetRelativePath(Path.GetFullPath(workspaceRoot!),file),saved=true},JsonOptions);
        }
        // Each arm awaits its own call, so only the selected tool runs. get_context answers from
        // the session without a request. get_assignment loads the full task and selects the single
        // matching assignment. accept_delivery checks that submissionNumber and expectedRevision
        // are present before hashing or posting. Submission and acceptance use the desktop route,
        // made by rewriting "/tasks/" to "/desktop/tasks/".
        return toolName switch {
            "get_context"=>JsonSerializer.SerializeToElement(new{api.ActorId,api.Role,api.BaseUrl,executionHost="desktop"},JsonOptions),
            "list_task_templates"=>await RawAsync("api/milanor/task-templates"),
            "list_my_tasks"=>await RawAsync("api/milanor/tasks/mine",true),
            "get_task"=>await GetTaskAsync(),
            "get_assignment"=>JsonSerializer.SerializeToElement((await api.GetTaskAsync(Guid.Parse(taskId!),ct)).Assignments.Single(item=>item.Id==Guid.Parse(assignmentId!)),JsonOptions),
            "search_tasks"=> await SearchTasksAsync(),
            "validate_task_draft"=>await PostRawAsync("api/milanor/desktop/task-drafts/validate",DraftBody(body),false),
            "publish_task"=>await PublishTaskAsync(),
            "update_task"=>await PostAsync(TaskPath()+"/update","UpdateTask",Deserialize<UpdateTaskRequest>()),
            "cancel_task"=>await PostAsync(TaskPath()+"/cancel","CancelTask",Deserialize<CancelTaskRequest>()),
            "request_assignment"=>await PostAsync(TaskPath()+"/assignments","RequestAssignment",Deserialize<RequestAssignmentRequest>()),
            "assign_supplier"=>await PostAsync(TaskPath()+"/assignment","AssignSupplier",Deserialize<AssignSupplierRequest>()),
            "confirm_engagement"=>await PostAsync(AssignmentPath()+"/confirm-engagement","ConfirmEngagement",Deserialize<ConfirmEngagementRequest>() with{AssignmentId=AssignmentId()}),
            "approve_application"=>await PostAsync(AssignmentPath()+"/approve","ApproveAssignment",Deserialize<ApproveAssignmentRequest>(),true),
            "reject_application"=>await PostAsync(AssignmentPath()+"/reject","RejectAssignment",Deserialize<RejectAssignmentRequest>(),true),
            "release_assignment"=>await PostAsync(AssignmentPath()+"/release","ReleaseAssignment",Deserialize<ReleaseAssignmentRequest>(),true),
            "pick_winner"=>await PostAsync(AssignmentPath()+"/pick","PickWinner",Deserialize<PickWinnerRequest>(),true),
            "release_reward_stage"=>await PostAsync(AssignmentPath()+"/reward-stages/"+Uri.EscapeDataString(body["stageKey"]?.GetValue<string>()??throw new ArgumentException("需要明确的 stageKey。"))+"/release","ReleaseRewardStage",Deserialize<ReleaseRewardStageRequest>(),false,body["stageKey"]!.GetValue<string>()),
            "precheck_delivery"=>await PostAsync(TaskPath()+"/precheck","PrecheckDelivery",Deserialize<PrecheckTaskRequest>()),
            "upload_delivery_artifact"=>await UploadArtifactAsync(),
            "download_delivery_artifact"=>await DownloadArtifactAsync(),
            "submit_delivery"=>await PostAsync(TaskPath().Replace("/tasks/","/desktop/tasks/",StringComparison.Ordinal)+"/submission","SubmitDelivery",Deserialize<SubmitDeliveryRequest>()),
            "accept_delivery"=> body["submissionNumber"]==null||body["expectedRevision"]==null
                ?throw new ArgumentException("验收必须指定已审阅的 submissionNumber 和 expectedRevision。")
                :await PostAsync(TaskPath().Replace("/tasks/","/desktop/tasks/",StringComparison.Ordinal)+"/acceptance","AcceptTask",Deserialize<AcceptTaskRequest>()),
            "request_rework"=>await PostAsync(TaskPath()+"/rework","RequestRework",Deserialize<RequestReworkRequest>()),
            "open_dispute"=>await PostAsync(TaskPath()+"/dispute","OpenDispute",Deserialize<OpenDisputeRequest>()),
            "respond_dispute"=>await PostAsync(TaskPath()+"/dispute/respond","RespondToDispute",Deserialize<RespondToDisputeRequest>()),
            "resolve_dispute"=>await PostAsync(TaskPath()+"/dispute/resolve","ResolveDispute",Deserialize<ResolveDisputeRequest>()),
            "settle_reward"=>await PostAsync(TaskPath()+"/settlement","SettleReward",Deserialize<SettleRewardRequest>()),
            "close_task"=>await PostAsync(TaskPath()+"/close","CloseTask",Deserialize<CloseTaskRequest>()),
            "list_notifications"=>await RawAsync("api/milanor/notifications?limit=50"),
            "get_balance"=>await RawAsync("api/milanor/balance"),
            "workspace_list"=>WorkspaceList(body["path"]?.GetValue<string>()??"."),
            "workspace_read"=>await WorkspaceReadAsync(body["path"]?.GetValue<string>()??throw new ArgumentException("需要文件路径。")),
            "workspace_write"=>await WorkspaceWriteAsync(body["path"]?.GetValue<string>()??throw new ArgumentException("需要文件路径。"),body["content"]?.GetValue<string>()??""),
            _=>throw new ArgumentException("未实现的业务工具。")
        };
    }
    /// <summary>
    /// Scalar results are returned unchanged; objects and arrays are reparsed into nodes, scrubbed
    /// and serialized back.
    /// </summary>
    static JsonElement OmitTaskRequirements(JsonElement result)
    {
        if(result.ValueKind!=JsonValueKind.Object&&result.ValueKind!=JsonValueKind.Array)
            return result;
        var node=JsonNode.Parse(result.GetRawText())!;
        RemoveRequirements(node);
        return JsonSerializer.SerializeToElement(node,JsonOptions);
    }
    /// <summary>
    /// Walks the whole tree. Every requirementsJson key at any depth keeps its place but gets the
    /// string "{}"; JSON null children match neither branch and are skipped.
    /// </summary>
    static void RemoveRequirements(JsonNode node)
    {
        if(node is JsonObject obj)
        {
            if(obj.ContainsKey("requirementsJson")) obj["requirementsJson"]="{}";
            foreach(var value in obj.Select(property=>property.Value))
                RemoveRequirements(value!);
        }
        else if(node is JsonArray array)
            foreach(var value in array)
                RemoveRequirements(value!);
    }
    JsonObject DraftBody(JsonObject input)
    {
        // Uses a nested "draft" object when present, otherwise the whole input. Either way it
        // works on a deep clone, so body keeps its own fields.
        var draft=(input["draft"] as JsonObject)?.DeepClone().AsObject()??input.DeepClone().AsObject();
        // Puts back, from the session, the requesterId that ExecuteCoreAsync stripped from caller
        // input.
        draft["requesterId"]=api.ActorId;
        draft["actorId"]=api.ActorId;
        return draft;
    }
    string WorkspacePath(string relative)
    {
        if(workspaceRoot is null)throw new InvalidOperationException("本地工作区未启用。");
        // The root is created on demand, so the first workspace call works on an empty
        // configuration folder.
        var root=Path.GetFullPath(workspaceRoot);Directory.CreateDirectory(root);
        var combined=Path.GetFullPath(Path.Combine(root,relative));
        // Example with root C:\ws: "docs\a.txt" resolves to C:\ws\docs\a.txt and passes, while
        // "..\other" resolves to C:\other and is refused. The added separator stops C:\ws2 from
        // matching C:\ws.
        if(combined!=root&&!combined.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("路径超出当前授权工作区。");
        var current=combined;
        // Walks from the target up to the root, refusing any existing component that is a reparse
        // point. Components that do not exist yet are skipped, so new files and folders can still
        // be targeted.
        while(current.StartsWith(root,StringComparison.OrdinalIgnoreCase))
        {
            if((File.Exists(current)||Directory.Exists(current))
                &&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                throw new UnauthorizedAccessException("工作区不允许通过链接访问其他目录。");
            var parent=Path.GetDirectoryName(current);
            // Stops at the filesystem root, where GetDirectoryName returns null.
            if(parent is null||parent==current)break;
            current=parent;
        }
        return combined;
    }
    /// <summary>
    /// Each entry gives the tool name, a description, a scope string, the read-only flag and the
    /// names listed as required in its schema. ExecuteCoreAsync separately checks the ids and
    /// fields it needs.
    /// </summary>
    static IReadOnlyList<BusinessToolDefinition> CreateTools()=>new[]{
        Tool("get_context","查询当前账号及业务入口，不返回登录令牌","account.read",true),
        Tool("list_task_templates","读取当前任务模板及字段、交付规则","tasks.read",true),
        Tool("search_tasks","使用已整理的条件搜索可接任务，无额外服务器意图推理","tasks.read",true),
        Tool("get_task","查看有权访问的任务、需求版本和交付材料","tasks.read",true,"taskId"),
        Tool("list_my_tasks","列出当前账号发布和接取的任务","tasks.read",true),
        Tool("get_assignment","查看明确的接取单","tasks.read",true,"taskId","assignmentId"),
        Tool("validate_task_draft","只校验任务草案，不创建任务、不扣奖励余额","tasks.draft",true,"title","description"),
        Tool("publish_task","确认发布结构化草案，可能占用奖励预算","tasks.publish",false,"title","description"),
        Tool("update_task","修改当前账号可修改的任务，履约要求受版本约束","tasks.publish",false,"taskId","title","description"),
        Tool("cancel_task","取消任务并处理未履约名额及可退余额","tasks.publish",false,"taskId","reason"),
        Tool("request_assignment","按任务方式报名或接取，返回真实 Applied/Claimed 状态","tasks.claim",false,"taskId"),
        Tool("assign_supplier","运营为明确任务指派供应者","operations.write",false,"taskId","supplierId"),
        Tool("confirm_engagement","确认明确接取单的履约版本","tasks.claim",false,"taskId","assignmentId"),
        Tool("approve_application","通过明确的一条报名","tasks.manage",false,"taskId","assignmentId"),
        Tool("reject_application","拒绝报名并记录原因","tasks.manage",false,"taskId","assignmentId","reason"),
        Tool("release_assignment","退出或释放一条接取单","tasks.claim",false,"taskId","assignmentId","reason"),
        Tool("pick_winner","为比稿选定中选者","tasks.manage",false,"taskId","assignmentId"),
        Tool("release_reward_stage","释放指定接取单的明确奖励阶段","wallet.write",false,"taskId","assignmentId","stageKey"),
        Tool("precheck_delivery","运营记录明确接取单的交付预检","operations.write",false,"taskId","assignmentId","notes"),
        Tool("upload_delivery_artifact","将授权工作区文件上传到自己的明确接取单，返回真实材料回执","tasks.deliver",false,"taskId","assignmentId","path"),
        Tool("download_delivery_artifact","读取有权访问的交付材料并保存到授权工作区新文件供审阅","workspace.write",false,"uri","path"),
        Tool("submit_delivery","向自己的接取单提交交付内容、数量和材料。PendingApproval 表示仍在等待共工桌面批准，保留原操作编号查询回执。","tasks.deliver",false,"taskId","assignmentId","content"),
        Tool("accept_delivery","验收已审阅的具体提交版本","tasks.accept",false,"taskId","assignmentId","submissionNumber","expectedRevision"),
        Tool("request_rework","针对已审阅交付提出返工及原因","tasks.accept",false,"taskId","assignmentId","submissionNumber","expectedRevision","reason"),
        Tool("open_dispute","针对接取单发起争议","tasks.dispute",false,"taskId","assignmentId","reason"),
        Tool("respond_dispute","向指定争议补充说明","tasks.dispute",false,"taskId","disputeId","statement"),
        Tool("resolve_dispute","运营对明确争议作出裁决","operations.write",false,"taskId","disputeId","resolution"),
        Tool("settle_reward","为具体接取单结算已达成奖励","wallet.write",false,"taskId","assignmentId"),
        Tool("close_task","关闭已满足业务条件的任务","tasks.manage",false,"taskId"),
        Tool("list_notifications","查看当前账号的业务通知和公告","notifications.read",true),
        Tool("get_balance","查询当前账号余额和流水","wallet.read",true),
        Tool("workspace_list","查看授权工作区文件","workspace.read",true),
        Tool("workspace_read","读取授权工作区文本文件","workspace.read",true,"path"),
        Tool("workspace_write","将文本成果写入授权工作区","workspace.write",false,"path","content"),
    };
    /// <summary>
    /// Every tool gets the same property schema; only the required list and read flag differ.
    /// additionalProperties false rejects any argument name outside this shared set, and the last
    /// two constructor arguments are read and its negation.
    /// </summary>
    internal static BusinessToolDefinition Tool(string name,string description,string scope,bool read,params string[] required)
    {
        var props=new JsonObject();
        foreach(var item in new[]{"taskId","assignmentId","disputeId","supplierId","title","description","content","reason","resolution","statement","note","notes","query","cursor","rewardCurrency","taskTypeKey","requirementsJson","deliverySpecJson","path","stageKey","uri"})
            props[item]=new JsonObject{["type"]="string"};
        foreach(var item in new[]{"quantity","rewardAmount","submissionNumber","expectedRevision","pageSize"})
            props[item]=new JsonObject{["type"]="number"};
        foreach(var item in new[]{"criteria","claimPolicy","rewardPolicy","draft"})
            props[item]=new JsonObject{["type"]="object"};
        props["artifacts"]=new JsonObject{["type"]="array",["items"]=new JsonObject{["type"]="object"}};
        props["acceptDelivery"]=new JsonObject{["type"]="boolean"};
        var schema=new JsonObject{["type"]="object",["properties"]=props,["required"]=JsonSerializer.SerializeToNode(required),["additionalProperties"]=false};
        return new(name,description,JsonSerializer.SerializeToElement(schema),scope,read,!read);
    }
}
