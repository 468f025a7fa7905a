/*
 * IdeaTalk is a chat tied to a series, holding its IdeaTalkMessage items, each pointing back
 * through TalkId.
 */
namespace Belretor.Domain.Entities;

public sealed class IdeaTalk
{
    public Guid Id { get; init; }
    public Guid SeriesId { get; init; }
    public Guid UserId { get; init; }
    public string Title { get; init; } = "New chat";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// MessageCount is its own field; nothing here keeps it equal to Messages.Count.
    /// </summary>
    public int MessageCount { get; init; }
    /// <summary>
    /// Messages is get-only, so callers can add items but cannot replace the list.
    /// </summary>
    public List<IdeaTalkMessage> Messages { get; } = [];
}

public sealed class IdeaTalkMessage
{
    public Guid Id { get; init; }
    public Guid TalkId { get; init; }
    public string Role { get; init; } = "user";
    public required string Body { get; init; }
    public string? ActionsJson { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
