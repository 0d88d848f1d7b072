/*
 * Code-behind for a delivery-record window, where buttons close it, reveal the rework form, or
 * fetch a delivery artifact. Fetching first checks that the artifact belongs to the bound view
 * model, then selects it. Unmanaged artifacts go to the model's link opener, while managed ones
 * are written to a path the user picks.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

internal sealed partial class TaskDeliveryRecordDialog : Window
{
    public TaskDeliveryRecordDialog()
    {
        InitializeComponent();
    }

    private void CloseRecord(object? sender, RoutedEventArgs args)
    {
        Close();
    }

    private void ShowRework(object? sender, RoutedEventArgs args)
    {
        ReworkForm.IsVisible = true;
        ReworkInput.Focus();
        ReworkInput.BringIntoView();
    }

    private async void DownloadDeliveryFile(object? sender, RoutedEventArgs args)
    {
        // Clicks whose CommandParameter is not an ArtifactChoice do nothing. The shell launch
        // opens the URI with the system's default handler and disposes the process handle at once.
        if (sender is Button { CommandParameter: ArtifactChoice artifact })
            await OpenDeliveryMaterialAsync(
                artifact, static link => Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true })?.Dispose());
    }

    internal async Task OpenDeliveryMaterialAsync(
        ArtifactChoice artifact, Action<Uri> launchBrowser)
    {
        // The match uses reference identity, so an equal but foreign artifact is ignored.
        if (DataContext is not TaskDetailViewModel model
            || !model.ReviewedFiles.Any(file => ReferenceEquals(file, artifact))) return;
        model.SelectedFile = artifact;
        try
        {
            if (!artifact.IsManagedFile)
            {
                model.OpenReviewedLink(artifact, launchBrowser);
                return;
            }
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "保存交付材料",
                SuggestedFileName = artifact.Value.Name ?? "delivery"
            });
            // The picker waits on the user, and if the window was rebound meanwhile, the save is
            // dropped.
            if (!ReferenceEquals(DataContext, model)) return;
            if (file?.TryGetLocalPath() is { } path)
                await model.SaveReviewedFileAsync(artifact, path);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception failure)
        {
            // Cancellation stays silent, and other failures show only while the same model is
            // bound.
            if (ReferenceEquals(DataContext, model))
                await model.ShowFileErrorAsync(failure.Message);
        }
    }
}
