/*
 * Defines immutable record shapes for desk talks and cast talks: list summaries, single messages,
 * full cast-talk state and the requests that send a question.
 */
using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

public sealed record CharacterDeskTalkSummaryDto(
    Guid Id,
    string Title,
    DateTimeOffset UpdatedAt,
    int MessageCount);

/// <summary>
/// TalkId defaults to null, so a caller can send a question without naming an existing talk.
/// </summary>
public sealed record SendCharacterDeskTalkRequest(string Question, Guid? TalkId = null);

public sealed record CharacterCastTalkMessageDto(
    Guid Id,
    string Role,
    string Body,
    DateTimeOffset CreatedAt,
    IReadOnlyList<CharacterCastAction>? CastActions = null);

/// <summary>
/// Omitted optional values default to Guid.Empty for Id, "New chat" for Title and null for
/// Characters.
/// </summary>
public sealed record CharacterCastTalkDto(
    Guid SeriesId,
    bool GrokConfigured,
    IReadOnlyList<CharacterCastTalkMessageDto> Messages,
    Guid Id = default,
    string Title = "New chat",
    IReadOnlyList<BibleEntryDto>? Characters = null);

public sealed record CharacterCastTalkSummaryDto(
    Guid Id,
    string Title,
    DateTimeOffset UpdatedAt,
    int MessageCount);

public sealed record SendCharacterCastTalkRequest(
    string Question,
    Guid? TalkId = null);
