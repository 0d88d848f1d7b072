/*
 * Keeps the assistant's message list scrolled to the newest entry. When the data context becomes
 * an AssistantViewModel, the view subscribes to its Messages collection, and every change queues a
 * scroll to the end of MessagesScroll.
 */
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

public partial class AssistantView : UserControl
{
    /// <summary>
    /// Kept so the handler can be detached when the data context changes.
    /// </summary>
    private INotifyCollectionChanged? _messages;

    public AssistantView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Detach from the previous collection first, so an old view model no longer triggers
        // scrolls.
        if (_messages is not null)
        {
            _messages.CollectionChanged -= OnMessagesChanged;
            _messages = null;
        }
        if (DataContext is AssistantViewModel vm)
        {
            _messages = vm.Messages;
            _messages.CollectionChanged += OnMessagesChanged;
        }
    }

    // 消息集合变化 → 自动滚到底，使回复滚动显示。
    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        Dispatcher.UIThread.Post(ScrollToLatest, DispatcherPriority.Background);

    /// <summary>
    /// Does nothing if no ScrollViewer named MessagesScroll is found.
    /// </summary>
    private void ScrollToLatest() => this.FindControl<ScrollViewer>("MessagesScroll")?.ScrollToEnd();
}
