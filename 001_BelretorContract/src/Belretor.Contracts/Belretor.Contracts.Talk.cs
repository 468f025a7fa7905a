using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

public sealed record ChapterTalkMessageDto(
    Guid Id,
    string Role,
    string Body,
    string? SelectionExcerpt,
    int? SelectionStart,
    int? SelectionEnd,
    string? Suggestion,
    DateTimeOffset CreatedAt,
    // Follow-up actions attached to the message; null when there are none.
    IReadOnlyList<ChatFollowUp>? Actions = null,
    // Edits applied to the chapter with this message; null when no edits were applied.
    IReadOnlyList<TalkEdit>? Edits = null);

public sealed record ChapterTalkDto(
    Guid ChapterId,
    bool GrokConfigured,
    IReadOnlyList<ChapterTalkMessageDto> Messages,
    // The conversation's id and title.
    Guid Id = default,
    string Title = "New chat");

/// <summary>Conversation list entry: one row per conversation with its latest activity.</summary>
public sealed record ChapterTalkSummaryDto(Guid Id, string Title, DateTimeOffset UpdatedAt, int MessageCount);

public sealed record TalkErrorDto(string Code, string Message);
