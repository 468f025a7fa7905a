using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

/// <summary>Calendar view of a story series.</summary>
public sealed record SeriesCalendarDto(
    Guid SeriesId,
    string Kind,
    string Title,
    string? EpochLabel,
    string? Note,
    IReadOnlyList<CalendarMonthDto> Months);

/// <summary>Replace the calendar definition of a series.</summary>
public sealed record UpdateSeriesCalendarRequest(
    string Kind,
    string Title,
    string? EpochLabel = null,
    string? Note = null,
    IReadOnlyList<CalendarMonthDto>? Months = null);

/// <summary>Story-chronology update for one chapter.</summary>
public sealed record UpdateChapterStoryRequest(
    StoryDateDto Start,
    StoryDateDto? End = null);

/// <summary>A Talk message. Messages may carry the timeline edits
/// that were applied.</summary>
public sealed record TimelineTalkMessageDto(
    Guid Id,
    string Role,
    string Body,
    DateTimeOffset CreatedAt,
    IReadOnlyList<TimelineTalkAction>? TimelineActions = null);

/// <summary>A Talk conversation for one story series.</summary>
/// <param name="Id">Conversation id; empty by default.</param>
/// <param name="Board">Timeline board of the conversation, if any.</param>
public sealed record TimelineTalkDto(
    Guid SeriesId,
    bool GrokConfigured,
    IReadOnlyList<TimelineTalkMessageDto> Messages,
    Guid Id = default,
    string Title = "New chat",
    SeriesTimelineDto? Board = null);
