/*
 * Turns an EPUB archive's bytes into an ordered list of chapters. Parse reads the archive's text
 * entries and finds the package document, from container.xml or else any .opf entry. It builds
 * reading order from the spine's itemrefs, resolved through the manifest, and takes display titles
 * from nav.xhtml and toc.ncx. It converts each spine document to markdown and skips cover, nav,
 * title-page and heading-only TOC documents. A heading-only page is held as a pending title,
 * number and leftover text, which is merged into the next content document or flushed as its own
 * chapter. Archive paths are compared only after NormalizePath.
 */
using System.Xml.Linq;

namespace Belretor.Domain;

internal static class EpubImport
{
    /// <summary>
    /// Returns true if any entry name ends with META-INF/container.xml, ignoring case, or if a root
    /// "mimetype" entry contains the EPUB MIME type. The two archive-read exceptions yield false
    /// instead of propagating.
    /// </summary>
    public static bool LooksLikeEpub(byte[] bytes)
    {
        try
        {
            var files = ZipImport.ReadSafeTextEntries(bytes);
            return files.Keys.Any(k =>
                k.EndsWith("META-INF/container.xml", StringComparison.OrdinalIgnoreCase))
                || (files.TryGetValue("mimetype", out var mimetype)
                    && mimetype.Contains("application/epub+zip", StringComparison.OrdinalIgnoreCase));
        }
        catch (ImportTooComplexException) { return false; }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// Returns failure codes "too_complex" and "zip_unsafe" for archive-read errors and
    /// "no_chapters" when no package document parses. The book title is the OPF title, else
    /// fallbackTitle.
    /// </summary>
    public static ImportParseResult Parse(byte[] bytes, string fallbackTitle)
    {
        Dictionary<string, string> files;
        try
        {
            files = ZipImport.ReadSafeTextEntries(bytes);
        }
        catch (ImportTooComplexException) { return ImportParseResult.Fail("too_complex"); }
        catch (InvalidDataException) { return ImportParseResult.Fail("zip_unsafe"); }
        if (!TryFindOpf(files, out var opfPath, out var opf))
            return ImportParseResult.Fail("no_chapters");

        // Keeps the OPF's directory with its trailing slash, because manifest hrefs are relative
        // to it: "OEBPS/content.opf" gives "OEBPS/", and a root-level OPF gives "".
        var opfDir = opfPath.Contains('/') ? opfPath[..(opfPath.LastIndexOf('/') + 1)] : "";
        var title = ReadDcTitle(opf) ?? fallbackTitle;
        var navTitles = ReadNavTitles(files, opfDir);
        var spine = SpineItems(opf);
        var chapters = new List<ImportChapter>();
        var styleSources = new List<string>();
        // Style hints come from CSS across every text entry, not only from spine documents.
        var hints = EpubStyleImport.Hints(EpubStyleImport.CombinedCss(files, files.Values.ToList()));
        Dictionary<string, byte[]> fonts;
        try
        {
            // Font read failures leave an empty dictionary, so the import goes on without embedded
            // fonts rather than failing.
            fonts = ZipImport.ReadSafeFontEntries(bytes);
        }
        catch (ImportTooComplexException) { fonts = new Dictionary<string, byte[]>(); }
        catch (InvalidDataException) { fonts = new Dictionary<string, byte[]>(); }
        // Passed by ref into every Convert call, so the count carries across all documents.
        var bodyWarnings = 0;
// The pending values are set by a heading-only page and are consumed by the next content page or
// by a flush.
var pendingTitle = (string?)null;
var pendingExtra = (string?)null;
var pendingNumber = (int?)null;
        // Starts at 1 and rises once for each chapter added, so sort order follows spine order.
        var sort = 1;
        foreach (var item in spine)
        {
            var hrefPath = HrefPath(item.Href);
            var resolved = NormalizePath(opfDir + hrefPath);
            // Tries the href resolved against the OPF directory first, then the raw decoded href,
            // for archives whose hrefs are already root-relative.
            if (!files.TryGetValue(resolved, out var xhtml) && !files.TryGetValue(hrefPath, out xhtml))
                continue;
            if (IsStructuralDocument(item.Href, item.Properties, xhtml))
                continue;
            var bodyMarkdown = HtmlToMarkdown.Convert(xhtml, hints, ref bodyWarnings);
            // A document is skipped as a TOC only if it has the toc epub:type and its markdown is
            // headings only, so a toc-typed page with prose is still imported.
            if (LooksLikeToc(xhtml) && ManuscriptChapterSplit.IsHeadingOnly(bodyMarkdown))
                continue;
            // Added before the empty check, so a document with no text still feeds style
            // extraction but yields no chapter.
            styleSources.Add(xhtml);
            if (string.IsNullOrWhiteSpace(bodyMarkdown))
                continue;
            var docTitle = TitleFor(navTitles, item.Href, resolved);
            if (IsHeadingPage(bodyMarkdown, hrefPath))
            {
                // A heading page still pending becomes its own chapter first, so two heading pages
                // in a row are never merged.
                if (pendingTitle is not null)
                {
                    chapters.Add(FlushPending(sort, pendingTitle, pendingExtra, pendingNumber));
                    sort++;
                }
                var title2 = HeadingTitle(bodyMarkdown) ?? docTitle ?? ManuscriptImport.TitleFromFileName(item.Href);
                // Used only to split the heading into a title, a number and the remaining text.
                // The chapter it builds is discarded, so its sort value does not matter.
                var structured = FromStructuredBody(sort, title2, bodyMarkdown, null, true);
                pendingTitle = structured.Title;
                pendingNumber = structured.Number;
                pendingExtra = structured.BodyMarkdown;
                continue;
            }
            // A pending heading title wins over the nav title, then the body's first heading, then
            // the file name.
            var title3 = pendingTitle ?? docTitle ?? HeadingTitle(bodyMarkdown)
                ?? ManuscriptImport.TitleFromFileName(item.Href);
            var markdown = bodyMarkdown;
            if (!string.IsNullOrWhiteSpace(pendingExtra))
                markdown = pendingExtra.Trim() + "\n\n" + markdown;
            // When a pending title exists, the first section does not read its own leading
            // heading, so the heading page's title survives. Later sections always read their own
            // heading.
            var first = pendingTitle is null;
            foreach (var section in SplitSections(markdown))
            {
                chapters.Add(FromStructuredBody(sort, title3, section, pendingNumber, first));
                sort++;
                // The pending number applies only to the first section. Later sections take a
                // number from their own heading, if any.
                pendingNumber = null;
                first = true;
            }
            // The pending state is cleared after it is consumed, so it never leaks into a later
            // document.
            pendingTitle = null;
            pendingExtra = null;
            pendingNumber = null;
        }

        // A heading page at the end with no content page after it is still emitted as a chapter.
        if (pendingTitle is not null)
            chapters.Add(FlushPending(sort, pendingTitle, pendingExtra, pendingNumber));

        var structure = EpubStyleImport.TryExtract(files, styleSources, fonts);
        // There is no warning when nothing was imported. Otherwise it is a generic notice if
        // structure extraction returned null, else that structure's summary.
        var warnings = chapters.Count == 0
            ? null
            : structure is null
                ? "EPUB import is best-effort markdown. Some layout could not be mapped."
                : structure.Summary;
        return ManuscriptImport.Finish(title, chapters, [], "epub", warnings, structure);
    }

    private static ImportChapter FlushPending(int sort, string title, string? extra, int? number) =>
        FromStructuredBody(sort, title, extra ?? "", number, true);

    /// <summary>
    /// True when every non-blank line starts with '#'. It is also true when a '-', '_' or '.'
    /// separated token of the file name is "heading" and the markdown is heading-only, e.g.
    /// "ch01-heading.xhtml".
    /// </summary>
    private static bool IsHeadingPage(string markdown, string href)
    {
        if (markdown.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(line => line.StartsWith('#')))
            return true;
        return Path.GetFileNameWithoutExtension(href).Split('-', '_', '.')
                   .Any(p => p.Equals("heading", StringComparison.OrdinalIgnoreCase))
               && ManuscriptChapterSplit.IsHeadingOnly(markdown);
    }

    /// <summary>
    /// Splits only at "# " lines that come after non-heading text, so stacked headings stay with
    /// the text below them. "# A\n# B\ntext\n# C\nmore" yields "# A\n# B\ntext" and "# C\nmore".
    /// "##" lines never split.
    /// </summary>
    private static IEnumerable<string> SplitSections(string markdown)
    {
        var buffer = new List<string>();
        var sawContent = false;
        foreach (var line in markdown.Split('\n'))
        {
            if (line.StartsWith("# ", StringComparison.Ordinal) && sawContent)
            {
                yield return string.Join('\n', buffer).Trim();
                buffer.Clear();
                sawContent = false;
            }
            buffer.Add(line);
            if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith('#'))
                sawContent = true;
        }
        if (buffer.Count > 0)
            yield return string.Join('\n', buffer).Trim();
    }

    /// <summary>
    /// If the body starts with '#', its first line without the hashes is parsed for a title and
    /// number, and that line is removed from the body. Otherwise the fallback is parsed. A number
    /// passed in always wins over a parsed one.
    /// </summary>
    private static ImportChapter FromStructuredBody(
        int sort,
        string fallback,
        string markdown,
        int? number,
        bool readLeadingHeading = true)
    {
        var body = markdown.Trim();
        string title = fallback;
        if (readLeadingHeading && body.StartsWith('#'))
        {
            var end = body.IndexOf('\n');
            var first = (end < 0 ? body : body[..end]).TrimStart('#').Trim();
            var parsed = ManuscriptChapterSplit.ParseHeading(first);
            title = parsed.Title;
            number ??= parsed.Number;
            body = end < 0 ? "" : body[(end + 1)..].Trim();
            // Space-separated marker then "# Title" on the next line (e.g. EPUB pages)
            if (parsed.Number is not null && parsed.Title == $"Chapter {parsed.Number}"
                && body.StartsWith("# ", StringComparison.Ordinal))
            {
                var next = body.IndexOf('\n');
                // Skips the "# " prefix so a separate "Chapter N" marker line takes the real title
                // from the heading below it. Both lines are removed from the body.
                title = (next < 0 ? body[2..] : body[2..next]).Trim();
                body = next < 0 ? "" : body[(next + 1)..].Trim();
            }
        }
        else
        {
            var parsed = ManuscriptChapterSplit.ParseHeading(fallback);
            title = parsed.Title;
            number ??= parsed.Number;
        }

        return new ImportChapter(sort, title, body, number, "chapter", true);
    }

    /// <summary>
    /// Drops any fragment or query, then percent-decodes: "ch%201.xhtml#p3" becomes "ch 1.xhtml".
    /// </summary>
    private static string HrefPath(string href)
    {
        var hash = href.IndexOfAny(['#', '?']);
        return Uri.UnescapeDataString(hash < 0 ? href : href[..hash]);
    }

    /// <summary>
    /// Looks only at the first line starting with '#'. If that heading is empty it returns null
    /// rather than trying later headings.
    /// </summary>
    private static string? HeadingTitle(string markdown)
    {
        foreach (var line in markdown.Split('\n'))
        {
            var text = line.Trim();
            if (!text.StartsWith('#')) continue;
            var title = text.TrimStart('#').Trim();
            return string.IsNullOrWhiteSpace(title) ? null : title;
        }
        return null;
    }

    /// <summary>
    /// Matches are case-insensitive. It checks fixed file names, then manifest properties
    /// containing "nav" or "cover-image" as substrings, then a cover or titlepage epub:type in
    /// either quote style.
    /// </summary>
    private static bool IsStructuralDocument(string href, string? properties, string xhtml)
    {
        var file = Path.GetFileName(href).ToLowerInvariant();
        if (file is "nav.xhtml" or "toc.xhtml" or "toc.ncx" or "cover.xhtml" or "title_page.xhtml" or "titlepage.xhtml")
            return true;
        if (properties is not null &&
            (properties.Contains("nav", StringComparison.OrdinalIgnoreCase)
             || properties.Contains("cover-image", StringComparison.OrdinalIgnoreCase)))
            return true;
        var lower = xhtml.ToLowerInvariant();
        if (lower.Contains("epub:type=\"cover\"") || lower.Contains("epub:type='cover'"))
            return true;
        if (lower.Contains("epub:type=\"titlepage\"") || lower.Contains("epub:type='titlepage'"))
            return true;
        return false;
    }

    private static bool LooksLikeToc(string xhtml)
    {
        var lower = xhtml.ToLowerInvariant();
        return lower.Contains("epub:type=\"toc\"") || lower.Contains("epub:type='toc'");
    }

    /// <summary>
    /// container.xml is tried in two exact spellings and its rootfile path is normalized. Any parse
    /// or lookup failure falls through to the first entry ending in ".opf", in dictionary order. On
    /// failure path is "" and opf is empty.
    /// </summary>
    internal static bool TryFindOpf(
        Dictionary<string, string> files,
        out string path,
        out XDocument opf)
    {
        path = "";
        opf = new XDocument();
        if (files.TryGetValue("META-INF/container.xml", out var containerXml)
            || files.TryGetValue("meta-inf/container.xml", out containerXml))
        {
            try
            {
                var rootfile = XDocument.Parse(containerXml)
                    .Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile")
                    ?.Attribute("full-path")?.Value;
                if (!string.IsNullOrWhiteSpace(rootfile))
                {
                    var normalized = NormalizePath(rootfile);
                    if (files.TryGetValue(normalized, out var opfXml))
                    {
                        path = normalized;
                        opf = XDocument.Parse(opfXml);
                        return true;
                    }
                }
            }
            catch (Exception) { /* fall through to fallback */ }
        }

        var fallback = files.FirstOrDefault(f => f.Key.EndsWith(".opf", StringComparison.OrdinalIgnoreCase));
        // With no .opf entry, FirstOrDefault returns a default pair whose Key is null.
        if (fallback.Key is null) return false;
        try
        {
            path = fallback.Key;
            opf = XDocument.Parse(fallback.Value);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Matches the first element with local name "title" in any namespace.
    /// </summary>
    private static string? ReadDcTitle(XDocument opf) =>
        opf.Descendants().FirstOrDefault(e => e.Name.LocalName == "title")?.Value?.Trim();

    private readonly record struct SpineItem(string Href, string? Properties);

    /// <summary>
    /// The manifest is keyed by id, ignoring case; for duplicate ids the first is kept. Itemrefs
    /// with unknown ids are skipped. With no usable itemrefs, HTML-like manifest items are used in
    /// manifest order.
    /// </summary>
    private static IReadOnlyList<SpineItem> SpineItems(XDocument opf)
    {
        var manifest = opf.Descendants().Where(e => e.Name.LocalName == "item")
            .Select(e => new
            {
                Id = e.Attribute("id")?.Value,
                Href = e.Attribute("href")?.Value,
                Props = e.Attribute("properties")?.Value
            })
            .Where(e => !string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Href))
            .DistinctBy(e => e.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(e => e.Id!, e => (Href: e.Href!, Props: e.Props), StringComparer.OrdinalIgnoreCase);
        var spine = new List<SpineItem>();
        foreach (var itemref in opf.Descendants().Where(e => e.Name.LocalName == "itemref"))
        {
            var idref = itemref.Attribute("idref")?.Value;
            if (idref is null || !manifest.TryGetValue(idref, out var item) || item.Href is null) continue;
            spine.Add(new SpineItem(item.Href, item.Props));
        }
        if (spine.Count > 0)
            return spine;
        return manifest.Values
            .Where(h => h.Href is not null && (h.Href.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase)
                                               || h.Href.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                                               || h.Href.EndsWith(".htm", StringComparison.OrdinalIgnoreCase)))
            .Select(h => new SpineItem(h.Href!, h.Props))
            .ToList();
    }

    /// <summary>
    /// Reads every entry ending in nav.xhtml or toc.ncx and ignores any that fail to parse. The
    /// first title stored for a key wins across all files.
    /// </summary>
    private static Dictionary<string, string> ReadNavTitles(
        Dictionary<string, string> files,
        string opfDir)
    {
        var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, text) in files)
        {
            if (!name.EndsWith("nav.xhtml", StringComparison.OrdinalIgnoreCase)
                && !name.EndsWith("toc.ncx", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                if (name.EndsWith(".ncx", StringComparison.OrdinalIgnoreCase))
                    ReadNcx(text, opfDir, titles);
                else
                    ReadNavXhtml(text, name, titles);
            }
            catch (Exception) { /* optional metadata */ }
        }
        return titles;
    }

    private static void ReadNavXhtml(string xml, string navPath, Dictionary<string, string> titles)
    {
        var doc = XDocument.Parse(xml);
        // Nav hrefs resolve against the nav document's own directory, not the OPF's.
        var navDir = navPath.Contains('/') ? navPath[..(navPath.LastIndexOf('/') + 1)] : "";
        foreach (var a in doc.Descendants().Where(e => e.Name.LocalName == "a"))
        {
            var href = a.Attribute("href")?.Value;
            // Collapses runs of whitespace in the link text into single spaces.
            var title = string.Join(' ', a.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (string.IsNullOrWhiteSpace(href) || string.IsNullOrWhiteSpace(title)) continue;
            var path = NormalizePath(navDir + HrefPath(href));
            if (!titles.ContainsKey(path))
                titles[path] = title.Trim();
            var file = Path.GetFileName(path);
            // Also stores the title under the bare file name, so TitleFor can match when directory
            // prefixes differ.
            if (!string.IsNullOrWhiteSpace(file) && !titles.ContainsKey(file))
                titles[file] = title.Trim();
        }
    }

    private static void ReadNcx(string xml, string opfDir, Dictionary<string, string> titles)
    {
        foreach (var point in XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "navPoint"))
        {
            var title = point.Descendants().FirstOrDefault(e => e.Name.LocalName == "text")?.Value?.Trim();
            var href = point.Descendants().FirstOrDefault(e => e.Name.LocalName == "content")?.Attribute("src")?.Value;
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(href)) continue;
            // NCX sources resolve against the OPF directory, and no file-name key is added.
            var path = NormalizePath(opfDir + HrefPath(href));
            if (!titles.ContainsKey(path))
                titles[path] = title;
        }
    }

    private static string? TitleFor(Dictionary<string, string> titles, string href, string resolved)
    {
        // Checks the resolved path first, then the raw href, then the bare file name.
        if (titles.TryGetValue(resolved, out var title) || titles.TryGetValue(href, out title))
            return title;
        var file = Path.GetFileName(href);
        return titles.TryGetValue(file, out title) ? title : null;
    }

    /// <summary>
    /// Turns backslashes into slashes, drops empty and "." segments, and lets ".." remove the
    /// previous segment. "OEBPS/text/../ch1.xhtml" becomes "OEBPS/ch1.xhtml", and a ".." at the
    /// start, with nothing to remove, is dropped.
    /// </summary>
    internal static string NormalizePath(string path)
    {
        var parts = new List<string>();
        foreach (var seg in path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (seg == ".") continue;
            if (seg == ".." && parts.Count > 0) parts.RemoveAt(parts.Count - 1);
            else if (seg != "..") parts.Add(seg);
        }
        return string.Join('/', parts);
    }
}
