/*
 * Immutable records carry timeline suggestions to callers: a suggest call returns draft proposals,
 * and a stored suggestion lists its items with linked ids beside their display names.
 */
namespace Belretor.Domain.Contracts;

/// <summary>
/// Id, Status and Progress have defaults, so a result can carry only the Configured flag, a message
/// and proposals.
/// </summary>
public sealed record SuggestTimelineResultDto(
    bool Configured,
    string Message,
    IReadOnlyList<TimelineEventDraftDto> Proposals,
    Guid? Id = null,
    string Status = "",
    string Progress = "");

public sealed record TimelineSuggestionItemDto(
    Guid Id,
    string Status,
    string Title,
    string Body,
    string WhenLabel,
    Guid? BookId,
    Guid? ChapterId,
    string? ChapterTitle,
    Guid? PlotThreadId,
    string? PlotThreadTitle,
    Guid? PlaceEntryId,
    string? PlaceTitle,
    IReadOnlyList<Guid> CharacterIds,
    IReadOnlyList<string> CharacterNames);

public sealed record TimelineSuggestionDto(
    Guid Id,
    Guid SeriesId,
    Guid BookId,
    Guid? ChapterId,
    string Status,
    string? Summary,
    string? Progress,
    bool GrokConfigured,
    DateTimeOffset CreatedAt,
    IReadOnlyList<TimelineSuggestionItemDto> Items);
