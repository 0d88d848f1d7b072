/*
 * Code-behind whose constructor loads the notifications view's compiled markup through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class NotificationsView : UserControl
{
    public NotificationsView()
    {
        InitializeComponent();
    }
}
