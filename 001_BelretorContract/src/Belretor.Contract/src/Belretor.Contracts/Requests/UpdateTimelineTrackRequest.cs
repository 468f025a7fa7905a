/*
 * Only Title is required; every other member defaults to null when a caller leaves it out.
 */
namespace Belretor.Domain.Contracts;

public sealed record UpdateTimelineTrackRequest(
    string Title,
    string? Kind = null,
    string? Accent = null,
    Guid? ParentTrackId = null,
    Guid? BranchEventId = null,
    Guid? RejoinEventId = null,
    string? Note = null);
