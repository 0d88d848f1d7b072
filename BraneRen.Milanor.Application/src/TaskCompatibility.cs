/*
 * Names seven match kinds and four match outcomes: matched, partial, mismatch and unknown.
 */
namespace BraneRen.Milanor.Application;

public enum MatchKind
{
    Text,
    Enum,
    Geo,
    NumberRange,
    TimeOverlap,
    EnumSet,
    Tags
}

public enum MatchOutcome
{
    Matched,
    Partial,
    Mismatch,
    Unknown
}
