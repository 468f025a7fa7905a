namespace Belretor.Domain;

/// What part of the manuscript a review covers. Full-book passes are the
/// supported product path; chapter and series remain valid in code.
public static class ReviewScopes
{
    public const string Chapter = "chapter";
    public const string Book = "book";

    public const string Series = "series";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        new[] { Chapter, Book, Series }, StringComparer.Ordinal);

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);
}
