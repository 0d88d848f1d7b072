/*
 * Code-behind whose constructor loads the card view's compiled markup through InitializeComponent.
 */
using Avalonia.Controls;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class AssistantTaskActionCardView : UserControl
{
    public AssistantTaskActionCardView()
    {
        InitializeComponent();
    }
}
