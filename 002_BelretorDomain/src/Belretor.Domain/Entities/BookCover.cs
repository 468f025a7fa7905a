namespace Belretor.Domain.Entities;

/// <summary>Front cover art — from the CoverImagine page or a manual upload.</summary>
public sealed class BookCover
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid BookId { get; init; }
    public required string Source { get; init; } // generated | uploaded
    public required string StorageKey { get; init; }
    public required string ContentType { get; init; }
    public string? Prompt { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
