/*
 * Keeps the notification page's rows and unread count in step with the server. Loading, marking
 * everything read and opening one entry each get a fresh feed of at most 50 entries from the
 * server, and Apply rebuilds the list from it. Each row carries a command that calls back into
 * OpenAsync with its own entry.
 */
using System.Collections.ObjectModel;
using BraneRen.Milanor.Client.Avalonia.Services;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

/// <summary>
/// The message page: the user's notification feed, read marks and the unread count the shell
/// shows on its navigation entry.
/// </summary>
public sealed class NotificationsViewModel : BusinessPageViewModel
{
    private const int FeedLimit = 50;
    private int _unreadCount;

    public NotificationsViewModel(MilanorApiClient client, IMilanorNavigator navigator)
        : base(client, navigator)
    {
        RefreshCommand = new(LoadAsync);
        // The server's answer to marking everything read replaces the list, and the success text
        // is passed along.
        MarkAllReadCommand = new(() => RunAsync(async () => Apply(await Client.MarkAllNotificationsReadAsync(Token)), "消息已全部标为已读。"));
    }

    public ObservableCollection<NotificationRow> Items { get; } = [];
    public bool HasItems => Items.Count > 0;
    public int UnreadCount { get => _unreadCount; private set => SetProperty(ref _unreadCount, value); }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand MarkAllReadCommand { get; }

    public Task LoadAsync() => RunAsync(async () => Apply(await Client.GetNotificationsAsync(FeedLimit, Token)));

    /// <summary>
    /// An unread entry is marked read first; an entry about a task then opens that task.
    /// </summary>
    private Task OpenAsync(NotificationResponse item) => RunAsync(async () =>
    {
        // Read entries skip the server call. The refreshed feed rebuilds the rows, but the
        // captured item still supplies the task id.
        if (!item.IsRead) Apply(await Client.MarkNotificationsReadAsync([item.Id], Token));
        // IsDisposed is checked again because the page may have closed during the await.
        if (!IsDisposed && item.TaskId is { } taskId) Navigator.OpenTaskDetail(taskId);
    });

    private void Apply(NotificationFeedResponse feed)
    {
        // A feed that arrives after the page closed is dropped.
        if (IsDisposed) return;
        // The rows are rebuilt rather than merged, and the unread count is taken from the server
        // rather than counted from the rows.
        Items.Clear();
        foreach (var item in feed.Items) Items.Add(new NotificationRow(item, OpenAsync));
        UnreadCount = feed.UnreadCount;
        // HasItems is computed, so its change is raised by hand after the rebuild.
        OnPropertyChanged(nameof(HasItems));
    }
}

public sealed class NotificationRow
{
    public NotificationRow(NotificationResponse item, Func<NotificationResponse, Task> open)
    {
        Item = item;
        OpenCommand = new AsyncRelayCommand(() => open(item));
    }

    public NotificationResponse Item { get; }
    public string Title => Item.Title;
    public string Body => Item.Body;
    public bool IsUnread => !Item.IsRead;
    /// <summary>
    /// The task title is appended only when it is non-blank.
    /// </summary>
    public string Meta => Display.Date(Item.OccurredAt) + (string.IsNullOrWhiteSpace(Item.TaskTitle) ? string.Empty : " · " + Item.TaskTitle);
    public string ActionText => Item.TaskId is null ? "标为已读" : "查看任务";
    /// <summary>
    /// A read entry without a task has nothing left to do, so it shows no action.
    /// </summary>
    public bool HasAction => !Item.IsRead || Item.TaskId is not null;
    public AsyncRelayCommand OpenCommand { get; }
}
