namespace Belretor.Domain.Entities;

/// <summary>
/// One conversation thread — a collaboration tool to plan, discover, or discuss the draft.
/// </summary>
public sealed class ChapterTalk
{
    public Guid Id { get; init; }

    /// <summary>The chapter the chat is anchored to.</summary>
    public Guid ChapterId { get; init; }

    public Guid UserId { get; init; }

    /// <summary>Thread name — just for humans and the sidebar; never context for the model.</summary>
    public string Title { get; init; } = "New chat";

    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Bumped on every turn — drives the sidebar's most-recent order.</summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>Author + assistant turns in the thread.</summary>
    public int MessageCount { get; init; }

    /// <summary>Turn history, oldest first. Empty for new chats and list queries.</summary>
    public List<ChapterTalkMessage> Messages { get; } = [];
}
