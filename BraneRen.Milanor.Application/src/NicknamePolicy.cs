/*
 * Normalizes and validates user nicknames with fixed rules. Validate normalizes its input first,
 * then applies its checks in order and returns the message of the first rule that fails. A null
 * result means the nickname is acceptable. Callers storing a nickname should store the Normalize
 * output, because validation is done on that form.
 */
using System.Text.RegularExpressions;

namespace BraneRen.Milanor.Application;

/// <summary>Shared deterministic nickname rules.</summary>
public sealed partial class NicknamePolicy : INicknamePolicy
{
    public const int MinLength = 2;
    public const int MaxLength = 16;

    /// <summary>
    /// Only CJK ideographs in this range, ASCII letters and digits, space, underscore, hyphen and
    /// the middle dot are allowed.
    /// </summary>
    [GeneratedRegex(@"^[\u4e00-\u9fa5A-Za-z0-9 _\-·]+$", RegexOptions.CultureInvariant)]
    private static partial Regex AllowedCharacters();

    [GeneratedRegex(@"[\u4e00-\u9fa5A-Za-z]", RegexOptions.CultureInvariant)]
    private static partial Regex HasLetterOrChinese();

    /// <summary>
    /// Matches five or more identical characters in a row. For example, "aaaaa" is rejected but
    /// "aaaa" is not.
    /// </summary>
    [GeneratedRegex(@"(.)\1{4,}", RegexOptions.CultureInvariant)]
    private static partial Regex RepeatedCharacters();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex MultiWhitespace();

    private static readonly string[] ReservedWords = ["共工", "官方", "管理员", "客服", "系统", "运营", "认证", "admin", "system", "official", "support", "service", "operator"];
    private static readonly string[] BlockedWords = ["诈骗", "博彩", "赌博", "色情", "裸聊", "约炮", "卖淫", "嫖娼", "毒品", "枪支", "代开发票", "办证", "刷单", "传销", "洗钱", "贷款", "套现", "加微信", "加qq", "微商", "代购", "私聊我", "傻逼", "操你", "妈的", "尼玛", "狗日", "贱人"];

    public string Normalize(string nickname)
    {
        // A null nickname becomes empty, so Validate reports it as missing instead of throwing.
        var trimmed = (nickname ?? string.Empty).Trim();
        // Tabs and newlines are also turned into a single space, so whitespace runs of any kind
        // pass the allowed-character check.
        return MultiWhitespace().Replace(trimmed, " ");
    }

    public string? Validate(string nickname)
    {
        var value = Normalize(nickname);
        if (value.Length == 0) return "请填写昵称。";
        // Length counts UTF-16 chars after normalization. For example, "a  b" normalizes to "a b",
        // which is 3 chars.
        if (value.Length is < MinLength or > MaxLength) return $"昵称需要 {MinLength} 到 {MaxLength} 个字符。";
        if (!AllowedCharacters().IsMatch(value)) return "昵称只能包含中文、字母、数字、空格、下划线和连字符。";
        if (!HasLetterOrChinese().IsMatch(value)) return "昵称里至少要有中文或字母。";
        if (RepeatedCharacters().IsMatch(value)) return "昵称里有太多重复字符，换一个吧。";
        // This is a case-insensitive substring test, so any nickname containing a reserved word is
        // rejected. For example, "Supportive" is rejected because it contains "support".
        if (ReservedWords.Any(word => value.Contains(word, StringComparison.OrdinalIgnoreCase)))
            return "昵称不能包含官方或平台相关字样。";
        if (BlockedWords.Any(word => value.Contains(word, StringComparison.OrdinalIgnoreCase)))
            return "昵称包含不合适的词，换一个吧。";
        return null;
    }
}
