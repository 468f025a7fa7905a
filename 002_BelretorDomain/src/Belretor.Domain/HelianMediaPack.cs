namespace Belretor.Domain;

/// <summary>One allowed Helian book read from the media pack.</summary>
public sealed record HelianMediaPackBook(
    string Folder,
    string Title,
    string DetailsMarkdown,
    string? PlotMarkdown,
    string? SummaryMarkdown,
    byte[]? CoverPng,
    byte[]? CoverJpg,
    IReadOnlyList<HelianMediaPackChapter> Chapters);

/// <summary>One chapter file of a Helian book.</summary>
public sealed record HelianMediaPackChapter(string RelativePath, string Title, string BodyMarkdown, string? ChapterType, int? Number);

/// <summary>Which Helian book folders the development pack may read: Book 0 and Book 1, never Book 2+.</summary>
public static class HelianMediaPackSeed
{
    public static readonly IReadOnlyList<string> AllowedBookFolders = ["book-0", "book-1"];
    public static readonly IReadOnlyList<string> ForbiddenBookFolders = ["book-2", "book-3"];
    public static readonly IReadOnlyList<string> ForbiddenSpoilers = ["Shepherd Awakening", "Book 2", "Book 3", "book-2"];
}
