/*
 * Immutable records carry review data: a review with its notes, one note's position in a chapter,
 * and the request that creates a review.
 */
namespace Belretor.Domain.Contracts;

public sealed record ReviewDto(Guid Id, Guid? SeriesId, Guid? BookId, Guid? ChapterId, string Agent, string Scope,
    string Status, string Summary, DateTimeOffset CreatedAt,
    IReadOnlyList<ReviewNoteDto> Notes, string Progress = "");

/// <summary>
/// Span bounds and ChapterId may be null; ChapterId defaults to null when omitted.
/// </summary>
public sealed record ReviewNoteDto(Guid Id, Guid ReviewId, int? SpanStart, int? SpanEnd, string Quote, string Note,
    string Suggestion, DateTimeOffset? AppliedAt, Guid? ChapterId = null);
/// <summary>
/// Unlike ReviewNoteDto, every field here is non-nullable.
/// </summary>
public sealed record ReviewNoteLocationDto(Guid NoteId, Guid ChapterId, int Start, int End);

public sealed record CreateReviewRequest(Guid? SeriesId, Guid? BookId, Guid? ChapterId, string Scope, string Agent);
