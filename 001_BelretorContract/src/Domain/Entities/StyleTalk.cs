namespace Belretor.Domain.Entities;

public sealed class StyleTalk
{
    public Guid Id { get; init; }
    public Guid BookId { get; init; }
    public Guid UserId { get; init; }
    public string Title { get; init; } = "New chat";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    // Denormalised so the history list doesn't count rows per chat.
    public int MessageCount { get; init; }
    public List<StyleTalkMessage> Messages { get; } = new();
}

public sealed class StyleTalkMessage
{
    public Guid Id { get; init; }
    public Guid TalkId { get; init; }
    public string Role { get; init; } = "user"; // user | model
    public required string Body { get; init; }
    // The model's proposed edits ride with it, validated but unapplied, so a
    // reload restores the Apply buttons without a second model call.
    public string? ActionsJson { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
