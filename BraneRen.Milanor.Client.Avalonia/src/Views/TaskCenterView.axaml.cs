/*
 * Avalonia code-behind for a user control whose constructor only loads the layout defined in its
 * XAML markup.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class TaskCenterView : UserControl
{
    public TaskCenterView()
    {
        // Builds the control tree from the XAML; without this call the view renders empty.
        InitializeComponent();
    }
}
