/*
 * Carries event identifiers in an indexed read-only list, so their order is kept.
 */
namespace Belretor.Domain.Contracts;

public sealed record ReorderTimelineEventsRequest(IReadOnlyList<Guid> EventIds);
