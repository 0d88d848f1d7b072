/*
 * Decides, field by field, whether a task's stored value satisfies a requester's wanted value,
 * returning Matched, Partial, Mismatch or Unknown. BuildRules picks the field rules (key, label,
 * match kind, hard or soft) from a template or from a default set. ReadRequirement turns the JSON
 * requirement for a key into plain text, and Match sends that text and the task value to the
 * location, number-range, time-window or substring comparer for the rule's kind. Empty or
 * unparsable input on either side gives Unknown instead of Mismatch, so only a clear conflict
 * rejects a candidate. All shared state is read-only lookup tables, so calls are independent.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace BraneRen.Milanor.Application;

public sealed record TaskMatchEvaluation(
    bool Included,
    int Score,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> Gaps);

/// <summary>
/// 任务与需求的确定性精确匹配。所有字段裁决均为结构化运算，不经大模型；
/// 缺失字段视为证据不足倾向于保留候选，明确冲突才淘汰（对齐 spec §3.5）。
/// </summary>
public static class TaskMatching
{
    /// <summary>
    /// Includes full-width variants and '、', the joiner FlattenValue uses for arrays, so a
    /// flattened array splits back into its items here.
    /// </summary>
    private static readonly char[] TermSeparators = [' ', '\t', '\n', ',', '，', '、', '/', '／', '|', '·', ';', '；', '(', ')', '（', '）'];
    /// <summary>
    /// Longer suffixes come before the shorter ones they end with, so that a suffix like "自治区" is
    /// stripped whole instead of losing only its last character.
    /// </summary>
    private static readonly string[] PlaceSuffixes =
    [
        "特别行政区", "自治区", "自治州", "自治县", "街道办", "开发区", "高新区", "新区",
        "省", "市", "区", "县", "镇", "乡", "街道", "社区", "村", "路", "街", "号"
    ];
    /// <summary>
    /// Matched as case-insensitive substrings, so any requirement that merely contains one of these
    /// counts as virtual.
    /// </summary>
    private static readonly string[] VirtualPlaceMarkers = ["线上", "在线", "远程", "不限", "任意", "remote", "online"];
    /// <summary>
    /// Tried in this order. Only the spaced " - " is listed, so the hyphens inside "yyyy-MM-dd"
    /// dates never split a value. " 至 " is the joiner ReadObjectRange writes, so its output parses
    /// back here.
    /// </summary>
    private static readonly string[] RangeSeparators = ["至", "到", "~", "～", "—", "–", " - ", " to "];

    private static readonly FieldMatchRule ModalityRule = new(
        "modality", "任务方式", MatchKind.Enum, IsHard: true, Options: null);

    /// <summary>
    /// participant_count, goal and service are soft; every other default field is hard.
    /// </summary>
    private static readonly IReadOnlyList<FieldMatchRule> DefaultRules =
    [
        ModalityRule,
        new FieldMatchRule("location", "任务地点", MatchKind.Geo, IsHard: true, Options: null),
        new FieldMatchRule("time_window", "完成时间", MatchKind.TimeOverlap, IsHard: true, Options: null),
        new FieldMatchRule("participant_count", "参与人数", MatchKind.NumberRange, IsHard: false, Options: null),
        new FieldMatchRule("asset_kind", "素材类型", MatchKind.Enum, IsHard: true, Options: null),
        new FieldMatchRule("format", "文件格式", MatchKind.Enum, IsHard: true, Options: null),
        new FieldMatchRule("goal", "任务目标", MatchKind.Text, IsHard: false, Options: null),
        new FieldMatchRule("service", "工作内容", MatchKind.Text, IsHard: false, Options: null)
    ];

    /// <summary>按模板与方式派生规则；未知字段键按文本匹配兜底。</summary>
    public static IReadOnlyList<FieldMatchRule> BuildRules(
        BraneRen.Milanor.Contracts.TaskTemplateResponse? template,
        string modality)
    {
        if (template is null)
        {
            // With no template, the defaults are used, and location is dropped only when the
            // modality is exactly "online", ignoring case.
            return DefaultRules.Where(rule => !string.Equals(rule.Key, "location", StringComparison.OrdinalIgnoreCase) || !IsOnlineModality(modality)).ToArray();
        }

        // Only fields that are searchable, not sensitive and applicable to the modality become
        // rules. Hardness is "hard" only on a case-insensitive match of that word; any other value
        // makes the rule soft.
        var rules = template.Schema.Fields
            .Where(field => field.Searchable && !field.Sensitive)
            .Where(field => TaskTemplateValidation.IsApplicable(field, modality))
            .Select(field => new FieldMatchRule(
                field.Key,
                field.Label,
                KindOf(field.Matcher),
                IsHard: string.Equals(field.Hardness, "hard", StringComparison.OrdinalIgnoreCase),
                Options: field.Options))
            .ToList();

        // The modality rule is always present: it is appended when the template has no field keyed
        // "modality".
        if (!template.Schema.Fields.Any(field => string.Equals(field.Key, "modality", StringComparison.OrdinalIgnoreCase)))
        {
            rules.Add(ModalityRule);
        }

        return rules;
    }

    /// <summary>
    /// Case-sensitive; null or an unrecognised matcher falls back to Text.
    /// </summary>
    private static MatchKind KindOf(string? matcher) => matcher switch
    {
        "geo" => MatchKind.Geo,
        "number_range" => MatchKind.NumberRange,
        "time_overlap" => MatchKind.TimeOverlap,
        "enum" => MatchKind.Enum,
        _ => MatchKind.Text
    };

    /// <summary>按字段匹配类型与需求值裁决任务侧值。</summary>
    public static MatchOutcome Match(MatchKind kind, string? taskValue, string? searchValue)
    {
        // MatchKind.Enum has no branch of its own, so enum fields use substring matching through
        // MatchText.
        return kind switch
        {
            MatchKind.Geo => MatchLocation(taskValue, searchValue),
            MatchKind.NumberRange => MatchNumberRange(taskValue, searchValue),
            MatchKind.TimeOverlap => MatchTimeWindow(taskValue, searchValue),
            _ => MatchText(taskValue, searchValue)
        };
    }

    /// <summary>任务方式是否为线上。</summary>
    public static bool IsOnlineModality(string? modality)
        => string.Equals(modality, "online", StringComparison.OrdinalIgnoreCase);

    /// <summary>需求地点是否指向线上或不限（"线上任务""远程""不限"等）。</summary>
    public static bool IsVirtualPlace(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // For example, a requirement of "线上任务" contains "线上", so it is virtual.
        return VirtualPlaceMarkers.Any(marker => value.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 地点目标匹配：需求"广州市天河区"与任务"1319 广州市天河区..."匹配（任务包含需求），
    /// 任务是"广州市"而需求是"广州市天河区"则为证据不足，不同地点为明确冲突（spec §4.10）。
    /// </summary>
    public static MatchOutcome MatchLocation(string? taskLocation, string? searchLocation)
    {
        if (string.IsNullOrWhiteSpace(searchLocation))
        {
            return MatchOutcome.Unknown;
        }

        // "不限地点 / 线上任务" 这类需求不构成优先区域约束。
        if (IsVirtualPlace(searchLocation))
        {
            // Checked before the task side, so a virtual requirement matches even a task with no
            // location.
            return MatchOutcome.Matched;
        }

        if (string.IsNullOrWhiteSpace(taskLocation))
        {
            return MatchOutcome.Unknown;
        }

        var searchTerms = NormalizePlaceTerms(searchLocation);
        if (searchTerms.Count == 0)
        {
            return MatchOutcome.Unknown;
        }

        var taskTerms = NormalizePlaceTerms(taskLocation);
        // Task terms are joined without separators, so a requirement term can match across what
        // were separate task tokens.
        var taskText = string.Concat(taskTerms);

        // Example: requirement "广州市天河区" normalises to "广州市天河". Task "1319 广州市天河区..." gives "1319"
        // plus a term starting "广州市天河", and the joined text contains it, so the result is Matched.
        if (searchTerms.All(term => taskText.Contains(term, StringComparison.OrdinalIgnoreCase)))
        {
            return MatchOutcome.Matched;
        }

        // 任务地点范围更粗（市级）而需求更细（区级）：缺口已知，归入证据不足而非淘汰。
        if (taskTerms.Count > 0 && taskTerms.All(term => searchTerms.Any(search => search.Contains(term, StringComparison.OrdinalIgnoreCase))))
        {
            return MatchOutcome.Partial;
        }

        return MatchOutcome.Mismatch;
    }

    /// <summary>
    /// 数量目标：需求与任务均解析为区间（"至少 X" → [X,∞)，"至多 X" → [0,X]），
    /// 区间重叠即匹配（spec §4.10）。
    /// </summary>
    public static MatchOutcome MatchNumberRange(string? taskValue, string? searchValue)
    {
        if (string.IsNullOrWhiteSpace(searchValue))
        {
            return MatchOutcome.Unknown;
        }

        if (!TryParseNumberRange(searchValue, out var searchMinimum, out var searchMaximum))
        {
            return MatchOutcome.Unknown;
        }

        if (string.IsNullOrWhiteSpace(taskValue) || !TryParseNumberRange(taskValue, out var taskMinimum, out var taskMaximum))
        {
            return MatchOutcome.Unknown;
        }

        // Inclusive overlap. For example, requirement "至少 5" is [5, MaxValue] and task "3到8" is
        // [3, 8]: 8 >= 5 and MaxValue >= 3, so Matched. A task of "1到3" fails 3 >= 5 and gives
        // Mismatch.
        var overlaps = taskMaximum >= searchMinimum && searchMaximum >= taskMinimum;
        return overlaps ? MatchOutcome.Matched : MatchOutcome.Mismatch;
    }

    /// <summary>
    /// 任务完成时间与需求时间窗的区间相交匹配（spec §4.10）。
    /// </summary>
    public static MatchOutcome MatchTimeWindow(string? taskValue, string? searchValue)
    {
        if (string.IsNullOrWhiteSpace(searchValue))
        {
            return MatchOutcome.Unknown;
        }

        if (!TryParseTimeWindow(searchValue, out var searchStart, out var searchEnd))
        {
            return MatchOutcome.Unknown;
        }

        if (string.IsNullOrWhiteSpace(taskValue) || !TryParseTimeWindow(taskValue, out var taskStart, out var taskEnd))
        {
            return MatchOutcome.Unknown;
        }

        // Bounds are inclusive, so windows that only touch at one instant still match.
        var overlaps = taskStart <= searchEnd && searchStart <= taskEnd;
        return overlaps ? MatchOutcome.Matched : MatchOutcome.Mismatch;
    }

    /// <summary>
    /// 文本目标匹配：需求侧按空白与常见分隔符切分为候选，任务值包含任一候选即匹配
    /// （任务"校园摄影课"匹配需求"摄影 技能"）。匹配按普通子串处理，不做语义扩展。
    /// </summary>
    public static MatchOutcome MatchText(string? taskValue, string? searchValue)
    {
        if (string.IsNullOrWhiteSpace(searchValue))
        {
            return MatchOutcome.Unknown;
        }

        if (string.IsNullOrWhiteSpace(taskValue))
        {
            return MatchOutcome.Unknown;
        }

        var taskText = NormalizeForText(taskValue);
        var terms = SplitTerms(searchValue)
            .Select(NormalizeForText)
            .Where(term => term.Length > 0)
            .ToArray();

        if (terms.Length == 0)
        {
            return MatchOutcome.Unknown;
        }

        // Any single term is enough. Example: requirement "摄影 技能" splits into "摄影" and "技能", and
        // task "校园摄影课" contains "摄影", so Matched.
        var matched = terms.Any(term => taskText.Contains(term, StringComparison.OrdinalIgnoreCase));
        return matched ? MatchOutcome.Matched : MatchOutcome.Mismatch;
    }

    /// <summary>将需求文本切分为候选词。</summary>
    public static IReadOnlyList<string> SplitTerms(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        return value.Split(
            TermSeparators,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// 解析数值语义："至少/以上 a" → [a,MaxValue]；"至多/以下/不超过/以内 a" → [0,a]；
    /// 两个数取 [较小值,较大值]；单个数退化为 [a,a]。
    /// </summary>
    public static bool TryParseNumberRange(string? value, out double minimum, out double maximum)
    {
        // Defaults are written before returning false, so callers must check the result and not
        // the out values.
        minimum = 0;
        maximum = double.MaxValue;

        var numbers = ReadNumbers(value);
        if (numbers.Count == 0)
        {
            return false;
        }

        // At-least markers are checked before at-most markers, so text containing both is read as
        // a lower bound. Only the first number is used in either case.
        if (ContainsAny(value, "以上", "不少于", "至少", "最少", ">=", "≥"))
        {
            minimum = numbers[0];
            maximum = double.MaxValue;
            return true;
        }

        if (ContainsAny(value, "以下", "不超过", "至多", "最多", "以内", "不到", "<=", "≤"))
        {
            minimum = 0;
            maximum = numbers[0];
            return true;
        }

        // Two or more numbers without markers take the first two, in either order: "8-3" gives [3,
        // 8], because '-' is not a digit and separates the numbers.
        if (numbers.Count >= 2)
        {
            minimum = Math.Min(numbers[0], numbers[1]);
            maximum = Math.Max(numbers[0], numbers[1]);
            return true;
        }

        minimum = numbers[0];
        maximum = numbers[0];
        return true;
    }

    /// <summary>
    /// 解析时间窗。未携带时区的时间按约定时区解释，非 UTC 时按 UTC+8（spec §9.12）。
    /// 单个时刻视为零长度区间，仅日期按当日整天计算。
    /// </summary>
    public static bool TryParseTimeWindow(string? value, out DateTimeOffset start, out DateTimeOffset end, string timeZoneId = "Asia/Shanghai")
    {
        start = default;
        end = default;
        var normalized = value!.Trim();
        if (normalized.Length == 0)
        {
            return false;
        }

        foreach (var separator in RangeSeparators)
        {
            var index = normalized.IndexOf(separator, StringComparison.OrdinalIgnoreCase);
            // A separator at the very start or end of the text is skipped, so each side of a split
            // is non-empty.
            if (index <= 0 || index >= normalized.Length - separator.Length)
            {
                continue;
            }

            var left = normalized[..index];
            var right = normalized[(index + separator.Length)..];
            // The first separator whose two sides both parse wins. If none does, the whole text is
            // parsed below as a single moment.
            if (TryParseMoment(left, out var leftMoment, out _, timeZoneId)
                && TryParseMoment(right, out var rightMoment, out var rightDateOnly, timeZoneId))
            {
                // A date-only end is moved to the last tick of its day, so a range ending on a
                // plain date covers that whole day.
                if (rightDateOnly)
                {
                    rightMoment = rightMoment.AddDays(1).AddTicks(-1);
                }

                // Reversed bounds are swapped, so start <= end always holds on success.
                start = leftMoment <= rightMoment ? leftMoment : rightMoment;
                end = leftMoment <= rightMoment ? rightMoment : leftMoment;
                return true;
            }
        }

        if (!TryParseMoment(normalized, out var single, out var dateOnly, timeZoneId))
        {
            return false;
        }

        start = single;
        // A date-only single value covers its whole day; a value with a time is a zero-length
        // window.
        end = dateOnly ? single.AddDays(1).AddTicks(-1) : single;
        return true;
    }

    /// <summary>解析单个时间点：带时区信息按携带值解释，否则按约定时区。</summary>
    public static bool TryParseMoment(string? value, out DateTimeOffset moment, out bool dateOnly, string timeZoneId = "Asia/Shanghai")
    {
        moment = default;
        dateOnly = false;
        // Full-width punctuation is mapped to ASCII first, so the exact formats below also accept
        // full-width input.
        var text = NormalizeDigits(value!.Trim());
        if (text.Length == 0)
        {
            return false;
        }

        // Decided from the raw text before any parse: without ':' or '点' the value counts as
        // date-only.
        dateOnly = !text.Contains(':') && !text.Contains('点');
        // Any zone id other than exactly "UTC" gets a fixed +8 hour offset.
        var offset = timeZoneId == "UTC" ? TimeSpan.Zero : TimeSpan.FromHours(8);

        // Exact formats are tried first, then the month-day form, then the zh-CN culture parse,
        // which keeps any offset written in the text.
        var formats = new[]
        {
            "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm", "yyyy-MM-dd HH:mm:ss",
            "yyyy/M/d HH:mm", "yyyy/M/d H:mm", "yyyy/M/d HH:mm:ss",
            "yyyy.M.d HH:mm", "yyyy.M.d H:mm",
            "yyyy-MM-dd", "yyyy/M/d", "yyyy.M.d",
            "yyyy年M月d日 HH:mm", "yyyy年M月d日H:mm", "yyyy年M月d日"
        };

        if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var exact))
        {
            // The parsed wall time is given the chosen offset without conversion.
            moment = new DateTimeOffset(DateTime.SpecifyKind(exact, DateTimeKind.Unspecified), offset);
            return true;
        }

        if (TryParseMonthDay(text, out var monthDay))
        {
            moment = new DateTimeOffset(DateTime.SpecifyKind(monthDay, DateTimeKind.Unspecified), offset);
            return true;
        }

        if (DateTimeOffset.TryParse(text, CultureInfo.GetCultureInfo("zh-CN"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out var parsed))
        {
            moment = parsed;
            return true;
        }

        return false;
    }

    /// <summary>解析"N月N日 HH:mm"：月日表达会话口语常用形式，年份按当前年确定。</summary>
    private static bool TryParseMonthDay(string text, out DateTime value)
    {
        // 月必须严格位于日之前。
        value = default;
        var month = text.IndexOf('月');
        var day = text.IndexOf('日');
        if (month <= 0 || day <= month)
        {
            return false;
        }

        // Whatever follows '日' is an optional "HH:mm"; without two numeric pieces split on ':' the
        // time stays 00:00.
        var rest = text[(day + 1)..].Trim();
        if (!int.TryParse(text[..month].Trim(), out var monthValue)
            || !int.TryParse(text[(month + 1)..day].Trim(), out var dayValue))
        {
            return false;
        }

        var hour = 0;
        var minute = 0;
        if (rest.Length > 0)
        {
            var pieces = rest.TrimStart('日', ' ').Split(':', StringSplitOptions.TrimEntries);
            if (pieces.Length >= 2 && int.TryParse(pieces[0], out var hourValue) && int.TryParse(pieces[1], out var minuteValue))
            {
                hour = hourValue;
                minute = minuteValue;
            }
        }

        // The year is the current year as seen at UTC+8, whatever the zone passed to the caller.
        var year = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).Year;
        try
        {
            // An impossible date such as month 13 or day 31 in a 30-day month throws, and the
            // catch turns that into false.
            value = new DateTime(year, monthValue, dayValue, hour, minute, 0, DateTimeKind.Local);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// 自由文本匹配语料：<c>requirementsJson.{key}</c> 的值，数组/区间按自然语言展平。
    /// </summary>
    public static string? ReadRequirement(string? requirementsJson, string key)
    {
        if (string.IsNullOrWhiteSpace(requirementsJson))
        {
            return null;
        }

        try
        {
            // Only an object root is read; a malformed document is caught below and gives null.
            using var document = JsonDocument.Parse(requirementsJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !TryReadProperty(document.RootElement, key, out var element))
            {
                return null;
            }

            return FlattenValue(element);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>将需求值展平成自由文本语料（spec §4.10 需求侧语料构造）。</summary>
    public static string? FlattenValue(JsonElement element)
    {
        // Arrays are flattened recursively and joined with '、', skipping blank items. Objects
        // become "start 至 end" ranges, and any other kind gives null.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Array => string.Join(
                '、',
                element.EnumerateArray().Select(FlattenValue).Where(item => !string.IsNullOrWhiteSpace(item))),
            JsonValueKind.Object => ReadObjectRange(element),
            _ => null
        };
    }

    /// <summary>
    /// The key is compared case-insensitively and the first matching property wins.
    /// </summary>
    private static bool TryReadProperty(JsonElement element, string key, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private static string? ReadObjectRange(JsonElement element)
    {
        var start = ReadObjectValue(element, "start", "start_at", "starts_at", "from", "begin");
        var end = ReadObjectValue(element, "end", "end_at", "ends_at", "to", "finish");
        if (!string.IsNullOrWhiteSpace(start) && !string.IsNullOrWhiteSpace(end))
        {
            return start + " 至 " + end;
        }

        // With only one bound present, that bound alone is returned. ReadObjectValue gives null
        // for blank strings, so ?? picks the non-blank side.
        return start ?? end;
    }

    /// <summary>
    /// Keys are tried in the given order; only non-blank string values count.
    /// </summary>
    private static string? ReadObjectValue(JsonElement element, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (TryReadProperty(element, key, out var value)
                && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString()))
            {
                return value.GetString();
            }
        }

        return null;
    }

    private static IReadOnlyList<string> NormalizePlaceTerms(string value)
    {
        // Terms that become empty are dropped, and duplicates are removed ignoring case.
        return SplitTerms(value).Select(NormalizePlace)
            .Where(term => term.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// 剥离行政区划级联后缀，用于地点级别比较：广州市 → 广州，广州市天河区 → 广州市天河。
    /// </summary>
    public static string NormalizePlace(string? value)
    {
        var normalized = NormalizeForText(value);
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        var changed = true;
        // The suffix scan restarts after every strip, so stacked suffixes are removed one by one.
        // A term that is nothing but a suffix is kept, because stripping it would leave it empty.
        while (changed)
        {
            changed = false;
            foreach (var suffix in PlaceSuffixes)
            {
                if (normalized.Length > suffix.Length && normalized.EndsWith(suffix, StringComparison.Ordinal))
                {
                    normalized = normalized[..^suffix.Length];
                    changed = true;
                    break;
                }
            }
        }

        return normalized;
    }

    private static string NormalizeForText(string? value)
    {
        var result = new StringBuilder(value!.Length);
        foreach (var character in value.Trim())
        {
            // Whitespace, '-' and '·' are removed, so "摄 影" and "摄影" compare equal.
            if (char.IsWhiteSpace(character) || character == '-' || character == '\u00B7')
            {
                continue;
            }

            result.Append(character);
        }

        return result.ToString();
    }

    private static string NormalizeDigits(string value)
    {
        var result = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            result.Append(character switch
            {
                '．' => '.',
                '／' => '/',
                '－' => '-',
                '\u3000' => ' ',
                '：' => ':',
                _ => character
            });
        }

        return result.ToString();
    }

    private static List<double> ReadNumbers(string? value)
    {
        var numbers = new List<double>();
        var current = new StringBuilder();
        foreach (var character in value!)
        {
            // '.' is collected with the digits so decimals like "1.5" parse. A run that does not
            // parse, such as "..", is silently dropped.
            if (char.IsDigit(character) || character == '.')
            {
                current.Append(character);
                continue;
            }

            if (current.Length > 0)
            {
                if (double.TryParse(current.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                {
                    numbers.Add(number);
                }

                current.Clear();
            }
        }

        // Flushes a number that runs to the end of the text.
        if (current.Length > 0 && double.TryParse(current.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var tailing))
        {
            numbers.Add(tailing);
        }

        return numbers;
    }

    private static bool ContainsAny(string? value, params string[] markers)
        => markers.Any(marker => value!.Contains(marker, StringComparison.OrdinalIgnoreCase));
}
