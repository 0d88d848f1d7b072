/*
 * Marks the wallet view model visible while this view is in the visual tree: on attach and on each
 * DataContext change the previous model is hidden and the new one shown, and detaching hides it.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class WalletView : UserControl
{
    private ViewModels.WalletViewModel? _wallet;

    public WalletView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs args)
    {
        base.OnAttachedToVisualTree(args);
        DataContextChanged += OnWalletChanged;
        // The DataContext may already be set before subscribing, so this syncs it immediately.
        OnWalletChanged(this, EventArgs.Empty);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs args)
    {
        DataContextChanged -= OnWalletChanged;
        _wallet?.SetWalletVisible(false);
        _wallet = null;
        base.OnDetachedFromVisualTree(args);
    }

    private void OnWalletChanged(object? sender, EventArgs args)
    {
        // Hiding the old model first means this view keeps only one model visible.
        _wallet?.SetWalletVisible(false);
        _wallet = DataContext as ViewModels.WalletViewModel;
        _wallet?.SetWalletVisible(true);
    }
}
