/*
 * Lists, saves and deletes links between a timeline event and a book, stored as
 * "timeline-book-link" continuity records. Each public method runs its work through Within with
 * the caller's cancellation token. Saving checks the link, its series and book scope, that the
 * event still exists in the same series, and that the book is not already linked to that event,
 * then stores the link inside a transaction. Listing and the duplicate check both use
 * TimelineBookLinks.
 */
using Dapper;
using Belretor.Core.Library;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary
{
    public Task<IReadOnlyList<LocalTimelineBookLink>> ListTimelineBookLinksAsync(Guid timelineEventId, CancellationToken cancellationToken = default) =>
        Within(() => TimelineBookLinks(timelineEventId), cancellationToken);

    /// <summary>Links one more book to a saved event of its series; each book is linked once.</summary>
    public Task<LocalTimelineBookLink> SaveTimelineBookLinkAsync(LocalTimelineBookLink link, CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            LocalContinuityRules.Validate(link);
            ValidateContinuityScope(link.SeriesId, link.BookId);
            // A missing event gives null, which never equals the link's series, so a deleted event
            // is refused the same way as one from another series.
            if (FindContinuity<LocalTimelineEvent>("timeline-event", link.TimelineEventId)?.SeriesId != link.SeriesId)
                throw new InvalidDataException("That event was removed or belongs to another series. Reopen the timeline before linking.");
            // The link's own Id is skipped, so saving an existing link again is not counted as a
            // duplicate of itself.
            if (TimelineBookLinks(link.TimelineEventId).Any(l => l.BookId == link.BookId && l.Id != link.Id))
                throw new InvalidDataException("That book is already linked to this event.");
            using var transaction = db.BeginTransaction();
            var stored = StoreContinuity(link, transaction);
            transaction.Commit();
            return stored;
        }, cancellationToken);

    /// <summary>
    /// The delete yields true only so that the lambda has a result to hand to Within.
    /// </summary>
    public Task DeleteTimelineBookLinkAsync(Guid id, long expectedRevision, CancellationToken cancellationToken = default) =>
        Within(() => { DeleteContinuity("timeline-book-link", id, expectedRevision); return true; }, cancellationToken);

    /// <summary>
    /// Reads every link payload in id order and filters by event after deserialising, so the order
    /// is stable.
    /// </summary>
    private IReadOnlyList<LocalTimelineBookLink> TimelineBookLinks(Guid timelineEventId) =>
        db.Query<string>("SELECT payload FROM continuity_records WHERE kind='timeline-book-link' ORDER BY id")
            .Select(ReadContinuity<LocalTimelineBookLink>).Where(l => l.TimelineEventId == timelineEventId).ToArray();
}
