/*
 * Code-behind for a settings view whose view model supplies configuration text. A routed handler
 * copies that text to the window's clipboard and reports success or failure back to the model.
 * Detaching the view from the visual tree tells the model to clear its configuration. Both paths
 * do nothing unless DataContext is an McpSettingsViewModel.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class McpSettingsView : UserControl
{
    public McpSettingsView()
    {
        InitializeComponent();
    }

    private async void CopyConfiguration(object? sender, RoutedEventArgs args)
    {
        if (DataContext is not McpSettingsViewModel model)
        {
            return;
        }

        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // A missing top level or clipboard counts as a failed copy rather than throwing.
            if (topLevel?.Clipboard is not IClipboard clipboard)
            {
                model.ReportCopyResult(succeeded: false);
                return;
            }

            await clipboard.SetValueAsync(DataFormat.Text, model.GetConfigurationForCopy());
            model.ReportCopyResult(succeeded: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or System.Runtime.InteropServices.ExternalException)
        {
            // Only these three exception types are reported as a failed copy; any other exception
            // propagates out of this handler.
            model.ReportCopyResult(succeeded: false);
        }
    }

    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs args)
    {
        if (DataContext is McpSettingsViewModel model)
        {
            // This runs each time the view leaves the visual tree, before the base handler.
            model.ClearConfiguration();
        }

        base.OnDetachedFromVisualTree(args);
    }
}
