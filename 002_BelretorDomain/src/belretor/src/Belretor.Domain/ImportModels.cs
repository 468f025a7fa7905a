/*
 * Defines the immutable records that carry the result of an import: an ImportPlan bundles the
 * chapters, seed Bible entries, images and optional publishing metadata, and each Bible entry is
 * an ImportBibleEntry.
 */
namespace Belretor.Domain;

/// <summary>
/// Optional text fields default to empty strings rather than null, while Quotes, Profile and Place
/// stay null unless supplied.
/// </summary>
public sealed record ImportBibleEntry(string EntryType, string Title, string BodyMarkdown, string VoiceNotes,
    string Role = "", string Aliases = "", string Region = "", string Climate = "",
    IReadOnlyList<string>? Quotes = null, CharacterProfile? Profile = null, PlaceProfile? Place = null);

/// <summary>The parsed project plan: chapters plus seed Bible entries.</summary>
public sealed record ImportPlan(string Title, IReadOnlyList<ImportChapter> Chapters, IReadOnlyList<ImportBibleEntry> Bible, string Format, string Warning,
    IReadOnlyList<ImportImage>? Images, string? ImageWarning,
    string? IsbnEbook = null, string? IsbnPrint = null, string? AuthorBio = null,
    string? AuthorWebsite = null, byte[]? AuthorPhoto = null, string? AuthorPhotoContentType = null,
    ImportStyle? Style = null)
{
    /// <summary>
    /// Starts as an empty array and can be set only in an object initializer.
    /// </summary>
    public IReadOnlyList<int> PagesWithoutText { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Chains to the primary constructor with no images and a null image warning, so every later
    /// optional parameter keeps its default of null.
    /// </summary>
    public ImportPlan(string title, IReadOnlyList<ImportChapter> chapters, IReadOnlyList<ImportBibleEntry> bible, string format, string warning)
        : this(title, chapters, bible, format, warning, Array.Empty<ImportImage>(), null)
    {
    }
}
