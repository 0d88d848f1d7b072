/*
 * Keeps the ReAct loop's state in the inherited StateBag as strings, so it is stored with the
 * session rather than in fields. Counter properties parse their entry on each read and fall back
 * to 0. Writing zero or a negative value stores null. The flag stores "1" for true and null for
 * false. RuntimeState converts to and from RuntimeStateJson on every access. LastResponse is a
 * plain property outside the bag, while the helper methods at the end update several properties
 * through their setters.
 */
using Microsoft.Agents.AI;

namespace BraneRen.Core.Agent;

/// <summary>
/// ReAct 循环会话，继承 AgentSession，跨多次调用保持状态
/// </summary>
public class ReActSession : AgentSession
{
    /// <summary>
    /// Bag keys; renaming one leaves values already saved under the old key unread, so that field
    /// comes back as its default.
    /// </summary>
    private const string KeyIterationCount = "iterationCount";
    private const string KeyTotalInputTokens = "totalInputTokens";
    private const string KeyTotalOutputTokens = "totalOutputTokens";
    private const string KeyNodeTreeJson = "nodeTree";
    private const string KeySessionId = "sessionId";
    private const string KeyAbsoluteIterationCount = "absoluteIterationCount";
    private const string KeyPlanCreated = "planCreated";
    private const string KeyToolRoundCount = "toolRoundCount";
    private const string KeyRuntimeStateJson = "runtimeStateJson";
    private const string KeyResultText = "resultText";

    /// <summary>自上次 checkpoint 以来的迭代次数（重启后归零）。用于 checkpoint 周期和 forceComplete 限制。</summary>
    public int IterationCount
    {
        get
        {
            // A missing or unparsable entry reads as 0, so a fresh session starts at 0 without any
            // setup.
            return int.TryParse(StateBag.GetValue<string>(KeyIterationCount), out int v)
                ? v : 0;
        }
        set
        {
            // Non-positive values clear the entry by storing null, so setting -3 and reading back
            // yields 0.
            StateBag.SetValue(KeyIterationCount, value > 0 ? value.ToString() : null);
        }
    }

    /// <summary>跨 --resume 的绝对迭代次数，用于 MaxIterations 安全上限。</summary>
    public int AbsoluteIterationCount
    {
        get
        {
            return int.TryParse(StateBag.GetValue<string>(KeyAbsoluteIterationCount), out int v)
                ? v : 0;
        }
        set
        {
            StateBag.SetValue(KeyAbsoluteIterationCount, value > 0 ? value.ToString() : null);
        }
    }

    public int TotalInputTokens
    {
        get
        {
            return int.TryParse(StateBag.GetValue<string>(KeyTotalInputTokens), out int v)
                ? v : 0;
        }
        set
        {
            // If a sum wraps to a negative int, it is stored as null and then reads back as 0.
            StateBag.SetValue(KeyTotalInputTokens, value > 0 ? value.ToString() : null);
        }
    }

    public int TotalOutputTokens
    {
        get
        {
            return int.TryParse(StateBag.GetValue<string>(KeyTotalOutputTokens), out int v)
                ? v : 0;
        }
        set
        {
            StateBag.SetValue(KeyTotalOutputTokens, value > 0 ? value.ToString() : null);
        }
    }

    /// <summary>NodeTree 序列化 JSON，用于跨会话恢复</summary>
    public string? NodeTreeJson
    {
        get => StateBag.GetValue<string>(KeyNodeTreeJson);
        set => StateBag.SetValue(KeyNodeTreeJson, value);
    }

    /// <summary>ReActSession 自管理的会话 ID（null-value 透传）</summary>
    public string? SessionId
    {
        get => StateBag.GetValue<string>(KeySessionId);
        set => StateBag.SetValue(KeySessionId, value);
    }

    /// <summary>是否已创建过任务计划树（plan_task_tree 调用成功后设置）</summary>
    public bool PlanCreated
    {
        // Only the exact string "1" counts as true; assigning false removes the entry instead of
        // storing "0".
        get => StateBag.GetValue<string>(KeyPlanCreated) == "1";
        set => StateBag.SetValue(KeyPlanCreated, value ? "1" : null);
    }

    /// <summary>累计工具调用轮次（含直接调用工具的轮次）</summary>
    public int ToolRoundCount
    {
        get
        {
            return int.TryParse(StateBag.GetValue<string>(KeyToolRoundCount), out int v)
                ? v : 0;
        }
        set
        {
            StateBag.SetValue(KeyToolRoundCount, value > 0 ? value.ToString() : null);
        }
    }

    /// <summary>ReAct 运行态快照 JSON，用于与 Agent Framework session state 同量级持久化。</summary>
    public string? RuntimeStateJson
    {
        get => StateBag.GetValue<string>(KeyRuntimeStateJson);
        set => StateBag.SetValue(KeyRuntimeStateJson, value);
    }

    public AgentRunState RuntimeState
    {
        // Reads and deserializes the JSON on every get, so edits to the returned object are kept
        // only if the caller assigns it back through the setter.
        get => AgentRunState.Deserialize(RuntimeStateJson);
        set => RuntimeStateJson = value.Serialize();
    }

    /// <summary>最近一次完成运行的最终回复文本</summary>
    public string? ResultText
    {
        get => StateBag.GetValue<string>(KeyResultText);
        set => StateBag.SetValue(KeyResultText, value);
    }

    /// <summary>最近一次完成运行的回复（仅内存，不随会话序列化）</summary>
    public AgentResponse? LastResponse { get; private set; }

    /// <summary>记录运行的最终结果</summary>
    public void CompleteWithResult(AgentResponse response, string resultText)
    {
        // LastResponse is held in a property, not the state bag, so a session rebuilt from its bag
        // has ResultText but no LastResponse.
        LastResponse = response;
        ResultText = resultText;
    }

    /// <summary>递增迭代次数（同时递增总次数）</summary>
    public void IncrementIteration() { IterationCount++; AbsoluteIterationCount++; }

    /// <summary>递增工具调用轮次</summary>
    public void IncrementToolRound() => ToolRoundCount++;
}
