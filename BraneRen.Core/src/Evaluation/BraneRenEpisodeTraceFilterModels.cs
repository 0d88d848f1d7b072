/*
 * Parses a small trace filter language into validated clauses and tests episode trace records or
 * trace diagnostics against them. An expression has up to eight clauses of the form field,
 * operator, value, joined by && and never by ||. Parse runs the whole-string checks, then
 * SplitConjunctions, then the clause regex, Unquote and the per-field value and operator rules, in
 * that order. It passes the clauses to the private constructor, which builds a canonical string
 * and a SHA-256 fingerprint. Both Matches overloads need every clause to hold. Each clause reads
 * its field as a string and compares it as an integer, a timestamp or case-insensitive text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BraneRen.Core.Evaluation;

public sealed class BraneRenEpisodeTraceFilter
{
    /// <summary>
    /// Bounds that Parse enforces: the raw expression length in UTF-16 chars, the number of
    /// non-blank clauses, and each value's length after quotes are removed.
    /// </summary>
    public const int MaxExpressionLength = 2048;
    public const int MaxClauseCount = 8;
    public const int MaxValueLength = 256;

    /// <summary>
    /// One clause: a lowercase field name, an operator and a value that is double-quoted with
    /// backslash escapes, single-quoted, or a bare run with no whitespace or '&amp;'; the
    /// two-character operators come first so "&gt;=" is not read as "&gt;"; a match running past
    /// 100 ms throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex ClauseRegex = new(
        "^\\s*(?<field>[a-z_][a-z0-9_]*)\\s*(?<op>!=|>=|<=|=|~|>|<)\\s*" +
        "(?<value>\\\"(?:\\\\.|[^\\\"])*\\\"|'(?:\\\\.|[^'\\'])*'|[^\\s&]+)\\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Ordinal, so field names are case-sensitive; record and diagnostic fields share this one
    /// list, so a clause may name a field the matched object has no mapping for, and that field
    /// then reads as an empty string.
    /// </summary>
    private static readonly HashSet<string> AllowedFields = new(StringComparer.Ordinal)
    {
        "trace_id",
        "correlation_id",
        "parent_correlation_id",
        "session_id",
        "episode_id",
        "run_id",
        "sequence",
        "recorded_at",
        "event_type",
        "phase",
        "tool_name",
        "trace_kind",
        "status",
        "approved",
        "error",
        "detail",
        "node_id",
        "code",
        "severity",
        "path",
        "line_number",
        "message"
    };

    /// <summary>
    /// Canonical form joins clauses with no spaces and unquoted values, e.g. `status = "ok"
    /// &amp;&amp; sequence&gt;=3` becomes `status=ok&amp;&amp;sequence&gt;=3`; two spellings that
    /// parse to the same clauses therefore get the same lowercase 64-hex-digit fingerprint.
    /// </summary>
    private BraneRenEpisodeTraceFilter(string expression, IReadOnlyList<BraneRenTraceFilterClause> clauses)
    {
        Expression = expression;
        Clauses = clauses;
        CanonicalExpression = string.Join("&&", clauses.Select(FormatClause));
        Fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalExpression)))
            .ToLowerInvariant();
    }

    public string Expression { get; }

    public string CanonicalExpression { get; }

    public string Fingerprint { get; }

    public IReadOnlyList<BraneRenTraceFilterClause> Clauses { get; }

    /// <summary>
    /// Throws BraneRenTraceFilterParseException on the first rule a clause breaks; the returned
    /// filter keeps the raw expression alongside the parsed clauses.
    /// </summary>
    public static BraneRenEpisodeTraceFilter Parse(string? expression)
    {
        // A null or blank expression gives a filter with no clauses, and it matches everything
        // because All over an empty list is true.
        if (string.IsNullOrWhiteSpace(expression))
        {
            return new BraneRenEpisodeTraceFilter(string.Empty, []);
        }

        if (expression.Length > MaxExpressionLength)
        {
            throw new BraneRenTraceFilterParseException(
                $"Trace filter exceeds {MaxExpressionLength} characters.");
        }

        // These are checked on the whole string, so they are rejected even inside a quoted value.
        if (expression.Contains("||", StringComparison.Ordinal)
            || expression.Contains(';', StringComparison.Ordinal)
            || expression.Contains('\n', StringComparison.Ordinal)
            || expression.Contains('\r', StringComparison.Ordinal))
        {
            throw new BraneRenTraceFilterParseException(
                "Trace filter contains an unsupported operator or character.");
        }

        var rawClauses = SplitConjunctions(expression);
        // Counted after blank pieces are dropped, so "a=1&&" counts as one clause.
        if (rawClauses.Count is 0 or > MaxClauseCount)
        {
            throw new BraneRenTraceFilterParseException(
                $"Trace filter must contain between 1 and {MaxClauseCount} clauses.");
        }

        var clauses = new List<BraneRenTraceFilterClause>(rawClauses.Count);
        foreach (var raw in rawClauses)
        {
            var match = ClauseRegex.Match(raw);
            if (!match.Success)
            {
                throw new BraneRenTraceFilterParseException(
                    $"Invalid trace filter clause: '{raw}'.");
            }

            var field = match.Groups["field"].Value;
            if (!AllowedFields.Contains(field))
            {
                throw new BraneRenTraceFilterParseException(
                    $"Trace filter field '{field}' is not allowed.");
            }

            var op = ParseOperator(match.Groups["op"].Value);
            var value = Unquote(match.Groups["value"].Value);
            // Checked after unquoting, so a quoted empty value such as "" is rejected as well.
            if (value.Length == 0 || value.Length > MaxValueLength)
            {
                throw new BraneRenTraceFilterParseException(
                    "Trace filter values must be non-empty and bounded.");
            }

            var numeric = field is "sequence" or "line_number";
            if (numeric && !long.TryParse(
                    value,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out _))
            {
                throw new BraneRenTraceFilterParseException(
                    $"The {field} filter value must be an integer.");
            }

            if (field == "approved" && !bool.TryParse(value, out _))
            {
                throw new BraneRenTraceFilterParseException(
                    "The approved filter value must be true or false.");
            }

            // Together with the next check this leaves numeric fields and recorded_at with =, !=,
            // <, <=, > and >=, and every other field with =, != and ~ only.
            if ((numeric || field == "recorded_at") && op is BraneRenTraceFilterOperator.Contains)
            {
                throw new BraneRenTraceFilterParseException(
                    $"The {field} field does not support contains.");
            }

            if (!numeric && field != "recorded_at" && op is BraneRenTraceFilterOperator.GreaterThan
                    or BraneRenTraceFilterOperator.GreaterThanOrEqual
                    or BraneRenTraceFilterOperator.LessThan
                    or BraneRenTraceFilterOperator.LessThanOrEqual)
            {
                throw new BraneRenTraceFilterParseException(
                    $"The {field} field only supports equality and contains operators.");
            }

            clauses.Add(new BraneRenTraceFilterClause(field, op, value));
        }

        return new BraneRenEpisodeTraceFilter(expression, clauses);
    }

    /// <summary>
    /// True only when every clause holds for the record; clauses are checked in order and stop at
    /// the first that fails.
    /// </summary>
    public bool Matches(BraneRenEpisodeTraceRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return Clauses.All(clause => MatchesClause(record, clause));
    }

    public bool Matches(BraneRenEpisodeTraceDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        return Clauses.All(clause => MatchesDiagnosticClause(diagnostic, clause));
    }

    /// <summary>
    /// For sequence both sides are parsed as long, e.g. record sequence 5 against `sequence&gt;=3`
    /// gives CompareTo 1 and a match; if either side fails to parse the clause is false.
    /// </summary>
    private static bool MatchesClause(BraneRenEpisodeTraceRecord record, BraneRenTraceFilterClause clause)
    {
        var actual = GetValue(record, clause.Field);
        if (clause.Field == "sequence")
        {
            return long.TryParse(actual, NumberStyles.Integer, CultureInfo.InvariantCulture, out var left)
                && long.TryParse(clause.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var right)
                && Compare(left, right, clause.Operator);
        }

        // The clause value for recorded_at is not validated by Parse, so a value that does not
        // parse as a timestamp makes the clause false; the record time is written in round-trip
        // "O" form and read back before comparing.
        if (clause.Field == "recorded_at")
        {
            return DateTimeOffset.TryParse(
                    actual,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var left)
                && DateTimeOffset.TryParse(
                    clause.Value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var right)
                && Compare(left, right, clause.Operator);
        }

        return CompareText(actual, clause.Value, clause.Operator);
    }

    private static bool MatchesDiagnosticClause(
        BraneRenEpisodeTraceDiagnostic diagnostic,
        BraneRenTraceFilterClause clause)
    {
        // Fields other than these six read as an empty string, so an = clause on them fails and a
        // != clause matches.
        var actual = clause.Field switch
        {
            "code" => diagnostic.Code,
            "severity" => diagnostic.Severity.ToString(),
            "path" => diagnostic.Path,
            "line_number" => diagnostic.LineNumber.ToString(CultureInfo.InvariantCulture),
            "message" => diagnostic.Message,
            "trace_id" => diagnostic.TraceId ?? string.Empty,
            _ => string.Empty
        };

        if (clause.Field == "line_number")
        {
            return long.TryParse(actual, NumberStyles.Integer, CultureInfo.InvariantCulture, out var left)
                && long.TryParse(clause.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var right)
                && Compare(left, right, clause.Operator);
        }

        return CompareText(actual, clause.Value, clause.Operator);
    }

    private static string GetValue(BraneRenEpisodeTraceRecord record, string field)
    {
        // Null optional fields, and fields without a record mapping such as code or line_number,
        // read as an empty string; phase and approved come from their ToString forms.
        return field switch
        {
            "trace_id" => record.TraceId,
            "correlation_id" => record.CorrelationId,
            "parent_correlation_id" => record.ParentCorrelationId ?? string.Empty,
            "session_id" => record.SessionId,
            "episode_id" => record.EpisodeId,
            "run_id" => record.RunId,
            "sequence" => record.Sequence.ToString(CultureInfo.InvariantCulture),
            "recorded_at" => record.RecordedAt.ToString("O", CultureInfo.InvariantCulture),
            "event_type" => record.Event.EventType,
            "phase" => record.Event.Phase.ToString(),
            "tool_name" => record.Event.ToolName ?? string.Empty,
            "trace_kind" => record.Event.TraceKind ?? string.Empty,
            "status" => record.Event.LifecycleStatus ?? string.Empty,
            "approved" => record.Event.Approved?.ToString() ?? string.Empty,
            "error" => record.Event.ErrorMessage ?? string.Empty,
            "detail" => record.Event.Detail ?? string.Empty,
            "node_id" => record.Event.NodeId ?? string.Empty,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Case-insensitive, so the bool text "True" from an approved field equals the clause value
    /// "true"; range operators always give false here.
    /// </summary>
    private static bool CompareText(string actual, string expected, BraneRenTraceFilterOperator op)
    {
        var equal = string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        return op switch
        {
            BraneRenTraceFilterOperator.Equal => equal,
            BraneRenTraceFilterOperator.NotEqual => !equal,
            BraneRenTraceFilterOperator.Contains => actual.Contains(expected, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// Maps CompareTo's sign onto the operator; used for long sequence and line numbers and for
    /// DateTimeOffset instants.
    /// </summary>
    private static bool Compare<T>(T left, T right, BraneRenTraceFilterOperator op) where T : IComparable<T>
    {
        var comparison = left.CompareTo(right);
        return op switch
        {
            BraneRenTraceFilterOperator.Equal => comparison == 0,
            BraneRenTraceFilterOperator.NotEqual => comparison != 0,
            BraneRenTraceFilterOperator.GreaterThan => comparison > 0,
            BraneRenTraceFilterOperator.GreaterThanOrEqual => comparison >= 0,
            BraneRenTraceFilterOperator.LessThan => comparison < 0,
            BraneRenTraceFilterOperator.LessThanOrEqual => comparison <= 0,
            _ => false
        };
    }

    private static BraneRenTraceFilterOperator ParseOperator(string value)
    {
        return value switch
        {
            "=" => BraneRenTraceFilterOperator.Equal,
            "!=" => BraneRenTraceFilterOperator.NotEqual,
            "~" => BraneRenTraceFilterOperator.Contains,
            ">" => BraneRenTraceFilterOperator.GreaterThan,
            ">=" => BraneRenTraceFilterOperator.GreaterThanOrEqual,
            "<" => BraneRenTraceFilterOperator.LessThan,
            "<=" => BraneRenTraceFilterOperator.LessThanOrEqual,
            _ => throw new BraneRenTraceFilterParseException(
                $"Unsupported trace filter operator '{value}'.")
        };
    }

    /// <summary>
    /// Inverse of ParseOperator; the value is written without quotes or escapes, so `path="a b"`
    /// formats as `path=a b`.
    /// </summary>
    private static string FormatClause(BraneRenTraceFilterClause clause)
    {
        var op = clause.Operator switch
        {
            BraneRenTraceFilterOperator.Equal => "=",
            BraneRenTraceFilterOperator.NotEqual => "!=",
            BraneRenTraceFilterOperator.Contains => "~",
            BraneRenTraceFilterOperator.GreaterThan => ">",
            BraneRenTraceFilterOperator.GreaterThanOrEqual => ">=",
            BraneRenTraceFilterOperator.LessThan => "<",
            BraneRenTraceFilterOperator.LessThanOrEqual => "<=",
            _ => throw new ArgumentOutOfRangeException()
        };
        return $"{clause.Field}{op}{clause.Value}";
    }

    /// <summary>
    /// Strips one matching pair of outer quotes, then turns \" into " and \\ into \, so "a\"b"
    /// becomes a"b; bare values keep their backslashes.
    /// </summary>
    private static string Unquote(string value)
    {
        if (value.Length >= 2
            && ((value[0] == '"' && value[^1] == '"')
                || (value[0] == '\'' && value[^1] == '\'')))
        {
            return value[1..^1].Replace("\\\"", "\"", StringComparison.Ordinal)
                .Replace("\\\\", "\\", StringComparison.Ordinal);
        }

        return value;
    }

    /// <summary>
    /// Splits on &amp;&amp; that is outside quotes, e.g. `a="x&amp;&amp;y" &amp;&amp; b=1` yields
    /// `a="x&amp;&amp;y" ` and ` b=1`; the regex trims the spaces later.
    /// </summary>
    private static List<string> SplitConjunctions(string expression)
    {
        var pieces = new List<string>();
        var start = 0;
        var quote = '\0';
        for (var index = 0; index < expression.Length; index++)
        {
            var current = expression[index];
            // A quote preceded by a backslash does not toggle the state, and a quote of the other
            // kind inside a quoted run is ignored.
            if (current is '\'' or '"' && (index == 0 || expression[index - 1] != '\\'))
            {
                quote = quote == '\0' ? current : quote == current ? '\0' : quote;
            }

            if (quote == '\0' && current == '&' && index + 1 < expression.Length && expression[index + 1] == '&')
            {
                pieces.Add(expression[start..index]);
                index++;
                start = index + 1;
            }
        }

        if (quote != '\0')
        {
            throw new BraneRenTraceFilterParseException(
                "Trace filter contains an unterminated quoted value.");
        }

        pieces.Add(expression[start..]);
        // Blank pieces are dropped, so a leading, trailing or doubled && adds no clause.
        return pieces.Where(piece => !string.IsNullOrWhiteSpace(piece)).ToList();
    }
}

/// <summary>
/// Derives from ArgumentException, so callers that catch ArgumentException also catch filter
/// errors.
/// </summary>
public sealed class BraneRenTraceFilterParseException(string message) : ArgumentException(message);
