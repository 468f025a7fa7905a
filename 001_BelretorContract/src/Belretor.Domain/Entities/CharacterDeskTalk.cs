namespace Belretor.Domain.Entities;

/// <summary>
/// One character-desk conversation, scoped per character bible entry and
/// user: a conversation metadata row, then its messages.
/// </summary>
public sealed class CharacterDeskTalk
{
    public Guid Id { get; init; }
    public Guid BibleEntryId { get; init; }
    public Guid UserId { get; init; }
    public string Title { get; init; } = "New chat";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    /// Messages when loaded.
    public List<CharacterDeskTalkMessage> Messages { get; } = new();

    /// Message count when loaded for a conversation list without hydrating every message row.
    public int MessageCount { get; init; }
}

/// <summary>
/// One message of a <see cref="CharacterDeskTalk"/>, with its action
/// breadcrumbs in <see cref="ActionsJson"/>.
/// </summary>
public sealed class CharacterDeskTalkMessage
{
    public Guid Id { get; init; }
    public Guid TalkId { get; init; }
    public string Role { get; init; } = "user";
    public required string Body { get; init; }
    public string? ActionsJson { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
