/*
 * Sealed, immutable records for timeline data: talk summaries, a question sent to a talk, an event
 * form draft, and simple id-and-title options, book bands and characters.
 */
namespace Belretor.Domain.Contracts;

public sealed record TimelineTalkSummaryDto(
    Guid Id,
    string Title,
    DateTimeOffset UpdatedAt,
    int MessageCount);

public sealed record SendTimelineTalkRequest(
    string Question,
    Guid? TalkId = null,
    Guid? BookId = null);

/// <summary>
/// Record equality compares CharacterIds by list reference, not by its contents, so two drafts
/// holding the same ids in separate lists are unequal.
/// </summary>
public sealed record TimelineEventFormDraft(
    string Title,
    string? Body = null,
    string? WhenLabel = null,
    Guid? BookId = null,
    Guid? ChapterId = null,
    Guid? PlotThreadId = null,
    Guid? PlaceEntryId = null,
    IReadOnlyList<Guid>? CharacterIds = null,
    Guid? TrackId = null,
    StoryDateDto? StoryStart = null,
    StoryDateDto? StoryEnd = null);

public sealed record TimelineOptionDto(Guid Id, string Title);

public sealed record TimelineBookBandDto(
    Guid Id,
    string Title,
    int SortOrder,
    int ChapterCount);

public sealed record TimelineCharacterDto(
    Guid Id,
    string Title);
