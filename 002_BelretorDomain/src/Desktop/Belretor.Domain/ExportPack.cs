using System.IO.Compression;
using System.Text;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// One file set for a book's export step:
/// the read-only first-cut HTML preview, a real EPUB that opens in any standard reader,
/// and a real print PDF from PdfPig.
///
/// The EPUB and PDF are built from the live manuscript markdown and this book's
/// <see cref="BookStyle"/> — page size, fonts, margins, copyright/dedication/quote/epigraph
/// placement — in the same order the preview shows. Belretor never publishes to a retailer.
/// </summary>
public static class ExportPack
{
    /// <summary>Pack was assembled from the book.</summary>
    public const string StatusReady = "ready";

    /// <summary>Assembly failed (transitional label; async export writes <c>failed</c> + message).</summary>
    public const string StatusFailed = "failed";

    /// <summary>Legacy row label before real export; never produced by new exports.</summary>
    public const string StatusStub = "stub";

    /// <summary>Full first-cut manuscript in one page (<c>preview.html</c>), using saved book style.</summary>
    public const string HtmlEntryName = "preview.html";

    /// <summary>Pack manifest, including the upload checklist and watermark note.</summary>
    public const string ManifestEntryName = "manifest.txt";

    /// <summary>EPUB 3 direct-upload/reader file, rendered from the same styled pack as <see cref="HtmlEntryName" />.</summary>
    public const string EpubEntryName = "book.epub";

    /// <summary>Print-ready PDF generated through PdfPig, rendered from the same styled pack as <see cref="HtmlEntryName" />.</summary>
    public const string PdfEntryName = "book.pdf";

    /// <summary>Completed export files retained per book; older producer runs are pruned best-effort.</summary>
    public const int KeepLastJobsPerBook = 3;

    /// <summary>Shown when a second export is requested while one is queued or running.</summary>
    public const string InFlightMessage = "An export is already running. Try again in a moment.";

    public static IReadOnlyList<ExportJob> OlderThanKeepLast(IReadOnlyList<ExportJob> jobs)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        return jobs
            .OrderByDescending(job => job.CreatedAt)
            .ThenByDescending(job => job.Id)
            .Skip(KeepLastJobsPerBook)
            .ToList();
    }

    // Sanitization lives once in ExportNames so the Producer / Library file names and Cloud paths
    // stay byte-identical. These wrappers keep ExportPack's surface unchanged for current callers.
    public static string FileName(string bookTitle) => ExportNames.FileName(bookTitle);

    /// <summary>Name of the EPUB served from a completed export job.</summary>
    public static string EpubFileName(string bookTitle) => ExportNames.EpubFileName(bookTitle);

    /// <summary>Name of the print PDF served from a completed export job.</summary>
    public static string PdfFileName(string bookTitle) => ExportNames.PdfFileName(bookTitle);

    /// <summary>Name of the paid copyright-page cover-wrap companion for KDP/IngramSpark; the EPUB is never altered.</summary>
    public static string CoverWrapFileName(string bookTitle) => ExportNames.CoverWrapFileName(bookTitle);

    public static string PackNote(string bookTitle, bool watermarked)
    {
        if (!watermarked)
        {
            return $"Export pack for “{bookTitle}” is a real EPUB and print PDF from the live markdown and this book’s style rules. Use the upload checklist — Belretor does not publish to KDP or IngramSpark.";
        }

        return $"Export pack for “{bookTitle}” is a real EPUB and print PDF. Free-tier ebook is watermarked. Use the upload checklist — Belretor does not publish to KDP or IngramSpark.";
    }

    public static string Manifest(string bookTitle, IReadOnlyList<string> chapterTitles, bool watermarked)
    {
        var chapters = chapterTitles.Count == 0
            ? "(no chapters yet)"
            : string.Join("\n", chapterTitles.Select((title, i) => $"  {i + 1}. {title}"));
        var checklist = string.Join("\n", UploadChecklist.Select((step, i) => $"{i + 1}. {step}"));

        return $"""
            Belretor export pack
            Book: {bookTitle}
            Built: EPUB + print PDF from live markdown and BookStyle

            Chapters:
            {chapters}

            {PackNote(bookTitle, watermarked)}

            Files:
              {EpubEntryName} — EPUB 3. HTML/CSS from StyledHtmlPack (same as /preview).
              {PdfEntryName} — print PDF. Same BookStyle rules (page, fonts, margins, openers).
              {HtmlEntryName} — first-cut HTML preview of that pack.

            Upload checklist:
            {checklist}
            """;
    }

    /// <summary>
    /// Assemble the pack from the live markdown and this book's style.
    /// Same styled render for preview, EPUB, and PDF.
    /// Pass <paramref name="watermark"/> for the free-tier paid-ladder watermark; prior tiers pass null.
    /// </summary>
    public static FinishedPack Build(
        BookStyle style,
        string bookTitle,
        string? subtitle,
        string? authorName,
        IReadOnlyList<StyledChapter> chapters,
        PackWatermark? watermark = null,
        IReadOnlyList<BookStyleFontFile>? fonts = null,
        AuthorAbout? about = null,
        BookIdentifiers? identifiers = null,
        EpubCover? cover = null,
        bool includePdf = true)
    {
        var html = StyledHtmlPack.Build(style, bookTitle, subtitle, authorName, chapters, watermark, fonts, about, identifiers);
        var epub = StyledEpubPack.Build(style, bookTitle, subtitle, authorName, chapters, watermark, fonts, about, identifiers, cover);
        var pdf = includePdf
            ? BuildPrintPdf(style, bookTitle, subtitle, authorName, chapters, watermark, fonts, about, identifiers)
            : Array.Empty<byte>();
        var manifest = Manifest(bookTitle, chapters.Select(c => c.Title).ToList(), watermark is not null);

        return new FinishedPack(html, epub, pdf, manifest, Watermarked: watermark is not null);
    }

    /// <summary>
    /// Print PDF body bytes for a styled assembly.
    /// Advanced (CSS) books use CSS Paged Media → PDF when an engine is installed; standard
    /// books — and any advanced book without an engine — keep the real <c>PdfPig</c> PDF.
    /// </summary>
    public static byte[] BuildPrintPdf(
        BookStyle style,
        string bookTitle,
        string? subtitle,
        string? authorName,
        IReadOnlyList<StyledChapter> chapters,
        PackWatermark? watermark = null,
        IReadOnlyList<BookStyleFontFile>? fonts = null,
        AuthorAbout? about = null,
        BookIdentifiers? identifiers = null)
    {
        if (BookStyleModes.IsAdvanced(style.StyleMode) && CssPagedPdf.IsAvailable())
        {
            var paged = CssPagedPdf.TryRender(
                StyledPrintHtml.Build(style, bookTitle, subtitle, authorName, chapters, watermark, fonts, about, identifiers),
                fonts);
            if (paged is { Length: > 0 })
                return paged;
        }

        return StyledPdfPack.Build(style, bookTitle, subtitle, authorName, chapters, watermark, fonts, about, identifiers);
    }

    public static byte[] Archive(FinishedPack pack)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            Write(zip, ManifestEntryName, pack.Manifest);
            Write(zip, HtmlEntryName, pack.Html);
            WriteBytes(zip, EpubEntryName, pack.Epub);
            WriteBytes(zip, PdfEntryName, pack.Pdf);
        }
        return ms.ToArray();
    }

    public static byte[] LiveArchive(string bookTitle, FinishedPack pack)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteBytes(zip, EpubFileName(bookTitle), pack.Epub);
            WriteBytes(zip, PdfFileName(bookTitle), pack.Pdf);
        }
        return ms.ToArray();
    }

    public static IReadOnlyDictionary<string, byte[]> ReadArchive(byte[] zip)
    {
        using var ms = new MemoryStream(zip);
        using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
        var dict = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var entry in archive.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name))
                continue;
            using var buf = new MemoryStream();
            using var stream = entry.Open();
            stream.CopyTo(buf);
            dict[entry.FullName.Replace('\\', '/')] = buf.ToArray();
        }
        return dict;
    }

    private static void Write(ZipArchive zip, string path, string content)
    {
        using var writer = new StreamWriter(
            zip.CreateEntry(path, CompressionLevel.Fastest).Open(),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.Write(content);
    }

    private static void WriteBytes(ZipArchive zip, string path, byte[] content)
    {
        using var stream = zip.CreateEntry(path, CompressionLevel.Fastest).Open();
        stream.Write(content, 0, content.Length);
    }

    /// <summary>
    /// Real steps toward a live book in KDP or IngramSpark — format, assign, publish, verify.
    /// </summary>
    public static readonly IReadOnlyList<string> UploadChecklist = ExportNames.UploadChecklist;
}

/// <summary>
/// The finished set as pack bytes/strings (EPUB + print PDF + manifest), before
/// <see cref="ExportPack.Archive" /> is applied for the legacy multi-file zip.
/// </summary>
public sealed record FinishedPack(
    string Html,
    byte[] Epub,
    byte[] Pdf,
    string Manifest,
    bool Watermarked);
