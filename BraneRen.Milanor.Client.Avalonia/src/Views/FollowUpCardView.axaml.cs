/*
 * Avalonia user control whose constructor only calls InitializeComponent to build its
 * markup-defined content.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class FollowUpCardView : UserControl
{
    public FollowUpCardView()
    {
        InitializeComponent();
    }
}
