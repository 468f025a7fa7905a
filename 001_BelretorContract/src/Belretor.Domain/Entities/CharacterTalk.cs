/*
 * One user's conversation with a single bible entry, plus its messages, each linked back through
 * TalkId.
 */
namespace Belretor.Domain.Entities;

public sealed class CharacterTalk
{
    public Guid Id { get; init; }
    public Guid BibleEntryId { get; init; }
    public Guid UserId { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// Get-only and initialized empty, so callers add messages to this list rather than replacing
    /// it.
    /// </summary>
    public List<CharacterTalkMessage> Messages { get; } = new();
}

public sealed class CharacterTalkMessage
{
    public Guid Id { get; init; }
    public Guid TalkId { get; init; }
    public string Role { get; init; } = "user";
    public required string Body { get; init; }
    /// <summary>
    /// Optional excerpt carried alongside a message, null when absent.
    /// </summary>
    public string? LineExcerpt { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
