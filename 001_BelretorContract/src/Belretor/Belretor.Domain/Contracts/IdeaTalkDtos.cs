/*
 * Immutable records carry idea-chat data and book-import results, with defaults so callers can
 * omit optional values, such as an Id of Guid.Empty, the title "New chat" and no board.
 */
using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

public sealed record IdeaTalkDto(
    Guid SeriesId,
    bool GrokConfigured,
    IReadOnlyList<IdeaTalkMessageDto> Messages,
    Guid Id = default,
    string Title = "New chat",
    IdeasBoardDto? Board = null);

public sealed record IdeaTalkSummaryDto(Guid Id, string Title, DateTimeOffset UpdatedAt, int MessageCount);

public sealed record SendIdeasTalkRequest(
    string Question,
    Guid? TalkId = null,
    Guid? BookId = null,
    Guid? CharacterId = null);

/// <summary>
/// AssetCount defaults to zero and both image fields to null, so a result with no image data can
/// leave them out.
/// </summary>
public sealed record ImportResultDto(
    Guid BookId,
    Guid SeriesId,
    string Title,
    int ChapterCount,
    int BibleCount,
    string Format,
    string Warning,
    int AssetCount = 0,
    Guid? LikelyCoverAssetId = null,
    string? ImageWarning = null);
