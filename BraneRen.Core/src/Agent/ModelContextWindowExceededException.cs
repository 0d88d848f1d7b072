namespace BraneRen.Core.Agent;

/// <summary>
/// 上下文窗口超限异常。
///
/// 背景：AgentDiagnostics.ThrowOnFatalError 之前用裸 <see cref="InvalidOperationException"/>
/// 包装上下文超限错误，DialogAppend rescue 路径通过 ex.Message.Contains("context window")
/// 字符串嗅探识别，跨语言/SDK/官方文本兜底脆弱。现改为：
/// 1. 专属异常类型 → DialogAppend 用 <c>catch (ModelContextWindowExceededException)</c>
///    按 <see cref="ErrorCode"/> 精确识别，不再字符串嗅探；
/// 2. 同时也是合法的 InvalidOperationException（向后兼容既有 catch 路径）。
///
/// 编码判定仍由 AgentDiagnostics.IsContextWindowExceeded 完成（承载模型 5 + OpenAI 2 难码
/// + 文本回退）；判定结果决定是否 wrap 为本异常。
/// </summary>
public sealed class ModelContextWindowExceededException : InvalidOperationException
{
    /// <summary>稳定的错误码标识（供外部 / 测试按名识别）。</summary>
    public const string ErrorCode = "model_context_window_exceeded";

    /// <summary>
    /// Callers identify this case by catching the type, not by matching the message text; existing
    /// catch (InvalidOperationException) handlers still catch it.
    /// </summary>
    public ModelContextWindowExceededException(string message) : base(message) { }
}
