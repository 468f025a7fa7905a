/*
 * One chapter of a book, holding its markdown body, status, concurrency Etag and an optional
 * in-story date span with a sortable ordinal and a display label.
 */
namespace Belretor.Domain.Entities;

public sealed class Chapter
{
    public Guid Id { get; init; }
    public Guid BookId { get; init; }
    public int SortOrder { get; init; }
    /// <summary>
    /// Kind defaults to "numbered", and ChapterNumber is nullable, so a chapter can have no number.
    /// </summary>
    public string Kind { get; init; } = "numbered";
    public int? ChapterNumber { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Settable, while WordCount is init-only, so reassigning the body does not change WordCount on
    /// the same instance.
    /// </summary>
    public string BodyMarkdown { get; set; } = "";
    public int WordCount { get; init; }
    public string? StorageKey { get; set; }
    public string Status { get; init; } = "draft";
    /// <summary>The chapter's concurrency token.</summary>
    public Guid Etag { get; init; }
    /// <summary>
    /// Each date part is its own nullable field, so a start or end date can be stored with only
    /// some parts set.
    /// </summary>
    public int? StoryYear { get; init; }
    public int? StoryMonth { get; init; }
    public int? StoryDay { get; init; }
    public int? StoryEndYear { get; init; }
    public int? StoryEndMonth { get; init; }
    public int? StoryEndDay { get; init; }
    /// <summary>Comparable chronological ordering.</summary>
    public long? StoryOrdinal { get; init; }
    public long? StoryEndOrdinal { get; init; }
    /// <summary>A display label for the story date.</summary>
    public string? StoryLabel { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
