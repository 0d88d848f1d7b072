/*
 * Keeps the operations tab control on a visible tab while the view is on screen and its view model
 * allows access. Attaching, detaching and DataContext changes decide which view model's
 * PropertyChanged is subscribed. Attaching, a context change, or a change to PageState or
 * CanViewOperations queues a deferred check that reselects a tab.
 */
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class OperationsView : UserControl
{
    /// <summary>
    /// Remembered so the handler is removed from the same instance it was added to.
    /// </summary>
    private OperationsViewModel? observed;
    private bool attached;

    public OperationsView()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) =>
        {
            attached = true;
            ObserveModel();
            QueueSelectionCheck();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            attached = false;
            UnobserveModel();
        };
        DataContextChanged += (_, _) =>
        {
            if (attached)
            {
                ObserveModel();
                QueueSelectionCheck();
            }
        };
    }

    private void ObserveModel()
    {
        // Prevents attaching the handler twice to an unchanged context.
        if (ReferenceEquals(observed, DataContext))
        {
            return;
        }
        UnobserveModel();
        observed = DataContext as OperationsViewModel;
        if (observed is not null)
        {
            observed.PropertyChanged += ModelChanged;
        }
    }

    private void UnobserveModel()
    {
        if (observed is not null)
        {
            observed.PropertyChanged -= ModelChanged;
        }
        observed = null;
    }

    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(OperationsViewModel.PageState) or nameof(OperationsViewModel.CanViewOperations))
        {
            QueueSelectionCheck();
        }
    }

    private void QueueSelectionCheck()
    {
        // Posting lets pending binding updates settle, so tab visibility reflects the new state.
        Dispatcher.UIThread.Post(() =>
        {
            // Rechecked because the view may detach before the posted work runs.
            if (!attached || observed?.IsAccessAllowed != true)
            {
                return;
            }
            if (this.FindControl<TabControl>("OperationsTabs") is not { } tabs
                || (tabs.SelectedItem is TabItem selected
                && selected.IsVisible))
            {
                return;
            }
            // Picks the first visible tab, or null when none is visible.
            tabs.SelectedItem = tabs.Items.OfType<TabItem>().FirstOrDefault(item => item.IsVisible);
        });
    }
}
