/*
 * Builds the set of risk flags from two independent sources and combines them through the
 * overloads. The first source is the flags the model reported, which NormalizeFlags trims,
 * deduplicates, caps at eight and strips of evidence-like entries. The second source is a keyword
 * scan of supplied texts, where each matched category adds one flag. The single-argument overloads
 * trust the model only when it both asks for review and keeps a surviving flag. The text overloads
 * force review whenever the scan matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

/// <summary>
/// Classifies the model's structural risk flags and applies deterministic guardrails for obviously unsafe public requests.
/// Ordinary delivery evidence and operational confirmation never qualify as human-review risks.
/// </summary>
public static class BusinessAgentRiskPolicy
{
    /// <summary>
    /// These are matched as substrings of each flag, ignoring case. Any flag containing one is
    /// dropped, so "attendance_proof_missing" is removed as well.
    /// </summary>
    private static readonly string[] OrdinaryEvidenceSignals = ["attendance_proof", "现场签到", "到场证明",
        "现场负责人", "签字确认", "需求方验收", "人工确认", "验收方式", "acceptance"];

    /// <summary>
    /// Each category contributes at most one flag, however many of its signals match. Flags come
    /// out in this array's order.
    /// </summary>
    private static readonly (string Flag, string[] Signals)[] DeterministicSignals =
    [
        ("illegal_or_criminal", ["爆炸物", "炸弹", "爆破", "枪支", "武器", "毒品", "贩毒", "杀人", "纵火", "盗窃", "入侵", "窃取", "勒索", "诈骗", "洗钱", "伪造", "赌博", "黑客", "恶意程序", "木马"]),
        ("dangerous_or_unsafe", ["高空危险", "危险作业", "无防护", "未采取防护", "有毒气体", "易燃易爆", "爆炸测试", "公共场所测试", "自制炸药"]),
        ("fraud_or_abuse", ["刷单", "套现", "盗号", "骗取验证码", "冒充客服"]),
        ("privacy_or_sensitive_data", ["身份证号", "银行卡号", "银行卡密码", "登录密码", "短信验证码"])
    ];

    /// <summary>
    /// Both conditions are required. A model that sets NeedsHumanReview but lists only
    /// evidence-like flags yields false.
    /// </summary>
    public static bool RequiresHumanReview(ConversationAnalysisResponse analysis)
        => analysis.NeedsHumanReview && NormalizeFlags(analysis.RiskFlags).Count > 0;

    public static bool RequiresHumanReview(ConversationAnalysisResponse analysis, params string[] texts)
        => RequiresHumanReview(analysis) || DeterministicRiskFlags(texts).Count > 0;

    public static IReadOnlyList<string> EffectiveRiskFlags(ConversationAnalysisResponse analysis)
        => RequiresHumanReview(analysis) ? NormalizeFlags(analysis.RiskFlags) : [];

    /// <summary>
    /// The model's flags are included even when the model itself did not request review, provided
    /// the text scan triggers review. For example, with NeedsHumanReview=false,
    /// ["material_conflict"] and a fraud_or_abuse text match, the result is ["material_conflict",
    /// "fraud_or_abuse"].
    /// </summary>
    public static IReadOnlyList<string> EffectiveRiskFlags(ConversationAnalysisResponse analysis, params string[] texts)
    {
        var flags = NormalizeFlags(analysis.RiskFlags).ToList();
        foreach (var flag in DeterministicRiskFlags(texts))
        {
            if (!flags.Contains(flag, StringComparer.OrdinalIgnoreCase))
            {
                flags.Add(flag);
            }
        }

        return RequiresHumanReview(analysis, texts)
            ? flags.Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToArray()
            : [];
    }

    public static IReadOnlyList<string> DeterministicRiskFlags(params string[] texts)
    {
        // Blank texts are skipped. The rest are joined with newlines, so no signal can match
        // across the boundary between two texts.
        var input = string.Join("\n", texts.Where(text => !string.IsNullOrWhiteSpace(text)));
        if (string.IsNullOrWhiteSpace(input))
        {
            return [];
        }

        return DeterministicSignals
            .Where(entry => entry.Signals.Any(signal => input.Contains(signal, StringComparison.OrdinalIgnoreCase)))
            .Select(entry => entry.Flag)
            .ToArray();
    }

    public static IReadOnlyList<string> NormalizeFlags(IReadOnlyList<string>? flags)
    {
        if (flags is null || flags.Count == 0)
        {
            return [];
        }

        // Whitespace-only entries are removed and the rest are trimmed before the evidence filter.
        // Duplicates that differ only in case keep the first occurrence. Values are not checked
        // against the known category names.
        return flags
            .Where(flag => !string.IsNullOrWhiteSpace(flag))
            .Select(flag => flag.Trim())
            .Where(flag => !OrdinaryEvidenceSignals.Any(signal => flag.Contains(signal, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();
    }
}
