using System;
using System.Collections.Generic;

namespace BraneRen.Milanor.Contracts;

/// <summary>One entry in a user's feed, carrying the fields the screen needs, including
/// optionally the task's title.</summary>
public sealed record NotificationResponse(
    string Id,
    string Type,
    string Title,
    string Body,
    Guid? TaskId,
    string? TaskTitle,
    string? ActorId,
    DateTimeOffset OccurredAt,
    bool IsRead,
    string? Level = null);

/// <summary>
/// UnreadCount is set independently of Items; nothing in this record ties it to how many listed
/// entries have IsRead false.
/// </summary>
public sealed record NotificationFeedResponse(
    IReadOnlyList<NotificationResponse> Items,
    int UnreadCount);

public sealed record MarkNotificationsReadRequest(IReadOnlyList<string>? Ids);
