/*
 * Plot data for a series: cards inside threads, chapter choices carrying story-time fields, and
 * plot chats made up of messages.
 */
namespace Belretor.Domain.Entities;

public sealed class PlotCard
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }
    public Guid ThreadId { get; init; }
    public required string Title { get; init; }
    public string Body { get; init; } = "";
    /// <summary>
    /// ChapterId and BookId are optional, so a card need not be placed in a chapter or book.
    /// </summary>
    public Guid? ChapterId { get; init; }
    public Guid? BookId { get; init; }
    /// <summary>
    /// ChapterTitle and BookTitle are plain strings held beside the ids; nothing here checks that
    /// they match.
    /// </summary>
    public string? ChapterTitle { get; init; }
    public string? BookTitle { get; init; }
    public int SortOrder { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed class PlotChapterOption
{
    public Guid Id { get; init; }
    public Guid BookId { get; init; }
    public required string BookTitle { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Each year, month and day part is nullable on its own, so a date can be partial, such as year
    /// 12 with no month or day.
    /// </summary>
    public int? StoryYear { get; init; }
    public int? StoryMonth { get; init; }
    public int? StoryDay { get; init; }
    public int? StoryEndYear { get; init; }
    public int? StoryEndMonth { get; init; }
    public int? StoryEndDay { get; init; }
    /// <summary>
    /// The ordinals are long, not int, and may be null separately from the date parts.
    /// </summary>
    public long? StoryOrdinal { get; init; }
    public long? StoryEndOrdinal { get; init; }
    public string? StoryLabel { get; init; }
}

/// <summary>
/// PlotTalk has the same fields and defaults as IdeaTalk, including the "New chat" title.
/// </summary>
public sealed class PlotTalk
{
    public Guid Id { get; init; }
    public Guid SeriesId { get; init; }
    public Guid UserId { get; init; }
    public string Title { get; init; } = "New chat";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public int MessageCount { get; init; }
    /// <summary>
    /// Messages is get-only; items are added, not assigned.
    /// </summary>
    public List<PlotTalkMessage> Messages { get; } = [];
}

public sealed class PlotTalkMessage
{
    public Guid Id { get; init; }
    public Guid TalkId { get; init; }
    public string Role { get; init; } = "user";
    public required string Body { get; init; }
    public string? ActionsJson { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
