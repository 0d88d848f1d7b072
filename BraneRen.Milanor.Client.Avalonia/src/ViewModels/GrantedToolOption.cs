/*
 * Holds a tool's fixed name, description and scope, plus a selection flag whose changes go through
 * the base SetProperty.
 */
namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed class GrantedToolOption(string name, string description, string scope, bool selected) : ObservableObject
{
    /// <summary>
    /// Starts from the constructor's selected argument; after that only the IsSelected setter
    /// changes it.
    /// </summary>
    private bool isSelected = selected;

    public string Name { get; } = name;
    public string Description { get; } = description;
    public string Scope { get; } = scope;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
