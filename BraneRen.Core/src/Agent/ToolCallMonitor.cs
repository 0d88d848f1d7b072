/*
 * Tracks tool invocations to flag repeated calls and runs of failures, and keeps per-tool advice
 * text. IsInLoop counts calls per tool-name-plus-argument key in a sliding time window and, once a
 * key reaches the threshold, flags the whole tool; RecordToolResult counts consecutive errors per
 * tool. GetLoopWarning and GetErrorWarning produce the messages to send back, and Reset clears all
 * four stores together.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;

namespace BraneRen.Core.Agent;

/// <summary>
/// 工具调用监控 — 检测死循环和连续错误
/// </summary>
public class ToolCallMonitor
{
    private readonly ILogger _logger;
    
    /// <summary>最大连续相同工具调用次数</summary>
    public int MaxIdenticalCalls { get; set; } = 3;
    
    /// <summary>滑动窗口大小（秒）</summary>
    public int SlidingWindowSeconds { get; set; } = 30;
    
    /// <summary>最大连续错误次数对同一工具</summary>
    public int MaxConsecutiveErrors { get; set; } = 3;
    
    /// <summary>
    /// Keyed by "toolName:argumentsHash" with ordinal, case-sensitive comparison; each list holds
    /// UTC call times and is locked while it is pruned and appended to.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<DateTime>> _recentCalls = new();
    private readonly ConcurrentDictionary<string, int> _consecutiveErrors = new();
    /// <summary>
    /// Tool names flagged by IsInLoop, compared ignoring case; an entry stays until Reset.
    /// </summary>
    private readonly HashSet<string> _toolsInLoop = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _toolSelectionAdvice = new();
    
    public ToolCallMonitor(ILogger? logger = null)
    {
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }
    
    /// <summary>
    /// 检查是否处于工具调用死循环
    /// </summary>
    /// <param name="toolName">工具名称</param>
    /// <param name="argumentsHash">参数哈希(用于区分不同的参数)</param>
    /// <returns>是否检测到死循环</returns>
    public bool IsInLoop(string toolName, string argumentsHash)
    {
        // 如果该工具已被标记为有死循环风险,直接返回
        if (_toolsInLoop.Contains(toolName))
        {
            // A flagged tool reports a loop for any arguments, without recording the call.
            return true;
        }
        
        var key = $"{toolName}:{argumentsHash}";
        var now = DateTime.UtcNow;
        
        // 清理过期的调用记录
        var recentCalls = _recentCalls.GetOrAdd(key, _ => new List<DateTime>());
        lock (recentCalls)
        {
            var cutoff = now.AddSeconds(-SlidingWindowSeconds);
            // Example with the defaults (3 calls, 30 s): calls at 0, 10 and 20 s make the third
            // return true; calls at 0, 10 and 45 s leave one entry, since pruning at 45 s removes
            // times before 15 s.
            recentCalls.RemoveAll(t => t < cutoff);
            
            // 添加当前调用
            recentCalls.Add(now);
            
            // 检查是否超过阈值
            if (recentCalls.Count >= MaxIdenticalCalls)
            {
                _toolsInLoop.Add(toolName);
                _logger.LogWarning(
                    "ToolCallMonitor: loop detected for '{Tool}' (key={Key}, {Count} identical calls in {Window}s)",
                    toolName, key, recentCalls.Count, SlidingWindowSeconds);
                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// 记录工具执行结果
    /// </summary>
    /// <param name="toolName">工具名称</param>
    /// <param name="isError">是否出错</param>
    /// <returns>若连续错误达到阈值返回 true</returns>
    public bool RecordToolResult(string toolName, bool isError)
    {
        if (isError)
        {
            // The count keeps rising past the threshold, so every further error also returns true
            // until a success removes the entry.
            var count = _consecutiveErrors.AddOrUpdate(toolName, 1, (_, c) => c + 1);
            if (count >= MaxConsecutiveErrors)
            {
                _logger.LogWarning(
                    "ToolCallMonitor: '{Tool}' has {Count} consecutive errors",
                    toolName, count);
                return true;
            }
        }
        else
        {
            _consecutiveErrors.TryRemove(toolName, out _);
        }
        return false;
    }
    
    /// <summary>
    /// 生成死循环警告消息
    /// </summary>
    public string GetLoopWarning(string toolName)
    {
        return $"⚠️ 检测到工具 '{toolName}' 被连续调用且无进展。请立即停止使用此工具，尝试以下方案之一：\n" +
               "- 换用其他可用工具\n" +
               "- 检查问题是否需要调用工具\n" +
               "- 直接根据已有信息回答用户";
    }
    
    /// <summary>
    /// 生成连续错误警告
    /// </summary>
    public string GetErrorWarning(string toolName)
    {
        // Reports the configured threshold, not the actual count, which can be higher.
        return $"⚠️ 工具 '{toolName}' 连续 {MaxConsecutiveErrors} 次执行失败。" +
               "请检查参数是否正确，或换用其他工具/方法。";
    }
    
    /// <summary>
    /// 记录错误的工具选择，用于生成工具选择建议
    /// </summary>
    /// <param name="toolName">被错误调用的工具名称</param>
    /// <param name="availableTools">当前可用的工具列表</param>
    /// <param name="context">执行上下文描述</param>
    public void RecordWrongToolChoice(string toolName, IReadOnlyList<string> availableTools, string? context = null)
    {
        var advice = GenerateToolSelectionAdvice(toolName, availableTools, context);
        // An empty or null tool list yields no advice and leaves any earlier advice for the tool
        // in place; otherwise the new advice replaces it.
        if (!string.IsNullOrEmpty(advice))
        {
            _toolSelectionAdvice[toolName] = advice;
            _logger.LogInformation("ToolCallMonitor: wrong tool '{Tool}' detected, generated advice", toolName);
        }
    }
    
    /// <summary>
    /// 获取已生成的工具选择建议
    /// </summary>
    public string? GetToolSelectionAdvice(string toolName)
    {
        return _toolSelectionAdvice.TryGetValue(toolName, out var advice) ? advice : null;
    }
    
    /// <summary>重置监控状态</summary>
    public void Reset()
    {
        _recentCalls.Clear();
        _consecutiveErrors.Clear();
        _toolsInLoop.Clear();
        _toolSelectionAdvice.Clear();
    }
    
    /// <summary>
    /// 常见参数模式的简单哈希，用于归类参数
    /// </summary>
    public static string ComputeArgHash(string? arguments)
    {
        // Not a digest: arguments are kept verbatim up to 100 characters, so two argument strings
        // that share their first 100 characters map to the same loop key.
        if (string.IsNullOrEmpty(arguments)) return "__empty__";
        // 取前 100 字符作为简单指纹
        if (arguments.Length <= 100) return arguments;
        return arguments[..100];
    }
    
    /// <summary>
    /// 根据可用工具列表生成工具选择建议
    /// </summary>
    private static string? GenerateToolSelectionAdvice(string toolName, IReadOnlyList<string> availableTools, string? context)
    {
        if (availableTools == null || availableTools.Count == 0) return null;
        
        var advice = new StringBuilder();
        advice.AppendLine($"工具 '{toolName}' 在当前场景下可能不适用。可考虑以下工具：");
        foreach (var tool in availableTools)
        {
            // Every available tool is listed, including the rejected one if it appears in the
            // list.
            advice.AppendLine($"- {tool}");
        }
        return advice.ToString();
    }
}
