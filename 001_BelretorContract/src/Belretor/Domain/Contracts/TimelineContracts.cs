/*
 * Immutable request records, each with a required Title and optional fields that default to null
 * so callers can omit them; they only carry data.
 */
namespace Belretor.Domain.Contracts;

public sealed record CreateTimelineEventRequest(
    string Title,
    string? Body = null,
    string? WhenLabel = null,
    Guid? BookId = null,
    Guid? ChapterId = null,
    Guid? PlotThreadId = null,
    Guid? PlaceEntryId = null,
    IReadOnlyList<Guid>? CharacterIds = null,
    Guid? TrackId = null,
    string? Status = null,
    StoryDateDto? StoryStart = null,
    StoryDateDto? StoryEnd = null);

/// <summary>
/// Mirrors the create request's fields except Status, so an update cannot carry a status value.
/// </summary>
public sealed record UpdateTimelineEventRequest(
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

/// <summary>
/// ParentTrackId, BranchEventId and RejoinEventId are separate optional Guids, and nothing here
/// requires them to be set together.
/// </summary>
public sealed record CreateTimelineTrackRequest(
    string Title,
    string? Kind = null,
    string? Accent = null,
    Guid? ParentTrackId = null,
    Guid? BranchEventId = null,
    Guid? RejoinEventId = null,
    string? Note = null);
