/*
 * Code-behind whose constructor loads the supplier matches card's compiled markup through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class SupplierMatchesCardView : UserControl
{
    public SupplierMatchesCardView()
    {
        InitializeComponent();
    }
}
