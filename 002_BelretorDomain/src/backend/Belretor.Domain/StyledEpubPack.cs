/*
 * Builds an EPUB 3 archive in memory from a book's style, metadata and chapters, and reads one
 * back as a map of text entries. Build collects (path, bytes, compress) tuples: the container,
 * package document, navigation, stylesheet, preview and title page, then the optional cover,
 * chapter, about, colophon and font files. Zip writes the tuples in list order. Opf and Nav must
 * list the same optional parts that Build adds, tested by the same conditions, so that the
 * manifest, spine and table of contents match the archive's entries. Most inner markup comes from
 * StyledHtmlPack, and this class wraps it in XHTML documents.
 */
using System.IO.Compression;
using System.Text;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>Styled publication pack as EPUB. Reflowable XHTML, not KDP-ready.</summary>
public static class StyledEpubPack
{
    /// <summary>
    /// Written as the first archive entry, named "mimetype" and stored without compression, as the
    /// EPUB container format requires.
    /// </summary>
    public const string MimeType = "application/epub+zip";
    /// <summary>
    /// Archive paths are public so callers can look these files up in the dictionary that
    /// ReadEntries returns.
    /// </summary>
    public const string StylesheetPath = "OEBPS/styles.css";
    public const string PreviewPath = "OEBPS/preview.xhtml";

    /// <summary>
    /// Points reading systems to OEBPS/content.opf, so that path must match the entry Build writes
    /// for the package document.
    /// </summary>
    private const string ContainerXml =
        """
        <?xml version="1.0" encoding="utf-8"?>
        <container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container">
          <rootfiles>
            <rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/>
          </rootfiles>
        </container>
        """;

    public static byte[] Build(
        BookStyle style,
        string bookTitle,
        string? subtitle,
        string authorName,
        IReadOnlyList<StyledChapter> chapters,
        PackWatermark? watermark = null,
        IReadOnlyList<BookStyleFontFile>? fonts = null,
        AuthorAbout? about = null,
        BookIdentifiers? identifiers = null,
        EpubCover? cover = null)
    {
        // A null, empty or whitespace-only title or author is replaced with a placeholder, so
        // later markup never gets an empty name.
        var title = string.IsNullOrWhiteSpace(bookTitle) ? "Untitled" : bookTitle.Trim();
        var author = string.IsNullOrWhiteSpace(authorName) ? "Author" : authorName.Trim();
        // After this line about is never null. Opf, Nav and the checks below read about.HasPage
        // without a null test and rely on this.
        about ??= AuthorAbout.FromName(author);
        var htmlPreview = StyledHtmlPack.Build(style, title, subtitle, author, chapters, watermark, fonts, about, identifiers);
        // The "ebook" format argument matches the data-format="ebook" attribute that Xhtml puts on
        // each styled body.
        var css = StyledHtmlPack.Stylesheet(style, watermark, false, fonts, false, "ebook");
        // Order matters: mimetype must come first and stay uncompressed, and Zip keeps this list
        // order.
        var files = new List<(string Path, byte[] Bytes, bool Compress)>
        {
            ("mimetype", Encoding.UTF8.GetBytes(MimeType), false),
            ("META-INF/container.xml", Utf8(ContainerXml), true),
            ("OEBPS/content.opf", Utf8(Opf(title, author, chapters, fonts, about, identifiers, watermark is not null, cover)), true),
            ("OEBPS/nav.xhtml", Utf8(Nav(title, chapters, about, watermark is not null, cover)), true),
            (StylesheetPath, Utf8(css), true),
            (PreviewPath, Utf8(ToXhtml(htmlPreview)), true),
            ("OEBPS/title.xhtml", Utf8(TitlePage(style, title, subtitle, author, watermark, identifiers)), true)
        };

        if (cover is not null)
        {
            // The image goes under OEBPS/ with its own FileName, which is the same relative href
            // that Opf's manifest and cover.xhtml use.
            files.Add(("OEBPS/" + cover.FileName, cover.Bytes, true));
            files.Add(("OEBPS/cover.xhtml", Utf8(Xhtml(title + " — Cover",
                "<section epub:type=\"cover\"><img src=\"" + cover.FileName +
                "\" alt=\"Cover\" style=\"max-width:100%;max-height:100%;\" /></section>")), true));
        }

        foreach (var ch in chapters)
        {
            // The file name comes only from SortOrder, so each chapter needs a distinct SortOrder.
            // Two chapters sharing one would give two entries with the same path and two manifest
            // items with the same id.
            var path = ChapterPath(ch.SortOrder);
            files.Add((path, Utf8(ChapterDocument(style, title, author, ch)), true));
        }

        if (about.HasPage)
        {
            files.Add(("OEBPS/about.xhtml", Utf8(AboutPage(style, about)), true));
            // A portrait is written only when the about page exists, which matches the nesting in
            // Opf.
            if (about.HasPortrait)
                files.Add(("OEBPS/" + StyledHtmlPack.PortraitFileName(about), about.PortraitBytes!, true));
        }

        // The colophon exists only for watermarked packs. Opf and Nav receive the same test as
        // hasTrialColophon.
        if (watermark is not null)
            files.Add(("OEBPS/colophon.xhtml", Utf8(Colophon(title)), true));

        if (fonts is not null)
            foreach (var font in fonts)
                files.Add(("OEBPS/fonts/" + BookStyleSheet.PackFileName(font), font.Bytes, true));

        return Zip(files);
    }

    /// <summary>
    /// Returns entry contents keyed by normalised path. Font files are skipped, and every other
    /// file entry, images included, is decoded as UTF-8 text.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadEntries(byte[] epub)
    {
        using var ms = new MemoryStream(epub);
        using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and no content to read.
            if (entry.Name.Length == 0)
                continue;
            // Backslash separators are turned into forward slashes, so keys match constants such
            // as PreviewPath. A later entry that normalises to the same key overwrites an earlier
            // one.
            var key = entry.FullName.Replace('\\', '/');
            if (key.StartsWith("OEBPS/fonts/", StringComparison.Ordinal))
                continue;
            using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
            result[key] = reader.ReadToEnd();
        }

        return result;
    }

    /// <summary>
    /// The "00" format pads to at least two digits: 3 gives ch-03.xhtml, 12 gives ch-12.xhtml, 123
    /// gives ch-123.xhtml.
    /// </summary>
    private static string ChapterPath(int sortOrder) =>
        $"OEBPS/ch-{sortOrder:00}.xhtml";

    /// <summary>
    /// Produces the package document. The manifest declares every file Build adds except the
    /// mimetype and container, and the spine sets the reading order.
    /// </summary>
    private static string Opf(
        string title,
        string author,
        IReadOnlyList<StyledChapter> chapters,
        IReadOnlyList<BookStyleFontFile>? fonts,
        AuthorAbout? about,
        BookIdentifiers? identifiers,
        bool hasTrialColophon,
        EpubCover? cover)
    {
        var manifest = new StringBuilder();
        if (cover is not null)
        {
            manifest.AppendLine($"<item id=\"cover-image\" href=\"{cover.FileName}\" media-type=\"{cover.ContentType}\" properties=\"cover-image\"/>");
            manifest.AppendLine("<item id=\"cover\" href=\"cover.xhtml\" media-type=\"application/xhtml+xml\"/>");
        }

        manifest.AppendLine("<item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>");
        manifest.AppendLine("<item id=\"css\" href=\"styles.css\" media-type=\"text/css\"/>");
        manifest.AppendLine("<item id=\"preview\" href=\"preview.xhtml\" media-type=\"application/xhtml+xml\"/>");
        manifest.AppendLine("<item id=\"title\" href=\"title.xhtml\" media-type=\"application/xhtml+xml\"/>");
        if (fonts is not null)
        {
            // Font ids are numbered in list order (font-0, font-1, …), so each font gets a unique
            // id even when two share a format.
            var fi = 0;
            foreach (var font in fonts)
            {
                var path = BookStyleSheet.PackFileName(font);
                manifest.Append("<item id=\"font-").Append(fi++).Append("\" href=\"fonts/").Append(path)
                    .Append("\" media-type=\"").Append(BookFontFormats.ContentType(font.Format)).Append("\"/>\n");
            }
        }

        // The id uses the unpadded SortOrder (ch-3) while the href uses the padded file name
        // (ch-03.xhtml). The spine below refers to the unpadded id.
        foreach (var ch in chapters)
            manifest.Append("<item id=\"ch-").Append(ch.SortOrder).Append("\" href=\"ch-")
                .Append(ch.SortOrder.ToString("00")).Append(".xhtml\" media-type=\"application/xhtml+xml\"/>\n");
        if (about.HasPage)
        {
            manifest.AppendLine("<item id=\"about\" href=\"about.xhtml\" media-type=\"application/xhtml+xml\"/>");
            if (about.HasPortrait)
            {
                // When the portrait's content type is blank, the manifest falls back to image/png.
                var portraitType = string.IsNullOrWhiteSpace(about.PortraitContentType)
                    ? "image/png"
                    : about.PortraitContentType;
                manifest.Append("<item id=\"about-portrait\" href=\"")
                    .Append(StyledHtmlPack.PortraitFileName(about))
                    .Append("\" media-type=\"").Append(portraitType).Append("\"/>\n");
            }
        }

        if (hasTrialColophon)
            manifest.AppendLine("<item id=\"colophon\" href=\"colophon.xhtml\" media-type=\"application/xhtml+xml\"/>");

        // Reading order is cover, title, chapters in list order, about, colophon. The preview and
        // nav are declared in the manifest but are not part of the spine.
        var spine = new StringBuilder();
        if (cover is not null)
            spine.AppendLine("<itemref idref=\"cover\"/>");
        spine.AppendLine("<itemref idref=\"title\"/>");
        foreach (var ch in chapters)
            spine.Append("<itemref idref=\"ch-").Append(ch.SortOrder).Append("\"/>\n");
        if (about.HasPage)
            spine.AppendLine("<itemref idref=\"about\"/>");
        if (hasTrialColophon)
            spine.AppendLine("<itemref idref=\"colophon\"/>");

        var dcIdentifiers = new StringBuilder();
        // An ISBN is emitted only when Isbn.TryParse accepts it. Invalid or missing values are
        // left out silently.
        if (identifiers is not null && Isbn.TryParse(identifiers.EbookIsbn, out var ebookIsbnEpub))
            dcIdentifiers.AppendLine($"                <dc:identifier id=\"isbn-ebook\">urn:isbn:{ebookIsbnEpub}</dc:identifier>");
        if (identifiers is not null && Isbn.TryParse(identifiers.PrintIsbn, out var printIsbnEpub))
            dcIdentifiers.AppendLine($"                <dc:identifier id=\"isbn-print\">urn:isbn:{printIsbnEpub}</dc:identifier>");

        // An EPUB 2-style cover meta that refers to the cover-image manifest id.
        var coverMeta = cover is null ? "" : "<meta name=\"cover\" content=\"cover-image\"/>";

        // Each call uses a new GUID and the current UTC time, so two builds of the same book never
        // produce identical bytes.
        return
            $"""
            <?xml version="1.0" encoding="utf-8"?>
            <package xmlns="http://www.idpf.org/2007/opf" unique-identifier="uid" version="3.0" xml:lang="en">
              <metadata xmlns:dc="http://purl.org/dc/elements/1.1/">
                <dc:identifier id="uid">urn:uuid:{Guid.NewGuid():D}</dc:identifier>
            {dcIdentifiers}                <dc:title>{Encode(title)}</dc:title>
                <dc:creator>{Encode(author)}</dc:creator>
                <dc:language>en</dc:language>
                {coverMeta}
                <meta property="dcterms:modified">{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}</meta>
              </metadata>
              <manifest>
            {manifest}  </manifest>
              <spine>
            {spine}  </spine>
            </package>
            """;
    }

    /// <summary>
    /// Builds the navigation document. Its entries follow the spine's order and use the same padded
    /// chapter file names as ChapterPath.
    /// </summary>
    private static string Nav(
        string title,
        IReadOnlyList<StyledChapter> chapters,
        AuthorAbout? about,
        bool hasTrialColophon,
        EpubCover? cover)
    {
        var items = new StringBuilder();
        if (cover is not null)
            items.AppendLine("<li><a href=\"cover.xhtml\">Cover</a></li>");
        items.AppendLine("<li><a href=\"title.xhtml\">Title</a></li>");
        foreach (var ch in chapters)
            items.Append("<li><a href=\"ch-").Append(ch.SortOrder.ToString("00")).Append(".xhtml\">")
                .Append(Encode(ChapterHeading.PackLabel(ch.Kind, ch.Number, ch.Title))).Append("</a></li>\n");
        if (about.HasPage)
            items.AppendLine("<li><a href=\"about.xhtml\">About the author</a></li>");
        if (hasTrialColophon)
            items.AppendLine("<li><a href=\"colophon.xhtml\">Colophon</a></li>");

        return
            $"""
            <?xml version="1.0" encoding="utf-8"?>
            <!DOCTYPE html>
            <html xmlns="http://www.w3.org/1999/xhtml" xmlns:epub="http://www.idpf.org/2007/ops" xml:lang="en" lang="en">
            <head>
              <meta charset="utf-8"/>
              <title>{Encode(title)} — Contents</title>
              <link rel="stylesheet" type="text/css" href="styles.css"/>
            </head>
            <body>
            <nav epub:type="toc" role="doc-toc" aria-label="Chapters">
              <h1>Contents</h1>
              <ol>
            {items}  </ol>
            </nav>
            </body>
            </html>
            """;
    }

    private static string TitlePage(
        BookStyle style,
        string title,
        string? subtitle,
        string author,
        PackWatermark? watermark,
        BookIdentifiers? identifiers)
    {
        // The review-copy banner and kicker appear only on watermarked packs, and the watermark
        // line is HTML-encoded.
        var banner = watermark is null
            ? ""
            : "<p class=\"arc-banner\">Review copy · " + Encode(watermark.Line) +
              " · Screenshot still works; revoke the link if it leaks.</p>";
        var kicker = watermark is null ? "" : "<p class=\"kicker\">Belretor pack</p>";
        // A subtitle is trimmed before encoding, and a blank one leaves out the paragraph
        // entirely.
        var sub = string.IsNullOrWhiteSpace(subtitle)
            ? ""
            : $"<p class=\"subtitle\">{Encode(subtitle.Trim())}</p>";

        var body =
            $"""
            {banner}
            <section class="title-page">
              {kicker}
              <h1>{Encode(title)}</h1>
              {sub}
              <p class="byline">{Encode(author)}</p>
              {StyledHtmlPack.IdentifierLinesHtml(identifiers)}
            </section>
            """;

        return Xhtml(title, body, style);
    }

    private static string AboutPage(BookStyle style, AuthorAbout about)
    {
        // The portrait file name is passed only when a portrait exists. Otherwise AboutSectionHtml
        // receives null.
        var portrait = about.HasPortrait ? StyledHtmlPack.PortraitFileName(about) : null;
        return Xhtml("About the author", StyledHtmlPack.AboutSectionHtml(about, portrait), style);
    }

    private static string ChapterDocument(BookStyle style, string bookTitle, string author, StyledChapter chapter) =>
        Xhtml(chapter.Title, $"""
            <article class="chapter" id="ch-{chapter.SortOrder}">
              {StyledHtmlPack.ChapterOpenerHtml(style, chapter, false)}
              <div class="chapter-body">{StyledHtmlPack.ChapterBodyHtml(style, chapter)}</div>
            </article>
            """, style);

    private static string Colophon(string title) =>
        Xhtml(title + " — Colophon", """
            <footer class="colophon">
              <p>Finished pack preview. Not Vellum-quality print. Belretor does not publish to KDP or IngramSpark.</p>
            </footer>
            """);

    private static string Xhtml(string title, string body, BookStyle? style = null)
    {
        // Style values are HTML-encoded because they are placed inside double-quoted attributes.
        var bodyAttrs = style is null
            ? ""
            : $" data-preset=\"{Encode(style.Preset)}\" data-page-size=\"{Encode(style.PageSize)}\" data-format=\"ebook\" data-paper=\"{Encode(style.PaperStock)}\"";
        return
            $"""
            <?xml version="1.0" encoding="utf-8"?>
            <!DOCTYPE html>
            <html xmlns="http://www.w3.org/1999/xhtml" xmlns:epub="http://www.idpf.org/2007/ops" xml:lang="en" lang="en">
            <head>
              <meta charset="utf-8"/>
              <title>{Encode(title)}</title>
              <link rel="stylesheet" type="text/css" href="styles.css"/>
            </head>
            <body{bodyAttrs}>
            {body}
            </body>
            </html>
            """;
    }

    /// <summary>Converts preview HTML to stricter XHTML for EPUB parsers.</summary>
    private static string ToXhtml(string html)
    {
        // Each rewrite matches exact text by ordinal comparison. For example, <html lang="en">
        // gains the XHTML namespace, but any other spelling of that tag passes through unchanged.
        // The prolog is then rebuilt as an XML declaration followed by the doctype.
        var h = html;
        if (h.StartsWith("<!DOCTYPE html>", StringComparison.OrdinalIgnoreCase))
            h = h["<!DOCTYPE html>".Length..];
        h = h.Replace("<meta charset=\"utf-8\"/>", "", StringComparison.Ordinal);
        h = h.Replace("<html lang=\"en\">", "<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:lang=\"en\" lang=\"en\">", StringComparison.Ordinal);
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<!DOCTYPE html>\n" + h.Trim();
    }

    /// <summary>
    /// Encodes text as UTF-8 with no byte-order mark.
    /// </summary>
    private static byte[] Utf8(string content) =>
        new UTF8Encoding(false).GetBytes(content);

    /// <summary>
    /// Writes the entries in list order. Only entries flagged for compression use deflate, at its
    /// fastest level.
    /// </summary>
    private static byte[] Zip(IReadOnlyList<(string Path, byte[] Bytes, bool Compress)> files)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive is what writes the zip's central directory, so ToArray must run after this block
        // closes.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, bytes, compress) in files)
            {
                var entry = archive.CreateEntry(
                    path,
                    compress ? CompressionLevel.Fastest : CompressionLevel.NoCompression);
                using var stream = entry.Open();
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Escapes characters such as &lt;, &gt;, &amp; and quotes, so titles, names and attribute
    /// values cannot break the surrounding XHTML.
    /// </summary>
    private static string Encode(string value) => System.Net.WebUtility.HtmlEncode(value);
}
