/*
 * Shows a window summarising a pending delivery, then closes with true when the user submits or
 * false when they cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

internal sealed partial class ConfirmTaskDeliveryDialog : Window
{
    public ConfirmTaskDeliveryDialog(AssignmentChoice assignment, decimal quantity, string content, string attachments)
    {
        // Runs first because it creates the named summary controls assigned below.
        InitializeComponent();
        AssignmentSummary.Text = $"接取单 {assignment.ShortId} · {assignment.Supplier} · 交付数量 {quantity}";
        DeliverySummary.Text = content;
        AttachmentSummary.Text = attachments;
    }

    /// <summary>
    /// The value given to Close becomes the dialog's result for any caller awaiting it.
    /// </summary>
    private void CancelDelivery(object? sender, RoutedEventArgs args) => Close(false);

    private void SubmitDelivery(object? sender, RoutedEventArgs args) => Close(true);
}
