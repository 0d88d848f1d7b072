/*
 * Code-behind for the task detail view: it resizes the sidebar cards when the sidebar height
 * changes, and it routes button clicks to pickers and dialogs that act on a TaskDetailViewModel.
 * Each handler first takes that model from DataContext and returns silently if it is absent or no
 * top-level window or storage provider is available. Async handlers check again after each picker
 * or dialog that DataContext is still the same model, because the view can be rebound while one is
 * open. File failures are reported through ShowFileErrorAsync, and picker cancellations are
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using BraneRen.Milanor.Client.Avalonia.Services;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class TaskDetailView : UserControl
{
    public TaskDetailView()
    {
        InitializeComponent();
    }

    private void OnSidebarSizeChanged(object? sender, SizeChangedEventArgs args)
    {
        if (!args.HeightChanged)
        {
            return;
        }
        var height = args.NewSize.Height;
        // The progress budget is capped at 145 or 28% of the height. For a 400-high sidebar with
        // RowSpacing 8: progressMax = min(145, 112) = 112 and versionMax = 400 − 112 − 16 = 272,
        // so the overview card gets min(220, 122.4) and the progress card gets min(310, 149.6).
        var progressMax = System.Math.Min(145d, height * 0.28);
        // Clamped at zero so a sidebar shorter than the progress budget plus spacing never
        // produces a negative MaxHeight.
        var versionMax = System.Math.Max(0d, height - progressMax - (2 * TaskSidebar.RowSpacing));
        TaskOverviewCard.MaxHeight = System.Math.Min(220d, versionMax * 0.45);
        TaskProgressCard.MaxHeight = System.Math.Min(310d, versionMax * 0.55);
    }

    private async void OpenManualDelegationPairing(object? sender, RoutedEventArgs args)
    {
        if (DataContext is not TaskDetailViewModel model || !model.CanPairDelegation ||
            TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }
        var dialog = new ManualBraneRenPairingDialog { DataContext = model };
        await dialog.ShowDialog(window);
    }


    private async void SaveDelegatedDraft(object? sender, RoutedEventArgs args)
    {
        if (DataContext is not TaskDetailViewModel model || TopLevel.GetTopLevel(this) is not { } top ||
            model.DelegatedDraftArtifact is not { } artifact)
        {
            return;
        }
        try
        {
            var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "保存行之成果供审阅",
                SuggestedFileName = artifact.Name
            });
            // A dismissed picker yields a null file, and an item without a local path yields null;
            // in both cases nothing is saved.
            if (file?.TryGetLocalPath() is { } path)
            {
                await model.SaveDelegatedDraftAsync(artifact, path);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            await model.ShowFileErrorAsync(error.Message);
        }
    }

    private async void AddDeliveryFile(object? sender, RoutedEventArgs args)
    {
        if (DataContext is not TaskDetailViewModel model || TopLevel.GetTopLevel(this) is not { } top)
        {
            return;
        }
        try
        {
            // The model decides when to run this picker callback; the callback's result is the
            // list of local paths to add.
            await model.AddDeliveryFilesAsync(async () =>
            {
                var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "选择交付文件",
                    AllowMultiple = true
                });
                // If the view was rebound while the picker was open, no files go to the old model;
                // OfType drops items whose local path is null.
                return DataContext == model
                    ? files.Select(file => file.TryGetLocalPath()).OfType<string>().ToArray()
                    : Array.Empty<string>();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // The error is shown only while this view still displays the model that failed.
            if (DataContext == model)
            {
                await model.ShowFileErrorAsync(error.Message);
            }
        }
    }

    private void RemoveDeliveryFile(object? sender, RoutedEventArgs args)
    {
        // Removal is ignored while the draft is not editable or a submission is running, so the
        // list cannot change under an in-flight submit.
        if (sender is not Button { CommandParameter: BraneRen.Milanor.Contracts.DeliveryArtifactRequest file }
            || DataContext is not TaskDetailViewModel model ||
            !model.CanEditDeliveryDraft || model.SubmitSelectedCommand.IsRunning)
        {
            return;
        }
        model.PendingArtifacts.Remove(file);
    }

    private async void ConfirmDelivery(object? sender, RoutedEventArgs args)
    {
        if (DataContext is not TaskDetailViewModel model || !model.CanConfirmDelivery ||
            model.SelectedWork is not { } assignment || TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }
        // An existing pending confirmation takes priority: its stored request supplies quantity,
        // content and file names instead of the editable draft.
        var pending = model.PendingDeliveryConfirmation;
        decimal quantity;
        // Only InvalidOperationException from parsing the draft quantity is reported; the dialog
        // is then not opened.
        try { quantity = pending?.Request.Quantity ?? model.ReadDeliveryUnits(); }
        catch (InvalidOperationException error) { await model.ShowFileErrorAsync(error.Message); return; }
        // These draft values are snapshotted so that they can be compared once the dialog closes.
        var revision = model.TaskRevision;
        var content = model.DeliveryContent;
        var rawQuantity = model.DeliveryQuantity;
        var files = model.PendingArtifacts.ToArray();
        var delegatedFile = model.DelegatedDraftArtifact;
        var fileSummary = pending is null ? model.PendingArtifactsSummary
            : string.Join("；", (pending.Request.Artifacts ?? Array.Empty<BraneRen.Milanor.Contracts.DeliveryArtifactRequest>())
                .Select(item => item.Name ?? item.Kind));
        var dialog = new ConfirmTaskDeliveryDialog(assignment, quantity,
            pending?.Request.Content ?? content, fileSummary);
        if (!await dialog.ShowDialog<bool>(window) || DataContext != model)
        {
            return;
        }
        // Submission is refused if the selected work or pending confirmation changed during the
        // dialog, or, for a fresh draft, if any snapshotted field differs, so the user never
        // submits something other than what they confirmed.
        if (model.SelectedWork?.Value.Id != assignment.Value.Id ||
            !ReferenceEquals(model.PendingDeliveryConfirmation, pending) ||
            (pending is null &&
             (model.TaskRevision != revision ||
              model.DeliveryContent != content ||
              model.DeliveryQuantity != rawQuantity ||
              !model.PendingArtifacts.SequenceEqual(files) ||
              model.DelegatedDraftArtifact != delegatedFile)))
        {
            await model.ShowFileErrorAsync("交付草稿或任务版本已更新，请重新核对后提交。");
            return;
        }
        model.SubmitSelectedCommand.Execute(null);
    }

    private async void OpenDeliveryRecord(object? sender, RoutedEventArgs args)
    {
        if (sender is not Button { CommandParameter: SubmissionChoice settlement }
            || DataContext is not TaskDetailViewModel model || !model.Submissions.Contains(settlement)
            || TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }
        // The chosen submission becomes the selection, and the review flag, rework reason and
        // status are reset before the record dialog opens on the same model.
        model.SelectedSubmission = settlement;
        model.Reviewed = false;
        model.ReworkReason = "";
        model.ClearDetailStatus();
        var dialog = new TaskDeliveryRecordDialog { DataContext = model };
        await dialog.ShowDialog(window);
    }
}
