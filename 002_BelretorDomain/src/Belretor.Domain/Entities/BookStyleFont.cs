namespace Belretor.Domain.Entities;

/// <summary>One typeface attached to a book's style guide — Google family or uploaded file.</summary>
public sealed class BookStyleFont
{
    public Guid Id { get; init; }

    public Guid BookId { get; init; }

    /// <summary>Display name — family from Google or from the uploaded file.</summary>
    public string Family { get; init; } = "";

    /// <summary>"google" or "upload".</summary>
    public string Source { get; init; } = "google";

    /// <summary>Google family id; null for uploads.</summary>
    public string? GoogleFamily { get; init; }

    /// <summary>JSON list of font face entries.</summary>
    public string Faces { get; init; } = "[]";

    public DateTimeOffset CreatedAt { get; init; }
}
