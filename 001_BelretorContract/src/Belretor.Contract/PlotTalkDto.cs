using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

public sealed record PlotTalkMessageDto(
    Guid Id,
    string Role,
    string Body,
    DateTimeOffset CreatedAt,
    IReadOnlyList<PlotTalkAction>? PlotActions = null);

/// <summary>One saved talk. <see cref="Grid"/> is the DB index/block/chapter grid
/// already in place for this thread.</summary>
public sealed record PlotTalkDto(
    Guid SeriesId,
    bool GrokConfigured,
    IReadOnlyList<PlotTalkMessageDto> Messages,
    Guid Id = default,
    string Title = "New chat",
    PlotGridDto? Grid = null);

public sealed record PlotTalkSummaryDto(
    Guid Id,
    string Title,
    DateTimeOffset UpdatedAt,
    int MessageCount);

public sealed record SendPlotTalkRequest(string Question, Guid? TalkId = null, Guid? BookId = null);

/// <summary>Book entry roll for plot talk: title, optional story start/end, and a display line.</summary>
public sealed record PlotChapterOptionDto(
    Guid Id,
    Guid BookId,
    string BookTitle,
    string Title,
    StoryDateDto? StoryStart = null,
    StoryDateDto? StoryEnd = null,
    string? StoryLabel = null,
    long? StoryOrdinal = null,
    long? StoryEndOrdinal = null);
