/*
 * Models a review and its notes: a Review carries optional series, book and chapter ids, a scope
 * of chapter or arc, chunk position and summary, and owns a list of ReviewNote entries.
 */
namespace Belretor.Domain.Entities;

public sealed class Review
{
    public Guid Id { get; init; }
    public Guid? SeriesId { get; init; }
    public Guid? BookId { get; init; }
    public Guid? ChapterId { get; init; }
    public string Scope { get; init; } = "chapter";   // chapter | arc
    public string? Agent { get; init; }
    public string Status { get; init; } = "complete";
    public int ChunkIndex { get; init; }
    public int ChunkTotal { get; init; }
    public string Summary { get; init; } = "";
    public string Progress { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Starts empty rather than null, so notes can be added or iterated without a check.
    /// </summary>
    public List<ReviewNote> Notes { get; init; } = new();
}

public sealed class ReviewNote
{
    public Guid Id { get; init; }
    public Guid ReviewId { get; init; }
    public Guid? ChapterId { get; init; }
    /// <summary>
    /// Both span ends are nullable, so a note may have no position in the chapter.
    /// </summary>
    public int? SpanStart { get; init; }
    public int? SpanEnd { get; init; }
    public string? Quote { get; init; }
    public required string Note { get; init; }
    public string? Suggestion { get; init; }
    public DateTimeOffset? AppliedAt { get; init; }
}
