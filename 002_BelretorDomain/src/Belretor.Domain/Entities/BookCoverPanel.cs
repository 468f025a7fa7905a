namespace Belretor.Domain.Entities;

/// <summary>Interior panel image for the Bind desk.</summary>
public sealed class BookCoverPanel
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid BookId { get; init; }
    public required string Panel { get; init; } // image1 image2 image3 authorphoto
    public required string Source { get; init; } // generated | uploaded
    public required string StorageKey { get; init; }
    public required string ContentType { get; init; }
    public string? Prompt { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
