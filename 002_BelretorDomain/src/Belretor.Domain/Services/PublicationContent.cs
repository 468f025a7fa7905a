using System;
using System.Collections.Generic;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Everything the reader and the exporters need to render one book on one device, already assembled from the
/// box stack: the style that decides the look and the sizes, the chapters tagged with the sections their parts
/// belong to, the fonts, the front and back matter, and the bytes of any picture the chapters point at. Nothing
/// in the domain reads a device width or a filesystem path, which is why the renderer and each exporter can run
/// unchanged on a phone, a computer, and a headset.
/// </summary>
public sealed record PublicationContent
{
    /// <summary>The resolved style: what decides mode, theme, size and the sections list.</summary>
    public BookStyle Style { get; init; } = new();

    /// <summary>The exported file's name, e.g. "My Book".</summary>
    public string Title { get; init; } = "Untitled";

    /// <summary>Optional one-line subtitle streamed under the title where the renderer draws one.</summary>
    public string Subtitle { get; init; } = "";

    /// <summary>Printed on the title page and in the exported file's metadata ("Written by ...").</summary>
    public string AuthorName { get; init; } = "";

    /// <summary>BCP 47 tag for the exported file's `xml:lang` and the reader's line breaking ("en", "hi", "es", ...).</summary>
    public string Language { get; init; } = "en";

    /// <summary>The book's chapters in reading order: their own text plus the sections each one belongs to.</summary>
    public IReadOnlyList<StyledChapter> Chapters { get; init; } = Array.Empty<StyledChapter>();

    /// <summary>
    /// Every file in the book's font box, as raw bytes. The renderer registers these; the PDF
    /// exporter keeps the ones whose licence allows embedding (<see cref="BookStyleFontFile.EmbeddingPermitted"/>)
    /// and leaves out the rest, so a book that ships its own fonts prints in those fonts.
    /// </summary>
    public IReadOnlyList<BookStyleFontFile> Fonts { get; init; } = Array.Empty<BookStyleFontFile>();

    /// <summary>
    /// Everything that comes before the chapters, flowed into the book verbatim (a foreword, a dedication).
    /// When a classic title page is rendered (per-chapter <see cref="BookStyle.TitlePageMode"/> setting), this is
    /// deferred so the title page leads. Empty when the writer left nothing.
    /// </summary>
    public string FrontMatterMarkdown { get; init; } = "";

    /// <summary>Everything that comes after the chapters (an afterword, an acknowledgement, a colophon).</summary>
    public string BackMatterMarkdown { get; init; } = "";

    /// <summary>
    /// Exported-file-only front matter, flowed after the title page and before the contents. Empty when there is none.
    /// </summary>
    public string PrintFrontMatterMarkdown { get; init; } = "";

    /// <summary>
    /// Exported-file-only back matter, flowed after <see cref="BackMatterMarkdown"/>. Empty when there is none.
    /// </summary>
    public string PrintBackMatterMarkdown { get; init; } = "";

    /// <summary>Whether the book asks for a generated contents page (the per-chapter setting, resolved).</summary>
    public bool IncludeContents { get; init; } = true;

    /// <summary>The exported-file-only contents setting; null means follow <see cref="IncludeContents"/>.</summary>
    public bool? PrintIncludeContents { get; init; }

    /// <summary>
    /// See-the-licence-when-you-use-it, for every font that asked for it, gathered from the book's styles and
    /// the app's own themes. The reader shows the matching licence when a reader picks such a font; the PDF
    /// exporter leaves those fonts out and says so on the same page, so nothing is used without the reader
    /// being able to see its terms first.
    /// </summary>
    public IReadOnlyDictionary<string, string> FontLicences { get; init; } = new Dictionary<string, string>();

    /// <summary>The book's own cover (the box's cover.md), or null when there is none; the EPUB export uses it.</summary>
    public EpubCover? Cover { get; init; }

    /// <summary>
    /// Every picture the book's chapters point at, keyed by the document-relative image path exactly as the
    /// markdown wrote it. The renderer reads dimensions from here; the EPUB exporter copies each one into the
    /// archive; image-less books leave it empty.
    /// </summary>
    public IReadOnlyDictionary<string, PublicationImage> Images { get; init; } =
        new Dictionary<string, PublicationImage>();
}

/// <summary>A picture the renderer can measure and the exporters can carry: the raw bytes and what they are.</summary>
public sealed record PublicationImage(byte[] Bytes, string ContentType);
