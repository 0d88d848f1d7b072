/*
 * Avalonia user control whose visual layout is defined in its paired XAML markup.
 */
using Avalonia.Controls;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class SupplierDetailCardView : UserControl
{
    public SupplierDetailCardView()
    {
        // Builds the markup's controls, so named child controls exist only after this call.
        InitializeComponent();
    }
}
