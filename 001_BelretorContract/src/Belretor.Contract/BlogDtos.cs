namespace Belretor.Domain.Contracts;

/// <summary>A published blog post as a reader gets it.</summary>
public sealed record BlogPostDto(Guid Id, string Slug, string Title, string Description, string Body, DateTimeOffset? PublishedAt);

/// <summary>The blog assistant's answer: what the owner reads, and any fields it proposes. Nothing is saved from it.</summary>
public sealed class BlogAssistReply
{
    public required string Reply { get; init; }
    public string? Title { get; init; }
    public string? Slug { get; init; }
    public string? Description { get; init; }
    public IReadOnlyList<string>? Tags { get; init; }
    public string? Body { get; init; }
    public string? Insert { get; init; }
    public BlogHeroProposal? Hero { get; init; }
}
