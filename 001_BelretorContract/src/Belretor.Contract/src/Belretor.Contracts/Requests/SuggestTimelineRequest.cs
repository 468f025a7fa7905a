/*
 * Both identifiers are optional and default to null when callers omit them.
 */
namespace Belretor.Domain.Contracts;

public sealed record SuggestTimelineRequest(Guid? BookId = null, Guid? ChapterId = null);
