/*
 * Immutable records that freeze a local book, with its chapters, settings, fonts, cover and
 * images, into one snapshot for publishing. Byte arrays are copied when stored and again on each
 * read, so neither the caller's arrays nor returned arrays can change the snapshot. Lists are
 * copied into read-only wrappers when the snapshot is built.
 */
using System.Collections.ObjectModel;

namespace Belretor.Core.Library;

public sealed record LocalPublicationSnapshot
{
    private readonly byte[]? cover;
    private readonly IReadOnlyDictionary<string, byte[]> images;

    public LocalPublicationSnapshot(
        LocalBook Book,
        IReadOnlyList<LocalChapter> Chapters,
        LocalPublishingSettings Settings,
        IReadOnlyList<LocalPublishingFont> Fonts,
        byte[]? Cover,
        IReadOnlyDictionary<string, byte[]>? Images = null)
    {
        this.Book = Book;
        // Copying before wrapping means later edits to the caller's list do not show through.
        this.Chapters = Array.AsReadOnly(Chapters.ToArray());
        this.Settings = Settings;
        this.Fonts = Array.AsReadOnly(Fonts.ToArray());
        cover = Cover?.ToArray();
        // A null image map becomes empty, and keys compare ordinally, so "Cover.png" and
        // "cover.png" are separate entries.
        images = (Images ?? new Dictionary<string, byte[]>())
            .ToDictionary(x => x.Key, x => x.Value.ToArray(), StringComparer.Ordinal);
    }

    public LocalBook Book { get; }
    public IReadOnlyList<LocalChapter> Chapters { get; }
    public LocalPublishingSettings Settings { get; }
    public IReadOnlyList<LocalPublishingFont> Fonts { get; }
    /// <summary>
    /// Each read returns a new array, and a null cover stays null.
    /// </summary>
    public byte[]? Cover => cover?.ToArray();
    /// <summary>
    /// Every access rebuilds the map and copies every image, so reading this inside a loop repeats
    /// the full copy each time.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> Images =>
        new ReadOnlyDictionary<string, byte[]>(
            images.ToDictionary(x => x.Key, x => x.Value.ToArray(), StringComparer.Ordinal));
}

public sealed record LocalPublishingFont
{
    /// <summary>
    /// Record equality compares this array by reference, and each instance holds its own copy, so
    /// two fonts with identical bytes compare unequal.
    /// </summary>
    private readonly byte[] bytes;

    public string FileName { get; init; }
    public string Family { get; init; }
    public int Weight { get; init; }
    public bool Italic { get; init; }
    public string Format { get; init; }
    public byte[] Bytes
    {
        get => (byte[])bytes.Clone();
        // An object initializer or a with-expression that sets Bytes goes through here, so it also
        // rejects null and stores a copy.
        init => bytes = (value ?? throw new ArgumentNullException(nameof(value))).ToArray();
    }
    public string LicenceText { get; init; }
    public string Source { get; init; }

    public LocalPublishingFont(
        string FileName,
        string Family,
        int Weight,
        bool Italic,
        string Format,
        byte[] Bytes,
        string LicenceText,
        string Source)
    {
        this.FileName = FileName;
        this.Family = Family;
        this.Weight = Weight;
        this.Italic = Italic;
        this.Format = Format;
        bytes = (Bytes ?? throw new ArgumentNullException(nameof(Bytes))).ToArray();
        this.LicenceText = LicenceText;
        this.Source = Source;
    }
}

public sealed record LocalPublishingImage
{
    private readonly byte[] bytes;

    public string Path { get; init; }
    public string ContentType { get; init; }
    public byte[] Bytes
    {
        get => (byte[])bytes.Clone();
        init => bytes = (value ?? throw new ArgumentNullException(nameof(value))).ToArray();
    }

    public LocalPublishingImage(string Path, string ContentType, byte[] Bytes)
    {
        this.Path = Path;
        this.ContentType = ContentType;
        bytes = (Bytes ?? throw new ArgumentNullException(nameof(Bytes))).ToArray();
    }
}

public sealed record LocalPublishingSettings
{
    public string StyleJson { get; init; } = "{}";
    public string AuthorName { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Language { get; init; } = "en-GB";
    public string FrontMatterMarkdown { get; init; } = "";
    public string BackMatterMarkdown { get; init; } = "";
    /// <summary>
    /// The print variants have no default and may stay null, unlike the non-print strings above,
    /// which default to empty.
    /// </summary>
    public string? PrintFrontMatterMarkdown { get; init; }
    public string? PrintBackMatterMarkdown { get; init; }
    public bool IncludeContents { get; init; } = true;
    public bool? PrintIncludeContents { get; init; }
    public string ChapterMetadataJson { get; init; } = "{}";
}
