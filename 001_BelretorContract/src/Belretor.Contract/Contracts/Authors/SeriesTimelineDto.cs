/*
 * Immutable records for a series timeline: one payload that bundles events, book bands, chapter,
 * character, place and thread options, and tracks that can branch from and rejoin events.
 */
using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts
{
    /// <summary>
    /// Nullable ids mark optional links to a parent track and to branch and rejoin events.
    /// </summary>
    public sealed record TimelineTrackDto
    (
        Guid Id,
        string Title,
        string Kind,
        string Accent,
        Guid? ParentTrackId,
        string ParentTrackTitle,
        Guid? BranchEventId,
        string BranchEventTitle,
        Guid? RejoinEventId,
        string RejoinEventTitle,
        string Note,
        int SortOrder
    );

    /// <summary>
    /// Calendar defaults to null, so callers may leave it out; BookId is also nullable.
    /// </summary>
    public sealed record SeriesTimelineDto
    (
        Guid SeriesId,
        Guid? BookId,
        IReadOnlyList<TimelineEventDto> Events,
        IReadOnlyList<TimelineBookBandDto> Books,
        IReadOnlyList<PlotChapterOptionDto> Chapters,
        IReadOnlyList<TimelineOptionDto> Characters,
        IReadOnlyList<TimelineOptionDto> Places,
        IReadOnlyList<TimelineOptionDto> Threads,
        IReadOnlyList<TimelineTrackDto> Tracks,
        SeriesCalendarDto Calendar = null
    );
}
