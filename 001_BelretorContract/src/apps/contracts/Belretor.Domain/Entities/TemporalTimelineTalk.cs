namespace Belretor.Domain.Entities;

/// <summary>
/// One saved chat with the assistant about a series' OWN narrative timeline
/// — a separate thread from <c>CharacterChat</c>'s per-character/event
/// stream. Title starts as <c>New chat</c>; the user's own rename always
/// wins. <see cref="MessageCount"/> is the server's real tally of stored
/// messages.
/// </summary>
public sealed class TimelineTalk
{
    public Guid Id { get; init; }
    public Guid SeriesId { get; init; }
    public Guid UserId { get; init; }

    /// <summary>Defaults to <c>New chat</c>.</summary>
    public string Title { get; init; } = "New chat";

    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>Server-tallied count of stored messages — the room's header
    /// reads this rather than counting the <see cref="Messages"/> projection,
    /// which alone would understate a longer conversation.</summary>
    public int MessageCount { get; init; }

    /// <summary>The room's visible window of messages in chronological
    /// order, never the whole <c>MessageCount</c> tally.</summary>
    public List<TimelineTalkMessage> Messages { get; } = [];
}

/// <summary>One turn in a <see cref="TimelineTalk"/> — <c>user</c> or
/// <c>assistant</c>. <see cref="ActionsJson"/> carries the assistant's own
/// proposed-or-applied structural changes for an assistant turn, the same
/// shape <c>CharacterChatMessage</c> already uses.</summary>
public sealed class TimelineTalkMessage
{
    public Guid Id { get; init; }
    public Guid TalkId { get; init; }
    public string Role { get; init; } = "user";
    public required string Body { get; init; }
    public string? ActionsJson { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
