using Avalonia.Controls;

namespace BraneRen.Milanor.Client.Avalonia.Controls;

/// <summary>
/// A small rounded label. It uses the ContentControl template; its look comes from the Pill styles
/// in App.axaml (classes warm, green, mono).
/// </summary>
public class Pill : ContentControl
{
    protected override Type StyleKeyOverride => typeof(ContentControl);
}
