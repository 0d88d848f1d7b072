/*
 * A window for pairing a delegation on the task detail view model, either by reading text from the
 * clipboard or by typing it into an input box. When it opens, it takes the view model from
 * DataContext, clears the pairing text and subscribes to property and command changes. When it
 * closes, it unsubscribes and clears the text again. The busy state combines the running pairing
 * command with the dialog's own clipboard read, and it decides which controls are shown and
 * enabled. The dialog closes itself once the model reports that pairing is no longer needed.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

sealed partial class ManualBraneRenPairingDialog : Window
{
    private TaskDetailViewModel? _model;
    /// <summary>
    /// True only while an awaited clipboard read is pending; it blocks a second read and counts as
    /// busy.
    /// </summary>
    private bool _readingClipboard;

    public ManualBraneRenPairingDialog()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        _model = DataContext as TaskDetailViewModel;
        // If DataContext is not a TaskDetailViewModel, nothing is subscribed and the controls keep
        // their initial state.
        if (_model is null) return;
        _model.DelegationPairing = "";
        _model.PropertyChanged += OnModelChanged;
        _model.PairDelegationCommand.CanExecuteChanged += OnPairingCommandChanged;
        UpdatePairingControls();
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_model is not null)
        {
            _model.PropertyChanged -= OnModelChanged;
            _model.PairDelegationCommand.CanExecuteChanged -= OnPairingCommandChanged;
            _model.DelegationPairing = "";
            // Nulling the field lets a clipboard read that finishes after closing skip both the
            // model call and the control refresh.
            _model = null;
        }
        base.OnClosed(e);
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_model is null) return;
        if (e.PropertyName == nameof(TaskDetailViewModel.DelegationNeedsPairing)
            && !_model.DelegationNeedsPairing)
        {
            Close();
            return;
        }
        if (e.PropertyName == nameof(TaskDetailViewModel.DelegationNotice))
        {
            PairingFeedback.Text = _model.DelegationNotice;
            PairingFeedback.IsVisible = !string.IsNullOrWhiteSpace(_model.DelegationNotice);
        }
    }

    private void OnPairingCommandChanged(object? sender, System.EventArgs e) => UpdatePairingControls();

    private void UpdatePairingControls()
    {
        // The dialog is busy if either the pairing command is running or the clipboard is being
        // read.
        var busy = _model?.PairDelegationCommand.IsRunning == true || _readingClipboard;
        PairingActivity.IsVisible = busy;
        ClipboardConnect.IsEnabled = !busy && _model?.CanPairDelegation == true;
        InputModeButton.IsEnabled = !busy;
        PairingInput.IsEnabled = !busy;
        CloseButton.Content = busy ? "关闭" : "取消";
    }

    private void ToggleInputMode_Click(object? sender, RoutedEventArgs e)
    {
        var showInput = !PairingInput.IsVisible;
        PairingInput.IsVisible = showInput;
        ManualConnect.IsVisible = showInput;
        ClipboardConnect.IsVisible = !showInput;
        InputModeButton.Content = showInput ? "使用剪贴板连接" : "手动粘贴";
        if (showInput) PairingInput.Focus();
        else if (_model is not null) _model.DelegationPairing = "";
    }

    private async void ConnectFromClipboard_Click(object? sender, RoutedEventArgs e)
    {
        if (_readingClipboard || _model is not { CanPairDelegation: true } model) return;
        // The selected work id is captured before the await, so a result arriving after the dialog
        // closed or another work was selected is dropped.
        var workId = model.SelectedWork?.Value.Id;
        if (Clipboard is not { } clipboard)
        {
            model.ReportDelegationClipboardReadFailure();
            return;
        }
        _readingClipboard = true;
        UpdatePairingControls();
        try
        {
            try
            {
                var text = await clipboard.TryGetTextAsync();
                if (ReferenceEquals(model, _model)
                    && model.SelectedWork?.Value.Id == workId)
                {
                    model.ConnectDelegationWithClipboardText(text);
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException
                or System.IO.IOException or System.Runtime.InteropServices.ExternalException)
            {
                if (ReferenceEquals(model, _model)
                    && model.SelectedWork?.Value.Id == workId)
                {
                    model.ReportDelegationClipboardReadFailure();
                }
            }
        }
        finally
        {
            _readingClipboard = false;
            // After close, _model is null, so the controls are not refreshed.
            if (_model is not null) UpdatePairingControls();
        }
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();
}
