namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

/// <summary>
/// Access state of the operations page. Checking is the state before and during every load.
/// </summary>
public enum OperationsPageState
{
    Checking,
    Allowed,
    Denied,
    Error
}
