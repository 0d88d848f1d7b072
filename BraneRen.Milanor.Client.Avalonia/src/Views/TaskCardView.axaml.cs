/*
 * Code-behind for a task card that runs its view model's open-detail command when a tap lands
 * outside any button, text box or scroll bar.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using System.Linq;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class TaskCardView : UserControl
{
    public TaskCardView()
    {
        InitializeComponent();
    }

    private void OpenTaskDetailFromCard(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ViewModels.TaskCardViewModel viewModel) return;
        if (e.Source is not global::Avalonia.Visual sourceVisual) return;
        // Ancestors from the tapped visual up to, but excluding, the card raising the event.
        var controlsAboveCard = sourceVisual
            .GetSelfAndVisualAncestors()
            .TakeWhile(visual => visual != sender);
        var isInsideInteractiveChild = controlsAboveCard.Any(visual =>
            visual is Button or TextBox or global::Avalonia.Controls.Primitives.ScrollBar);
        // Taps on inner controls return unhandled, leaving them to those controls.
        if (isInsideInteractiveChild || !viewModel.OpenDetailCommand.CanExecute(null)) return;
        e.Handled = true;
        viewModel.OpenDetailCommand.Execute(null);
    }
}
