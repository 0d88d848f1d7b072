/*
 * Code-behind whose constructor loads the task picker's compiled markup through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class AssistantTaskPickerView : UserControl
{
    public AssistantTaskPickerView()
    {
        InitializeComponent();
    }
}
