/*
 * Turns an EPUB upload into a PublicationReference by first checking it with
 * ManuscriptImport.Parse, then loading each XHTML/HTML entry as XML. In that XML, images, line
 * breaks, scene breaks, styled blocks and unusual space characters are replaced with GUID-suffixed
 * placeholder tokens. Two local dictionaries store the Markdown or original character for each
 * token. Spine order from the OPF package then sorts the documents into front matter, chapters and
 * back matter, split at the first h1 with class chapter-heading. When no such heading exists, the
 * rewritten documents are repacked and parsed again. Tokens are expanded after each
 * HTML-to-Markdown conversion, spacing tokens last, and @font-face rules give a
 * font-file-to-family map.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Belretor.Domain;

/// <summary>Upload-time trusted adapter for EPUB reference books.</summary>
public static class PublicationReferenceImport
{
    /// <summary>
    /// Throws InvalidDataException when the first parse is not an ok "epub" plan, the archive
    /// exceeds the size limits, the package file is absent, or the fallback parse fails; fileName
    /// is passed unchanged to both parses.
    /// </summary>
    public static PublicationReference ReadEpub(byte[] bytes, string fileName)
    {
        var parsed = ManuscriptImport.Parse(bytes, fileName);
        if (!parsed.Ok || parsed.Plan is null || parsed.Plan.Format != "epub")
            throw new InvalidDataException("Choose a readable EPUB reference.");

        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        // Directory entries (names ending in '/') are dropped, and ToDictionary throws if two
        // entries share a name under ordinal comparison.
        var files = zip.Entries
            .Where(e => !e.FullName.EndsWith('/'))
            .ToDictionary(e => e.FullName, StringComparer.Ordinal);
        // More than 4,000 files, or a total uncompressed length above 80 MiB (83,886,080 bytes) as
        // reported by the entry headers, aborts before any entry is read.
        if (files.Count > 4_000 || files.Values.Sum(e => e.Length) > 80L * 1024 * 1024)
            throw new InvalidDataException("The reference contains too many expanded assets.");
        // Restored immediately after each Markdown conversion, unlike spacing, which is restored
        // only once titles and bodies are final.
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        // Placeholder to original space character; kept apart so HtmlToMarkdown cannot collapse or
        // trim these characters.
        var spacing = new Dictionary<string, string>(StringComparer.Ordinal);
        var headings = new List<PublicationReferenceHeading>();
        var images = new Dictionary<string, PublicationImage>(StringComparer.Ordinal);
        var css = new List<string>();
        var documents = new Dictionary<string, XDocument>(StringComparer.Ordinal);
        // Ends up holding the text of the first "creator" element from the last .opf entry that
        // has one, or stays empty.
        var opf = "";
        var notesDocuments = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (path, entry) in files)
        {
            using var stream = entry.Open();
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            var content = copy.ToArray();
            // Stylesheets are collected in dictionary enumeration order and joined with newlines
            // further down.
            if (path.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
                css.Add(System.Text.Encoding.UTF8.GetString(content));
            if (path.EndsWith(".opf", StringComparison.OrdinalIgnoreCase))
                opf = ReadXml(content).Descendants().FirstOrDefault(e => e.Name.LocalName == "creator")?.Value ?? opf;
            // Images, fonts and other assets are not processed here; they are reached later by
            // path lookup.
            if (!path.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase) &&
                !path.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                continue;
            var xml = ReadXml(content);
            // Every space-separator character or zero-width space other than the ASCII space
            // becomes a unique token. For example, a no-break space turns into BELRETORSPACE plus
            // 32 hex digits, and ReplaceSpacing later puts the original character back.
            foreach (var text in xml.DescendantNodes().OfType<XText>())
                text.Value = Regex.Replace(text.Value, @"[\p{Zs}\u200b]", match =>
                {
                    if (match.Value == " ") return match.Value;
                    var token = "BELRETORSPACE" + Guid.NewGuid().ToString("N");
                    spacing[token] = match.Value;
                    return token;
                });
            var bodyElement = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "body");
            // A body with blank text that holds an img is recorded as a notes document, which
            // later sends a headless document to back matter.
            if (bodyElement is not null && string.IsNullOrWhiteSpace(bodyElement.Value) && bodyElement.Descendants().Any(e => e.Name.LocalName == "img"))
                notesDocuments.Add(path);
            // In the first pass, relative srcs are resolved against this document's path, and any
            // target found in the archive is registered under a content-addressed id. The same
            // image referenced from several documents therefore yields one entry. Absolute URIs
            // and missing targets keep their original src.
            foreach (var image in xml.Descendants().Where(e => e.Name.LocalName == "img").ToList())
            {
                var src = image.Attribute("src")?.Value;
                if (src is null || Uri.TryCreate(src, UriKind.Absolute, out _)) continue;
                var assetPath = Resolve(path, src);
                if (!files.TryGetValue(assetPath, out var asset)) continue;
                using var input = asset.Open();
                using var buffer = new MemoryStream();
                input.CopyTo(buffer);
                var data = buffer.ToArray();
                // For example, "OEBPS/img/Map.PNG" becomes "images/" plus the first 16 lowercase
                // hex digits of its SHA-256 plus ".png".
                var id = "images/" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant()[..16] + Path.GetExtension(assetPath).ToLowerInvariant();
                // Any extension other than png, gif or webp, svg included, is labelled image/jpeg.
                var mime = assetPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : assetPath.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ? "image/gif" : assetPath.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) ? "image/webp" : "image/jpeg";
                images[id] = new PublicationImage(data, mime);
                image.SetAttributeValue("src", id);
            }
            // In the second pass, each img with a non-blank src, rewritten or not, becomes a
            // Markdown image token. Backslashes are doubled before ']' is escaped, so the alt
            // "a]b\" ends up as "a\]b\\" with no double escaping.
            foreach (var image in xml.Descendants().Where(e => e.Name.LocalName == "img").ToList())
            {
                var src = image.Attribute("src")?.Value;
                if (string.IsNullOrWhiteSpace(src)) continue;
                var alt = (image.Attribute("alt")?.Value ?? "").Replace("\\", "\\\\", StringComparison.Ordinal).Replace("]", "\\]", StringComparison.Ordinal);
                var token = "BELRETORIMAGE" + Guid.NewGuid().ToString("N");
                tokens[token] = $"![{alt}]({src})";
                image.ReplaceWith(new XText(token));
            }
            // Breaks become Markdown hard breaks (two spaces and a newline), except inside a
            // chapter-heading h1, which is removed whole before its chapter is converted.
            foreach (var break0 in xml.Descendants().Where(e => e.Name.LocalName == "br").Where(e => !e.Ancestors().Any(a => a.Name.LocalName == "h1" && Classes(a).Contains("chapter-heading"))).ToList())
            {
                var token = "BELRETORBREAK" + Guid.NewGuid().ToString("N");
                tokens[token] = "  \n";
                break0.ReplaceWith(new XText(token));
            }
            // The whole element, children included, is replaced by a horizontal-rule token; the
            // class match is case-insensitive because Classes builds its set with that comparer.
            foreach (var rule0 in xml.Descendants().Where(e => Classes(e).Overlaps(HtmlMarkdownHints.Default.SceneBreakClasses)).ToList())
            {
                var token = "BELRETORSCENE" + Guid.NewGuid().ToString("N");
                tokens[token] = "\n\n---\n\n";
                rule0.ReplaceWith(new XText(token));
            }
            // Reverse document order handles descendants before their ancestors, so a nested block
            // is already a token in the text of its parent when the parent is converted.
            foreach (var block in xml.Descendants().Reverse().ToList())
            {
                var classes = Classes(block);
                // Checks run in this order: message-block/letter-panel, then system-block, then
                // system-line, then chapter-subtitle/chapter-dateline; the first match wins.
                var kind = classes.Overlaps(["message-block", "letter-panel"]) ? "message" : classes.Contains("system-block") ? "status" : classes.Contains("system-line") ? "status-line" : classes.Overlaps(["chapter-subtitle", "chapter-dateline"]) ? "dateline" : null;
                if (kind is null)
                {
                    // Only p elements inside one of the block classes are handled here. Their
                    // content is converted on its own inside a span, and the p is kept with a
                    // single token as its content, so the enclosing block converts it as finished
                    // Markdown.
                    if (block.Name.LocalName != "p" || !block.Ancestors().Any(a => Classes(a).Overlaps(["message-block", "letter-panel", "system-block", "system-line"]))) continue;
                    var inner = ReplaceTokens(HtmlToMarkdown.Convert("<span>" + string.Concat(block.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting))) + "</span>"));
                    var innerToken = "BELRETORPARAGRAPH" + Guid.NewGuid().ToString("N");
                    tokens[innerToken] = inner.Trim();
                    block.ReplaceNodes(new XText(innerToken));
                    continue;
                }
                var body = ReplaceTokens(HtmlToMarkdown.Convert(string.Concat(block.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)))));
                // The fence is one colon longer than the longest line-start run of three or more
                // colons. A body holding a nested ":::" block therefore gets "::::", and with no
                // such run the default of 2 gives ":::".
                var longest = Regex.Matches(body, "(?m)^(:{3,})").Select(m => m.Groups[1].Length).DefaultIfEmpty(2).Max();
                var colons = new string(':', Math.Max(3, longest + 1));
                var token = "BELRETORBLOCK" + Guid.NewGuid().ToString("N");
                tokens[token] = $"{colons} {kind}\n{body.Trim()}\n{colons}";
                // The replacement p uses the block's own namespace, so it is converted as a
                // separate paragraph like its XHTML siblings.
                block.ReplaceWith(new XElement(block.Name.Namespace + "p", token));
            }
            // Headings are dropped when their text is blank and they hold no img or svg; image
            // tokens inserted above count as text.
            foreach (var empty in xml.Descendants().Where(e => e.Name.LocalName is "h1" or "h2" or "h3" or "h4" or "h5" or "h6")
                .Where(e => string.IsNullOrWhiteSpace(e.Value) && !e.Descendants().Any(d => d.Name.LocalName is "img" or "svg")).ToList())
                empty.Remove();
            documents.Add(path, xml);
        }

        // Only spine documents that were loaded as XML and are not cover, navigation,
        // table-of-contents or title pages take part.
        var spine = ReadSpine(files)
            .Where(p => documents.ContainsKey(p))
            .Where(p => !Structural(p, documents[p]))
            .ToList();
        // A value of -1 means no chapter-heading h1 exists and selects the repack fallback.
        var firstHeading = spine.FindIndex(p => ChapterHeader(documents[p]) is not null);
        var chapters = new List<ImportChapter>();
        var frontMatter = new List<string>();
        var backMatter = new List<string>();
        if (firstHeading >= 0)
        {
            foreach (var (path, index) in spine.Select((path, i) => (path, i)))
            {
                var xml = documents[path];
                var body = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "body");
                if (body is null) continue;
                var head = ChapterHeader(xml);
                // Everything before the first heading is front matter. After it, a headless
                // document is back matter only when it is a notes document or IsMatter holds;
                // other headless documents are appended to the previous included chapter below.
                // Such matter is stored as a chapter with Included false.
                if (index < firstHeading || (head is null && (notesDocuments.Contains(path) || IsMatter(body))))
                {
                    var text = ReplaceTokens(HtmlToMarkdown.Convert(body.ToString(SaveOptions.DisableFormatting))).Trim();
                    if (text.Length == 0) continue;
                    var before = index < firstHeading;
                    var role = before ? "front_matter" : "back_matter";
                    // The first non-blank h1 or h2 gives the title, otherwise a generic label.
                    var title = body.Descendants().FirstOrDefault(e => e.Name.LocalName is "h1" or "h2" && !string.IsNullOrWhiteSpace(e.Value))?.Value.Trim() ?? (before ? "Front matter" : "Back matter");
                    (before ? frontMatter : backMatter).Add(text);
                    chapters.Add(new ImportChapter(chapters.Count + 1, title, text, null, role, false));
                    continue;
                }
                if (head is null)
                {
                    var last = chapters.LastOrDefault(c => c.Included);
                    if (last is null) continue;
                    var addition = ReplaceTokens(HtmlToMarkdown.Convert(body.ToString(SaveOptions.DisableFormatting))).Trim();
                    var at = chapters.IndexOf(last);
                    // Empty parts are skipped in the join, so a blank continuation leaves the body
                    // unchanged.
                    chapters[at] = last with { BodyMarkdown = string.Join("\n\n", new[] { last.BodyMarkdown, addition }.Where(t => t.Length > 0)) };
                    continue;
                }
                // Uses the chapter-title descendant if present, else the whole heading text;
                // spacing tokens are restored here because the title leaves the Markdown path.
                var title0 = ReplaceSpacing(head.Descendants().FirstOrDefault(e => Classes(e).Contains("chapter-title"))?.Value.Trim() ?? head.Value.Trim());
                var label0 = ReplaceSpacing(head.Descendants().FirstOrDefault(e => Classes(e).Contains("chapter-kicker") || Classes(e).Contains("chapter-number"))?.Value.Trim() ?? "");
                // Takes the first standalone digit run in the label, so "Chapter 12" gives 12 and
                // "Prologue" gives null.
                var number0 = new Regex(@"\b(\d+)\b").Match(label0).Success ? int.Parse(new Regex(@"\b(\d+)\b").Match(label0).Value, System.Globalization.CultureInfo.InvariantCulture) : (int?)null;
                // Prologue and epilogue are checked before the number, so "Prologue 1" is a
                // prologue.
                var role0 = label0.Contains("prologue", StringComparison.OrdinalIgnoreCase) ? "prologue" : label0.Contains("epilogue", StringComparison.OrdinalIgnoreCase) ? "epilogue" : number0 is null ? "unnumbered" : "numbered";
                headings.Add(new PublicationReferenceHeading(title0, role0, number0));
                // These wrapper class names are removed from each ancestor of the heading, other
                // classes are kept, and the class attribute is deleted when nothing remains. The
                // heading itself is then removed, so the body is converted without it.
                foreach (var owned in head.Ancestors().Where(a => Classes(a).Overlaps(["chapter-heading", "chapter-title-page", "first-chapter"])))
                {
                    var preserved = Classes(owned).Where(c => !(c is "chapter-heading" or "chapter-title-page" or "first-chapter")).ToArray();
                    owned.SetAttributeValue("class", preserved.Length == 0 ? null : string.Join(' ', preserved));
                }
                head.Remove();
                chapters.Add(new ImportChapter(chapters.Count + 1, title0, ReplaceTokens(HtmlToMarkdown.Convert(body.ToString(SaveOptions.DisableFormatting))).Trim(), number0, "chapter", true));
            }
        }
        // The fallback copies every entry into a new zip with its original path, so OPF and
        // container references still resolve. Each loaded document is written as its
        // token-rewritten XML in UTF-8 without a BOM, and the tokens in the second parse's
        // Markdown are then expanded.
        if (firstHeading < 0)
        {
            // Fallback: derive the manuscript from the already trusted packaging.
            using var output = new MemoryStream();
            // leaveOpen keeps output usable, and the archive must be disposed, which writes its
            // central directory, before output.ToArray is called.
            using (var replacement = new ZipArchive(output, ZipArchiveMode.Create, true))
                foreach (var (path, entry) in files)
                {
                    using var stream = replacement.CreateEntry(path).Open();
                    if (documents.TryGetValue(path, out var xml))
                        using (var text = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
                            text.Write(xml.ToString(SaveOptions.DisableFormatting));
                    else
                    {
                        using var original = entry.Open();
                        original.CopyTo(stream);
                    }
                }
            var second = ManuscriptImport.Parse(output.ToArray(), fileName);
            if (!second.Ok || second.Plan is null)
                throw new InvalidDataException("The reference's prepared chapter structure could not be recovered.");
            chapters = second.Plan.Chapters.Select(c => c with { BodyMarkdown = ReplaceTokens(c.BodyMarkdown) }).ToList();
        }
        // Spacing tokens are restored last, for chapters from either path.
        chapters = chapters.Select(c => c with { Title = ReplaceSpacing(c.Title), BodyMarkdown = ReplaceSpacing(c.BodyMarkdown) }).ToList();
        var source = parsed.Plan with { Chapters = chapters, Style = parsed.Plan.Style };
        var stylesheet = string.Join("\n", css);
        var fonts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Font faces whose family fails BookFontRules.IsSafeFamilyName are skipped. Each url is
        // unescaped and its query or fragment cut, so url("../fonts/Book%20Serif.woff2?v=2") maps
        // "Book Serif.woff2" to its family. A later face for the same file name, compared
        // case-insensitively, overwrites an earlier one.
        foreach (Match face in Regex.Matches(stylesheet, @"@font-face\s*\{([^}]*)\}", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            var family = Regex.Match(face.Groups[1].Value, @"font-family\s*:\s*([^;}]+)", RegexOptions.IgnoreCase).Groups[1].Value.Trim().Trim('"', '\'');
            if (!BookFontRules.IsSafeFamilyName(family)) continue;
            foreach (Match url in Regex.Matches(face.Groups[1].Value, @"url\s*\(([^)]+)\)", RegexOptions.IgnoreCase))
            {
                var target = Uri.UnescapeDataString(url.Groups[1].Value.Trim().Trim('"', '\'')).Split('#', '?')[0];
                fonts[Path.GetFileName(target)] = family;
            }
        }
        // Font-face rules are removed only after the font map has been built from them.
        stylesheet = PublicationStyleRecovery.WithoutFontFaces(stylesheet);
        // The cover comes from the first parse's images, not from the rewritten documents.
        var cover = parsed.Plan.Images.FirstOrDefault(i => i.IsLikelyCover);
        return new PublicationReference(source, stylesheet, opf, headings, images,
            cover is null ? null : new EpubCover(cover.Bytes, cover.ContentType))
        {
            FrontMatterMarkdown = firstHeading >= 0 ? ReplaceSpacing(string.Join("\n\n", frontMatter)) : null,
            BackMatterMarkdown = firstHeading >= 0 ? ReplaceSpacing(string.Join("\n\n", backMatter)) : null,
            FontFamilies = fonts
        };

        // Single pass per token is enough here, because nested block and paragraph tokens were
        // already expanded when their values were created.
        string ReplaceTokens(string markdown)
        {
            foreach (var (token, value) in tokens)
                markdown = markdown.Replace(token, value, StringComparison.Ordinal);
            return markdown;
        }

        string ReplaceSpacing(string markdown)
        {
            foreach (var (token, value) in spacing)
                markdown = markdown.Replace(token, value, StringComparison.Ordinal);
            return markdown;
        }
    }

    /// <summary>
    /// Returns the first h1 whose class list contains chapter-heading, compared case-insensitively.
    /// </summary>
    private static XElement? ChapterHeader(XDocument xml) =>
        xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "h1" && Classes(e).Contains("chapter-heading"));

    /// <summary>
    /// Matter means one of three things: an image-only body, a "type" attribute naming a front or
    /// back matter kind, or a first h1/h2 that ManuscriptChapterSplit.IsMatterTitle accepts.
    /// </summary>
    private static bool IsMatter(XElement body) =>
        (string.IsNullOrWhiteSpace(body.Value) && body.Descendants().Any(e => e.Name.LocalName == "img")) ||
        body.DescendantsAndSelf().Attributes().Any(a => a.Name.LocalName == "type" && a.Value.Split(' ').Any(t => t is "frontmatter" or "backmatter" or "acknowledgments" or "dedication" or "copyright-page" or "colophon")) ||
        (body.Descendants().FirstOrDefault(e => e.Name.LocalName is "h1" or "h2")?.Value is { } title && ManuscriptChapterSplit.IsMatterTitle(title));

    /// <summary>
    /// Matches well-known file names, or any "type" attribute in the document containing cover,
    /// titlepage or toc.
    /// </summary>
    private static bool Structural(string path, XDocument xml)
    {
        var fileName = Path.GetFileName(path).ToLowerInvariant();
        return fileName is "cover.xhtml" or "nav.xhtml" or "toc.xhtml" or "title_page.xhtml" or "titlepage.xhtml" ||
            xml.Descendants().Attributes().Any(a => a.Name.LocalName == "type" &&
                a.Value.Split(' ').Any(t => t is "cover" or "titlepage" or "toc"));
    }

    private static IReadOnlyList<string> ReadSpine(IReadOnlyDictionary<string, ZipArchiveEntry> files)
    {
        // Defaults to the first .opf in dictionary order, and First throws if there is none; the
        // container's rootfile full-path overrides it when present.
        var opfPath = files.Keys.First(k => k.EndsWith(".opf", StringComparison.OrdinalIgnoreCase));
        if (files.TryGetValue("META-INF/container.xml", out var container))
        {
            using var stream = container.Open();
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            opfPath = ReadXml(copy.ToArray()).Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile")?.Attribute("full-path")?.Value ?? opfPath;
        }
        if (!files.TryGetValue(opfPath, out var opfEntry)) throw new InvalidDataException("The EPUB package is missing.");
        using var input = opfEntry.Open();
        using var opfCopy = new MemoryStream(); input.CopyTo(opfCopy);
        var opf = ReadXml(opfCopy.ToArray());
        // When ids repeat, only the first item with that id is kept.
        var manifest = opf.Descendants().Where(e => e.Name.LocalName == "item" && e.Attribute("id") is not null && e.Attribute("href") is not null)
            .DistinctBy(e => e.Attribute("id")!.Value, StringComparer.Ordinal)
            .ToDictionary(e => e.Attribute("id")!.Value, e => e.Attribute("href")!.Value, StringComparer.Ordinal);
        // Itemrefs with a missing or unknown idref are dropped, and hrefs are resolved relative to
        // the package file.
        return opf.Descendants().Where(e => e.Name.LocalName == "itemref").Select(e => e.Attribute("idref")?.Value).Where(id => id is not null && manifest.ContainsKey(id))
            .Select(id => Resolve(opfPath, manifest[id!])).ToArray();
    }

    /// <summary>
    /// Splits on single spaces only and compares class names case-insensitively.
    /// </summary>
    private static HashSet<string> Classes(XElement e) => new((e.Attribute("class")?.Value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
    private static XDocument ReadXml(byte[] bytes)
    {
        using var input = new MemoryStream(bytes);
        // DTDs are ignored and no resolver is set, so no external entity is loaded; whitespace is
        // preserved so text spacing reaches the conversion.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var reader = XmlReader.Create(input, settings);
        return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
    }
    /// <summary>
    /// For example, "OEBPS/text/ch1.xhtml" with "../images/a%20b.png#x" gives "OEBPS/images/a
    /// b.png". A root-level document has no '/', so its prefix is empty, and a ".." above the root
    /// throws.
    /// </summary>
    private static string Resolve(string document, string href)
    {
        var stack = new List<string>();
        foreach (var part in ((document[..(document.LastIndexOf('/') + 1)]) + Uri.UnescapeDataString(href.Split('#')[0])).Split('/'))
            if (part == "..") { if (stack.Count == 0) throw new InvalidDataException("An EPUB asset escapes its archive."); stack.RemoveAt(stack.Count - 1); }
            else if (part.Length > 0 && part != ".") stack.Add(part);
        return string.Join('/', stack);
    }
}
