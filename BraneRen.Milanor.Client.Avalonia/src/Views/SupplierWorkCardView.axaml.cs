/*
 * Avalonia user control whose constructor builds its view from the XAML markup.
 */
using Avalonia.Controls;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class SupplierWorkCardView : UserControl
{
    public SupplierWorkCardView()
    {
        InitializeComponent();
    }
}
