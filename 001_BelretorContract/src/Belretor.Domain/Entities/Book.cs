/*
 * Book and Series are init-only data shapes for a user's book and the series that groups books,
 * linked through Book.SeriesId, with UserId on both.
 */
namespace Belretor.Domain.Entities;

public sealed class Book
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }
    /// <summary>
    /// Title is required, so any object initializer that creates a Book must set it or compilation
    /// fails.
    /// </summary>
    public required string Title { get; init; }
    public string? Subtitle { get; init; }
    public int SortOrder { get; init; }
    /// <summary>
    /// Unless the initializer sets it, Status starts as the string "draft".
    /// </summary>
    public string Status { get; init; } = "draft";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    // Projection fields
    public int ChapterCount { get; init; }
    public int WordCount { get; init; }
    public string? SeriesTitle { get; init; }
    public string? SeriesKind { get; init; }
    public bool HasCover { get; init; }
    public string? CoverSource { get; init; }
    public string? IsbnEbook { get; init; }
    public string? IsbnPrint { get; init; }
}

public sealed class Series
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public required string Title { get; init; }
    public string? Synopsis { get; init; }
    /// <summary>
    /// Kind defaults to "series"; Book.SeriesKind is a separate nullable string that nothing here
    /// ties to this value.
    /// </summary>
    public string Kind { get; init; } = "series";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
