namespace Belretor.Domain;

/// <summary>A single chapter's resolved manuscript for a review or pulse pass.</summary>
public sealed record ReviewChapterText(
    Guid Id, Guid BookId, string BookTitle, string Title, string Body, int SortOrder);
