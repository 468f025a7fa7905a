namespace Belretor.Domain.Entities;

/// <summary>
/// One turn of a <see cref="ChapterTalk"/> — an author message or a Belretor reply.
/// </summary>
public sealed class ChapterTalkMessage
{
    public Guid Id { get; init; }

    public Guid TalkId { get; init; }

    /// <summary>"user" or "assistant".</summary>
    public string Role { get; init; } = "user";

    /// <summary>The message turn — an author prompt or Belretor's reply.</summary>
    public required string Body { get; init; }

    /// <summary>The draft span the author had selected when they asked — null when nothing was.</summary>
    public string? SelectionExcerpt { get; init; }

    public int? SelectionStart { get; init; }

    public int? SelectionEnd { get; init; }

    /// <summary>Belretor's prose proposal on the turn, when the answer offered one — null when it didn't.</summary>
    public string? Suggestion { get; init; }

    /// <summary>The reply's remember/wiki actions. Null when none.</summary>
    public string? ActionsJson { get; init; }

    /// <summary>The reply's proposed edits — what the author sees and approves. Null when none.</summary>
    public string? EditsJson { get; init; }

    public DateTimeOffset CreatedAt { get; init; }
}
