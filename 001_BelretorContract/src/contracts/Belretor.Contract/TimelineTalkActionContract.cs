/*
 * Defines the status strings for timeline talk action rows and a record for one structured
 * timeline edit. Only the tool name is required; the status starts as pending and every other
 * field defaults to null.
 */
namespace Belretor.Domain;

/// <summary>
/// Lifecycle of a <c>timeline_talk_actions</c> row.
/// </summary>
public static class TimelineTalkActionStatuses
{
    /// <summary>
    /// A new TimelineTalkAction takes this status unless another is passed.
    /// </summary>
    public const string Pending = "pending";
    public const string Applied = "applied";
    public const string Failed = "failed";
}

/// <summary>
/// Structured timeline edits in Timeline Talk replies.
/// </summary>
public sealed record TimelineTalkAction(
    string Tool,
    string Status = TimelineTalkActionStatuses.Pending,
    Guid? EventId = null,
    string? Title = null,
    string? Body = null,
    string? WhenLabel = null,
    StoryDate? StoryStart = null,
    StoryDate? StoryEnd = null,
    Guid? BookId = null,
    string? BookTitle = null,
    Guid? ChapterId = null,
    string? ChapterTitle = null,
    string? PlotThreadTitle = null,
    string? PlaceTitle = null,
    string? TrackTitle = null,
    IReadOnlyList<string>? Characters = null,
    string? Summary = null);
