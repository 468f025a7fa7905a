/*
 * Holds track identifiers in order; record equality compares the list object, not its contents.
 */
namespace Belretor.Domain.Contracts;

public sealed record ReorderTimelineTracksRequest(IReadOnlyList<Guid> TrackIds);
