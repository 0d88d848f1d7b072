namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

/// <summary>
/// What collecting one follow-up step gave: a usable answer (possibly empty for an optional step),
/// a required answer left empty, or an answer that does not fit the step's input type.
/// </summary>
public enum FollowUpStepResult
{
    Ok,
    Missing,
    Invalid
}
