namespace Belretor.Domain.Entities;

/// <summary>
/// One user's conversation about a series' whole cast: a conversation
/// metadata row, then its messages.
/// </summary>
public sealed class CharacterCastTalk
{
    public Guid Id { get; init; }
    public Guid SeriesId { get; init; }
    public Guid UserId { get; init; }
    public string Title { get; init; } = "New chat";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    /// Messages when loaded.
    public List<CharacterCastTalkMessage> Messages { get; } = new();

    /// Message count when loaded for a conversation list without hydrating every message row.
    public int MessageCount { get; init; }
}

/// <summary>
/// One message of a <see cref="CharacterCastTalk"/>, with its action
/// breadcrumbs in <see cref="ActionsJson"/>.
/// </summary>
public sealed class CharacterCastTalkMessage
{
    public Guid Id { get; init; }
    public Guid TalkId { get; init; }
    public string Role { get; init; } = "user";
    public required string Body { get; init; }
    public string? ActionsJson { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
