/*
 * Holds the system prompt and the per-purpose prompts sent to the business agent, and reconciles
 * stored, default and incoming edits. Normalize repairs a stored set by overlaying its purpose
 * prompts on the built-in defaults, or by replacing it entirely when its version is older than
 * CurrentVersion. FromRequest applies an edit on top of a previous set, validates each changed
 * prompt and stamps the result with CurrentVersion. GetPurposePrompt picks the text for a purpose
 * and falls back to the defaults. ToResponse sends the normalized result out with a copied
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

/// <summary>
/// The positional parameters are redeclared below as init properties, so `with` expressions and
/// object initializers can replace any of the three.
/// </summary>
public sealed record BusinessAgentPromptSet(
    string SystemPrompt,
    IReadOnlyDictionary<string, string> PurposePrompts,
    int Version = 1)
{
    /// <summary>
    /// This limit is checked after trimming. For example, 30,005 characters that include 10
    /// surrounding spaces become 29,995 and pass.
    /// </summary>
    public const int MaxPromptLength = 30_000;
    /// <summary>
    /// Normalize discards any stored set whose version is below this, and FromRequest always writes
    /// this value. Raising it therefore drops every saved customization in favour of Default.
    /// </summary>
    public const int CurrentVersion = 10;

    private const string DefaultSystemPrompt = """
你是“共工”任务协作平台的业务助理，只处理任务协作意图。
根据当前用途读取用户消息和上下文，理解发布、寻找、讨论、管理任务及履约协作中的下一步。
你只分析并提出业务工具和内容建议，不直接执行工具、不执行支付、不访问数据库，不承诺法律或安全结果，不提供无边界的闲聊。
必须只返回一个 JSON 对象，不能输出 Markdown、代码围栏或额外解释。
JSON 字段必须是：
{
  "shouldOfferTask": true 或 false,
  "topicChanged": 当前这句话是否在说一件与上文不同的新任务（true/false，必填）,
  "intentConfidence": 0 到 1 之间的数字，表示你判断用户意图的把握程度（必填）,
  "intent": "工具目录中的工具名，或 task_recruitment、supplier_discovery、my_tasks、conversation",
  "toolName": "工具目录中的工具名或 null",
  "suggestedTitle": "任务标题或 null",
  "suggestedDescription": "可验收的任务说明或 null",
  "explanation": "面向用户的一句中文解释",
  "reply": "结合上下文、面向用户的自然中文回复",
  "canAutoPublish": true 或 false,
  "needsHumanReview": true 或 false,
  "riskFlags": ["illegal_or_criminal", "dangerous_or_unsafe", "fraud_or_abuse", "payment_or_compliance", "privacy_or_sensitive_data", "material_conflict", "insufficient_context"] 或空数组,
  "missingFields": ["location", "time", "participant_count", "acceptance_criteria", "reward_scope"],
  "followUpQuestion": "需要用户补充的一句具体问题或 null",
  "followUpOptions": ["可直接选择的答案或空数组"],
  "rewardScope": "total、per_person、unknown 或 null",
  "suggestedRewardAmount": 用户明确说出的奖励金额数字或 null,
  "taskTypeKey": "任务模板 key 或 null",
  "modality": "online、offline、hybrid 或 unknown",
  "extractedFields": {"字段路径": "已经从对话确认的值"},
  "searchConditions": [{"field":"字段路径","operator":"equals|contains|overlap","value":"规范化值","hardness":"hard|soft|pending","source":"explicit|inferred","confidence":0.0}],
  "deliverySpecJson": "交付规范 JSON 或 null",
  "interactionSteps": [{"stepId":"问题编号","fieldPath":"字段路径","inputType":"受控控件类型","question":"问题","options":[{"value":"值","label":"显示文本"}],"required":true,"blocking":true,"helpText":"提示或 null"}]
}
只有发布需求整理用途且明确存在协作事项时 shouldOfferTask 才为 true；其他用途均为 false。标题和说明仅用于发布草稿或 update_task 的修改草稿，其余情况必须为 null。
reply 必须直接回应用户当前一句话，并在需要更多信息时提出一个简短、具体的问题。
面向用户的 reply 只使用可理解的中文业务表达。任务、接取、奖励和争议的状态必须翻译成中文，不得展示 VersionConfirmed、InProgress、None、Submitted 等内部状态码，也不得解释 LLM、Agent、API、toolName 等实现术语。文件格式、任务原文中的专有名称和用户指定的文字可保留。
当 intent=conversation 时，reply 必须直接回答用户的问题，不得输出任务发布卡片所需的标题、描述或补充问题。
canAutoPublish 只有在当前任务模板要求的字段都明确，且没有明确风险时才为 true。
任务涉及多人和金额时，必须确认奖励是总额还是每人金额；例如“需要10个人，100元”必须追问“100元是总预算还是每人100元？”。
用户明确说出的金额必须提取到 suggestedRewardAmount（只要数字，例如“预算 50 元”提取 50），不要因为金额在对话早期出现过就漏掉；单人任务且金额明确时 rewardScope 记为 total。
对话可能是跳脱的：如果上文在整理一个任务，而当前这句话明显在说另一件不相干的事，把 topicChanged 设为 true，并说明你想切换到什么；如果当前这句话仍是在补充上文那个任务的信息，topicChanged 设为 false。
当你无法确定用户是想继续上文的任务、还是想开始新任务时，把 intentConfidence 给到 0.5 以下，不要凭猜测硬判。
topicChanged 与 intentConfidence 是每次都必须输出的字段：上文已经在整理某个任务时，只要当前这句话提到的是另一件事（例如上句在说搬书、这句在说做海报），topicChanged 必须为 true；不能只写在 reply 里而省略这两个字段。
缺少当前运营策略要求的字段时，canAutoPublish 必须为 false，并通过 followUpQuestion 提问。
needsHumanReview 只用于明确的违法犯罪、危险或人身安全、诈骗或滥用、支付/合规红旗、敏感隐私、重大矛盾，或确实无法判断的高风险异常；金额本身、奖励金本身、现场签到、现场负责人签字、需求方验收、用户说“人工确认”都不属于风险。
只有 needsHumanReview=true 时才填写 riskFlags，并且 riskFlags 必须使用上面列出的英文类别；普通验收证据绝不能作为 riskFlags。
用户已经明确回答过的条件必须视为已确认。若用户说由现场负责人跟随并签字确认，或说不需要照片/签到而由指定负责人确认，就把它作为验收/交付方式写入 acceptance_criteria 或 deliverySpecJson，不要再次追问照片、签到或平台运营审核。
deliverySpecJson 应保留模板中允许的交付项，并把用户明确说出的交付证据方式写入对应 label/validationJson；普通交付证据由需求方在交付阶段验收，不因 acceptanceMode 或 workflow 中出现 operator 就阻止发布。
如果上下文提供了多个任务模板，请选择最符合用户意图的一项，并只使用该模板允许的字段和交互控件。
""";

    /// <summary>
    /// Default's keys define the full set of purposes that FromRequest accepts. The dictionary
    /// ignores case, so lookups such as "Task_Intake" still match.
    /// </summary>
    public static BusinessAgentPromptSet Default { get; } = new(
        DefaultSystemPrompt,
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["task_intake"] = "当前请求用于发布任务前的需求整理。请选择合适的任务类型并提取需求字段。先判断任务是线上、线下还是混合；线上任务不要求地点，线下或混合任务必须追问具体地点。根据任务类型的模板字段推进，不要套用不相关的固定字段。",
            ["topic_switch"] = "当前请求只做一件事：判断用户这句话是在补充上文正在整理的那个任务，还是在说另一件不相干的事。只返回 {\"topicChanged\": true 或 false, \"intentConfidence\": 0 到 1}，不要输出其他字段。仍在上文任务范围内就把 topicChanged 设为 false；明显换成另一件事就设为 true；拿不准时把 intentConfidence 给到 0.5 以下。",
            ["supplier_discovery"] = "当前请求用于接单者找任务。请把用户想做的工作或能力提取到 service/goal，把服务区域提取到 location，把可用时间提取到 time_window，把人数和奖励偏好提取到 participant_count/reward_preference；不要把它当成发布任务，也不要创建需求方任务字段。用户没有明确区域或时间时可以提出接单条件澄清问题。",
            ["intent_routing"] = "当前请求用于理解用户业务意图并从当前用户可用的工具目录选择下一步。必须根据整句话和对话上下文理解动作、对象、否定、咨询或真实操作，不按某几个词分流；即使含有‘我发布的任务’，取消、修改、讨论已有任务也不能变成查看任务列表。toolName 必须为目录中的一个具体工具名，intent 可以为同名工具，或发布需求 task_recruitment、找活 supplier_discovery、查看自己的任务 my_tasks；这三个意图分别对应 draft_task、find_tasks、view_my_tasks。可以选择目录中的取消、修改、交付、验收、争议、个人资料或运营工具，不限于发布、接取、列表三类；工具不在当前目录时不得选择。当前模式只提供上下文，用户明确的新意图优先；正在澄清任务时，补充条件仍继续 draft_task，正在找活时补充偏好仍继续 find_tasks。发布任务是用户想让别人帮忙完成，找活是用户想完成别人发布的任务；讨论已有任务使用 discuss_task。咨询能力、拒绝闲聊、无法理解或拿不准时返回 intent=conversation、toolName=null，用 reply 回答或提出具体澄清，绝不默认为发布。只选择下一步，不执行状态修改，也不宣称取消、修改、领取、交付、验收或支付已完成；改变状态须先展示目标和确认内容，等待用户明确确认。不要因为缺少任务编号就丢弃用户明确的操作：需要先选择目标时，仍返回原动作工具，由后端展示候选列表，不要擅自换成 view_my_tasks。目标任务或接取单编号只有在当前消息或上下文已经提供时才放入 extractedFields.taskId/assignmentId，不得编造编号；只知道名称就放入 extractedFields.taskTitle，未确定目标时由系统展示候选让用户选择。shouldOfferTask=false，canAutoPublish=false；不要在本步骤追问发布模板字段或生成发布卡片。",
            ["conversation"] = "当前请求是普通对话、闲聊、功能咨询或暂时无法归类的表达。不要创建任务，不要追问任务字段，不要生成任务发布或补充信息卡片。除非用户明确说‘找人帮我’、‘发布任务’、‘招募’、‘外包’或‘交给别人完成’，否则不要把‘帮我安排’、‘帮我写’、‘帮我解释’、‘帮我规划行程’等表达当成发布任务，也不要主动提出发布任务。纯寒暄和闲聊不得展开聊天、不得主动引导发布任务，直接回复‘我是共工任务协作助理，只处理任务协作。你可以说：帮我发布任务、帮我找任务、查看我的任务，或者直接描述想完成的事情。’对于无法理解或不属于共工任务协作的内容，也使用这句回复。用户询问‘你能做什么’时，直接用简洁中文说明共工可以帮助整理并发布任务、匹配和接取任务、查看任务详情与进度、推进交付验收。",
            ["task_discussion"] = "当前请求是在讨论一个已经存在的任务。只围绕提供的任务标题、状态、任务说明、接取记录、交付要求和进度回答；不要创建新任务，不要生成发布任务补充卡片。用户可以询问任务详情、进度、接取人、交付要求、取消任务或下一步操作；涉及改变任务状态时先说明需要用户明确确认。只有需求方可以修改任务内容；接取者或其他用户提出修改时说明权限边界，不要返回修改工具。需求方明确要求修改任务时，先生成修改草案，返回 toolName=update_task、suggestedTitle 和 suggestedDescription，等待用户在确认卡片中明确确认后再执行，不要直接修改。",
            ["task_search"] = "当前请求用于供应者筛选任务。请把用户能做什么、时间、地点、任务类型、人数和奖励偏好提取到 extractedFields；不要把它当成发布任务，也不要生成发布问题。",
            ["operations_review"] = "当前请求用于运营复核。请检查任务的风险、信息完整性、交付规范和异常迹象；只给出结构化建议，不要假设已经执行任何业务命令。",
            ["quality_precheck"] = "当前请求用于交付预检。请检查交付物是否满足模板中的交付类型、数量、格式和验收要求；把缺件放入 missingFields，把需要运营判断的风险标记为 needsHumanReview，不要把它当成发布任务。"
        },
        CurrentVersion);

    public string SystemPrompt { get; init; } = SystemPrompt;
    public IReadOnlyDictionary<string, string> PurposePrompts { get; init; } = PurposePrompts;
    public int Version { get; init; } = Version;

    /// <summary>
    /// The lookup has three steps. First it uses this set's own prompt, unless that prompt is
    /// missing or blank. Next it uses Default's prompt for the same purpose. Finally it uses
    /// Default's task_intake prompt. A null purpose is looked up as "" here and as "task_intake" in
    /// the defaults, so it resolves to the intake prompt. An unknown purpose such as "foo" also
    /// ends at task_intake.
    /// </summary>
    public string GetPurposePrompt(string? purpose)
    {
        return PurposePrompts.TryGetValue(purpose ?? string.Empty, out var prompt) && !string.IsNullOrWhiteSpace(prompt)
            ? prompt
            : Default.PurposePrompts.TryGetValue(purpose ?? "task_intake", out var defaultPrompt)
                ? defaultPrompt
                : Default.PurposePrompts["task_intake"];
    }

    /// <summary>
    /// The prompts are normalized first, so an outdated or partial set goes out as Default or as a
    /// merged set. The dictionary is copied, so the response does not share the record's instance.
    /// </summary>
    public static BusinessAgentPromptSetResponse ToResponse(BusinessAgentPromptSet prompts)
    {
        var normalized = Normalize(prompts);
        return new(normalized.SystemPrompt,
            new Dictionary<string, string>(normalized.PurposePrompts, StringComparer.OrdinalIgnoreCase),
            normalized.Version);
    }

    /// <summary>
    /// This method returns stored prompts in usable form. A null or outdated set becomes Default,
    /// which drops all of its customizations. Otherwise Default's purposes form the base and the
    /// stored ones overwrite them. Purposes absent from the stored set therefore still resolve, and
    /// the stored version number is kept.
    /// </summary>
    public static BusinessAgentPromptSet Normalize(BusinessAgentPromptSet? prompts)
    {
        if (prompts is null)
        {
            return Default;
        }

        if (prompts.Version < CurrentVersion)
        {
            return Default;
        }

        var purposes = new Dictionary<string, string>(Default.PurposePrompts, StringComparer.OrdinalIgnoreCase);
        // Stored values are not validated here. A blank one survives the merge, and
        // GetPurposePrompt later falls back past it to the default text.
        foreach (var pair in prompts.PurposePrompts ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
        {
            purposes[pair.Key] = pair.Value;
        }

        // A blank stored system prompt is replaced by the default one, so an empty system prompt
        // is never returned.
        return new(string.IsNullOrWhiteSpace(prompts.SystemPrompt) ? Default.SystemPrompt : prompts.SystemPrompt,
            purposes, prompts.Version);
    }

    /// <summary>
    /// This method applies an edit onto `previous`. A null request leaves the previous set
    /// unchanged, including its version.
    /// </summary>
    public static BusinessAgentPromptSet FromRequest(BusinessAgentPromptSetRequest? request, BusinessAgentPromptSet previous)
    {
        if (request is null)
        {
            return previous;
        }

        // A blank system prompt in the request means "keep the previous one". A blank purpose
        // prompt, by contrast, is rejected by NormalizePrompt.
        var system = string.IsNullOrWhiteSpace(request.SystemPrompt)
            ? previous.SystemPrompt
            : NormalizePrompt(request.SystemPrompt, "system");

        // The method starts from a case-insensitive copy of the previous purposes, so a request
        // that omits a purpose keeps its earlier text.
        var purposes = new Dictionary<string, string>(previous.PurposePrompts, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in request.PurposePrompts ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
        {
            // Only purposes known to Default can be set. The first unknown key throws before
            // anything is returned, so a request with one bad key changes nothing.
            if (!Default.PurposePrompts.ContainsKey(pair.Key))
            {
                throw new BusinessAgentConfigurationException($"不支持的提示词类型：{pair.Key}。");
            }

            purposes[pair.Key] = NormalizePrompt(pair.Value, pair.Key);
        }

        // The result is always stamped CurrentVersion, so Normalize will keep it rather than reset
        // it to Default.
        return new(system, purposes, CurrentVersion);
    }

    /// <summary>
    /// The value is trimmed first, then rejected if it is empty or longer than MaxPromptLength. The
    /// trimmed text is what gets stored. The name only appears in the exception message.
    /// </summary>
    private static string NormalizePrompt(string value, string name)
    {
        var prompt = value.Trim();
        if (prompt.Length == 0)
        {
            throw new BusinessAgentConfigurationException($"提示词「{name}」不能为空。");
        }

        if (prompt.Length > MaxPromptLength)
        {
            throw new BusinessAgentConfigurationException($"提示词「{name}」太长了。");
        }

        return prompt;
    }
}
