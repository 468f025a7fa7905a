/*
 * Turns a Word .docx byte array into markdown chapters for the manuscript importer. Parse first
 * streams the zip and the main Word XML parts to enforce the ImportComplexity budgets. Only then
 * does it open the package with the Open XML SDK and walk the body: CollectParagraphs flattens
 * block containers, AddParagraphBlock classifies each paragraph, and CollectRuns gathers its
 * emphasised text. The markdown is split into chapters at single-line "# " headings, and the
 * footnotes and endnotes each chapter cites are appended to it. One WordFormatting instance per
 * parse holds the style table, the default paragraph style and a lazily built note index, which
 * are shared by every step.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Belretor.Domain;

internal static partial class DocxImport
{
    /// <summary>
    /// Returns true only when the bytes pass the zip signature check and the archive has a
    /// word/document.xml entry (case-insensitive, backslashes treated as slashes); any exception
    /// while reading the archive gives false.
    /// </summary>
    public static bool LooksLikeDocx(byte[] bytes)
    {
        if (!ManuscriptImport.LooksZip(bytes)) return false;
        try
        {
            using var s = new MemoryStream(bytes, false);
            using var a = new System.IO.Compression.ZipArchive(s, System.IO.Compression.ZipArchiveMode.Read);
            return a.Entries.Any(e => e.FullName.Replace('\\', '/').Equals("word/document.xml", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception) { return false; }
    }

    public static ImportParseResult Parse(byte[] bytes, string fallbackTitle)
    {
        try
        {
            // Both budget checks run before WordprocessingDocument.Open, so complexity limits are
            // enforced by streaming before the SDK loads the package; an InvalidDataException
            // whose message is exactly "zip slip" maps to zip_unsafe and any other failure to
            // docx_no_text.
            ImportComplexity.EnsureZipBudgets(bytes);
            EnsureDocumentXmlBudgets(bytes);
        }
        catch (ImportTooComplexException) { return ImportParseResult.Fail("too_complex"); }
        catch (System.IO.InvalidDataException e) when (e.Message.Equals("zip slip", StringComparison.Ordinal)) { return ImportParseResult.Fail("zip_unsafe"); }
        catch (Exception) { return ImportParseResult.Fail("docx_no_text"); }

        List<ImportChapter> chapters;
        try
        {
            using var ms = new MemoryStream(bytes, false);
            using var doc = WordprocessingDocument.Open(ms, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return ImportParseResult.Fail("docx_no_text");
            // One WordFormatting serves both the body conversion and the note appending, so styles
            // are indexed once and notes are read at most once.
            var formatting = new WordFormatting(doc.MainDocumentPart);
            var markdown = ToMarkdown(body, formatting);
            if (string.IsNullOrWhiteSpace(markdown)) return ImportParseResult.Fail("docx_no_text");
            chapters = SplitChapters(markdown, fallbackTitle);
            // Notes are appended after splitting, so each chapter receives only the note
            // definitions its own text references.
            AppendReferencedNotes(chapters, formatting);
        }
        catch (ImportTooComplexException) { return ImportParseResult.Fail("too_complex"); }
        catch (Exception) { return ImportParseResult.Fail("docx_no_text"); }

        // Word import supplies no bible entries, so an empty list is passed along with the "docx"
        // source tag and the warning text.
        return ManuscriptImport.Finish(
            fallbackTitle,
            chapters,
            new List<ImportBibleEntry>(),
            "docx",
            "Word import is best-effort markdown. Page layout and some formatting were not kept.");
    }

    /// <summary>
    /// Without a part, no style, numbering, note or hyperlink relationship can be resolved, and
    /// ParagraphStyle yields null for unstyled paragraphs.
    /// </summary>
    internal static string ToMarkdown(Body body) => ToMarkdown(body, new WordFormatting(null));

    private static string ToMarkdown(Body body, WordFormatting formatting)
    {
        var blocks = new List<string>();
        int elements = 0, paragraphs = 0;
        // The counters start at zero for this walk, and blocks are joined by blank lines so each
        // Word paragraph becomes its own markdown block.
        CollectParagraphs(body, formatting, ref elements, ref paragraphs, blocks, 0);
        return string.Join("\n\n", blocks);
    }

    /// <summary>
    /// ChapterBlocks splits with a zero-width lookahead, so each heading stays at the top of its
    /// own piece. Example: "Intro\n\n# Chapter 1\n\nText" gives an "Intro" chapter titled
    /// fallbackTitle, then one whose heading goes to ParseHeading. Chapters are numbered 1, 2, … in
    /// split order.
    /// </summary>
    private static List<ImportChapter> SplitChapters(string markdown, string fallbackTitle)
    {
        var chapters = new List<ImportChapter>();
        foreach (var raw in ChapterBlocks().Split(markdown))
        {
            var body = raw.Trim();
            if (body.Length == 0) continue;
            var title = fallbackTitle;
            int? order = null;
            if (body.StartsWith("# ", StringComparison.Ordinal))
            {
                int nl = body.IndexOf('\n');
                (order, title) = ManuscriptChapterSplit.ParseHeading(nl < 0 ? body[2..] : body.Substring(2, nl - 2));
                // A heading with nothing after it still yields a chapter, with an empty body.
                body = nl < 0 ? "" : body[(nl + 1)..].Trim();
            }
            chapters.Add(new ImportChapter(chapters.Count + 1, title, body, order));
        }
        return chapters;
    }

    /// <summary>
    /// Resolves note markers breadth-first per chapter. Markers found inside a note's own content
    /// are queued too, so notes cited only from other notes are still appended, and the seen set
    /// keeps duplicates and self-references from being appended twice or looping. The element,
    /// paragraph and character counters run across all chapters, so the budgets cover the whole
    /// document.
    /// </summary>
    private static void AppendReferencedNotes(List<ImportChapter> chapters, WordFormatting formatting)
    {
        int elements = 0, paragraphs = 0, extractedCharacters = 0;
        for (var i = 0; i < chapters.Count; i++)
        {
            var text = new StringBuilder(chapters[i].BodyMarkdown);
            var pending = new Queue<string>(NoteMarkers().Matches(chapters[i].BodyMarkdown).Select(m => m.Groups[1].Value));
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (pending.TryDequeue(out var marker))
            {
                if (!seen.Add(marker)) continue;
                var note = formatting.Note(marker);
                if (note == null) continue;
                var blocks = new List<string>();
                CollectParagraphs(note, formatting, ref elements, ref paragraphs, blocks, 0);
                var content = string.Join("\n\n", blocks).Trim();
                if (content.Length == 0) continue;
                // Continuation lines are indented four spaces so a multi-paragraph note stays
                // inside its definition. Example: footnote-2 with "A\n\nB" appends
                // "\n\n[^footnote-2]: A\n    \n    B".
                foreach (Match nested in NoteMarkers().Matches(content)) pending.Enqueue(nested.Groups[1].Value);
                text.Append("\n\n[^").Append(marker).Append("]: ")
                    .Append(content.Replace("\n", "\n    ", StringComparison.Ordinal));
            }
            // Counts the whole chapter length, body plus appended notes, toward the running
            // extracted-character total.
            ImportComplexity.AddExtractedCharacters(ref extractedCharacters, text.Length);
            chapters[i] = chapters[i] with { BodyMarkdown = text.ToString() };
        }
    }

    /// <summary>
    /// Streams only the document, styles, numbering, footnotes and endnotes parts, with one set of
    /// counters so the limits apply to their combined totals. DTDs are prohibited, so a DOCTYPE
    /// raises an XmlException, which Parse reports as docx_no_text. Any element with local name "p"
    /// counts as a paragraph, whatever its namespace.
    /// </summary>
    private static void EnsureDocumentXmlBudgets(byte[] bytes)
    {
        using var source = new MemoryStream(bytes, false);
        using var archive = new System.IO.Compression.ZipArchive(source, System.IO.Compression.ZipArchiveMode.Read);
        var entries = archive.Entries.Where(entry =>
        {
            var name = entry.FullName.Replace('\\', '/').ToLowerInvariant();
            return name == "word/document.xml" || name == "word/styles.xml" || name == "word/numbering.xml"
                || name == "word/footnotes.xml" || name == "word/endnotes.xml";
        });
        int elements = 0;
        int paragraphs = 0;
        int characters = 0;
        foreach (var entry in entries)
        {
            using var stream = entry.Open();
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = true,
            });
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    ImportComplexity.AddDocxElement(ref elements);
                    if (reader.LocalName == "p") ImportComplexity.AddDocxParagraph(ref paragraphs);
                }
                else if (reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace)
                    ImportComplexity.AddExtractedCharacters(ref characters, reader.Value.Length);
            }
        }
    }

    /// <summary>
    /// Paragraphs go to AddParagraphBlock, and every other element is recursed into with depth + 1.
    /// Paragraphs inside tables or other containers therefore become separate blocks in document
    /// order, and the container structure is dropped. Note elements are walked the same way.
    /// </summary>
    private static void CollectParagraphs(OpenXmlElement parent, WordFormatting formatting,
        ref int elements, ref int paragraphs, List<string> blocks, int depth)
    {
        ImportComplexity.EnsureWriterDepth(depth);
        foreach (var child in parent.Elements())
        {
            ImportComplexity.AddDocxElement(ref elements);
            switch (child)
            {
                case Paragraph paragraph:
                    ImportComplexity.AddDocxParagraph(ref paragraphs);
                    AddParagraphBlock(paragraph, formatting, ref elements, blocks);
                    break;
                default:
                    CollectParagraphs(child, formatting, ref elements, ref paragraphs, blocks, depth + 1);
                    break;
            }
        }
    }

    /// <summary>
    /// Emphasis is applied per line, and a line break inside a run becomes a markdown hard break.
    /// Example: bold "Hello\nworld" gives "**Hello**  \n**world**". Classification then follows a
    /// fixed order: scene break, heading, quote, list, plain chapter pattern, plain text. A
    /// "Chapter 3" paragraph in a Heading2 style therefore becomes "## " and does not start a
    /// chapter.
    /// </summary>
    private static void AddParagraphBlock(Paragraph paragraph, WordFormatting formatting, ref int elements, List<string> blocks)
    {
        var formatted = new List<FormattedText>();
        var paragraphStyle = formatting.ParagraphStyle(paragraph);
        foreach (var child in paragraph.Elements()) CollectRuns(child, paragraphStyle, null, formatting, ref elements, formatted, 0);
        var text = new StringBuilder();
        foreach (var run in formatted)
        {
            var wrapped = string.Join("  \n", run.Text.Split('\n').Select(line => Emphasize(line, run.Bold, run.Italic)));
            if (run.Href != null)
                wrapped = $"[{MarkdownHref.EscapeLabel(wrapped)}]({MarkdownHref.FormatDestination(run.Href)})";
            text.Append(wrapped);
        }
        var result = text.ToString().Trim();
        // Empty paragraphs add no block, so they cannot produce extra blank separators.
        if (result.Length == 0) return;
        // A scene break is detected from a SceneBreak style anywhere in the style chain, or from a
        // literal "* * *" or "***" line.
        if (formatting.StyleChain(paragraphStyle).Any(style => WordFormatting.StyleId(style).Equals("SceneBreak", StringComparison.OrdinalIgnoreCase))
            || result == "* * *" || result == "***") { blocks.Add("---"); return; }
        int? level = HeadingLevel(paragraph, formatting, paragraphStyle);
        if (level is >= 1 and <= 6) blocks.Add($"{new string('#', level.Value)} {StripHeadingMarkup(result)}");
        else if (IsQuoteStyle(paragraphStyle) || formatting.StyleChain(paragraphStyle).Any(style => IsQuoteStyle(WordFormatting.StyleId(style))))
            blocks.Add(ManuscriptMarkup.BlockQuote(result));
        else if (formatting.ListPrefix(paragraph, paragraphStyle) is string prefix) blocks.Add(prefix + result);
        else if (PlainChapterHeading().IsMatch(result)) blocks.Add($"# {StripHeadingMarkup(result)}");
        else blocks.Add(result);
    }

    /// <summary>
    /// Keeps surrounding whitespace outside the markers, so " word " in italics becomes " *word* ".
    /// Whitespace-only text is returned unchanged, with no markers.
    /// </summary>
    private static string Emphasize(string text, bool bold, bool italic)
    {
        var core = text.Trim();
        if (core.Length == 0) return text;
        var marker = bold && italic ? "***" : bold ? "**" : italic ? "*" : "";
        var leading = text[..(text.Length - text.TrimStart().Length)];
        var trailing = text[(text.TrimEnd().Length)..];
        return leading + marker + core + marker + trailing;
    }

    /// <summary>
    /// Walks the inline tree under a paragraph. A Hyperlink sets href for its descendants only,
    /// because href is passed by value. Runs map their direct children to text: breaks become
    /// newlines, tabs become spaces, and hyphens and note references become their characters and
    /// markers. Any other run child is dropped.
    /// </summary>
    private static void CollectRuns(OpenXmlElement node, string? paragraphStyle, string? href, WordFormatting formatting,
        ref int elements, List<FormattedText> runs, int depth)
    {
        ImportComplexity.EnsureWriterDepth(depth);
        ImportComplexity.AddDocxElement(ref elements);
        if (node is Hyperlink hyperlink) href = formatting.Hyperlink(hyperlink);
        if (node is Run run)
        {
            var runText = new StringBuilder();
            foreach (var child in run.ChildElements)
            {
                ImportComplexity.AddDocxElement(ref elements);
                switch (child)
                {
                    case Text value:
                        runText.Append(value.Text);
                        break;
                    case Break or CarriageReturn:
                        runText.Append('\n');
                        break;
                    case TabChar:
                        runText.Append(' ');
                        break;
                    case NoBreakHyphen:
                        // Non-breaking hyphen character, U+2011.
                        runText.Append('‑');
                        break;
                    case SoftHyphen:
                        runText.Append('\u00AD');
                        break;
                    case FootnoteReference or EndnoteReference:
                        runText.Append(WordFormatting.NoteMarker(child));
                        break;
                    case Drawing:
                        AppendDrawingDescription(child, runText, depth + 1);
                        break;
                }
            }
            // A run that yields no text is skipped entirely, so the runs around it can still
            // merge.
            if (runText.Length == 0) return;
            var emphasis = formatting.Emphasis(paragraphStyle, run.RunProperties);
            var bold = emphasis.Bold;
            var italic = emphasis.Italic;
            var fragment = runText.ToString();
            // Adjacent runs with the same bold, italic and link are merged, so a word split across
            // runs is wrapped once: "**He**" plus "**llo**" becomes "**Hello**".
            if (runs.Count > 0)
            {
                var last = runs[^1];
                if (last.Bold == bold && last.Italic == italic && last.Href == href) { runs[^1] = last with { Text = last.Text + fragment }; return; }
            }
            runs.Add(new FormattedText(fragment, bold, italic, href));
            return;
        }
        foreach (var child in node.Elements()) CollectRuns(child, paragraphStyle, href, formatting, ref elements, runs, depth + 1);
    }

    /// <summary>
    /// Searches the drawing for docPr elements and appends their descr attribute, falling back to
    /// title. Attributes are matched by local name in any namespace. A missing attribute yields a
    /// null Value, so nothing is appended for it.
    /// </summary>
    private static void AppendDrawingDescription(OpenXmlElement node, StringBuilder text, int depth)
    {
        ImportComplexity.EnsureWriterDepth(depth);
        if (node.LocalName == "docPr")
        {
            var attributes = node.GetAttributes();
            var description = attributes.FirstOrDefault(a => a.LocalName == "descr").Value;
            if (string.IsNullOrWhiteSpace(description)) description = attributes.FirstOrDefault(a => a.LocalName == "title").Value;
            if (!string.IsNullOrWhiteSpace(description)) text.Append(description);
            return;
        }
        foreach (var child in node.Elements()) AppendDrawingDescription(child, text, depth + 1);
    }

    /// <summary>
    /// Removes emphasis that wraps the whole heading text: "**Title**" and "***Title***" both
    /// become "Title", and "*Title*" is handled by the second check.
    /// </summary>
    private static string StripHeadingMarkup(string value)
    {
        var result = value.Trim();
        if (result.StartsWith("**", StringComparison.Ordinal) && result.EndsWith("**", StringComparison.Ordinal))
            result = result.Trim('*').Trim();
        if (result.StartsWith('*') && result.EndsWith('*'))
            result = result.Trim('*').Trim();
        return result;
    }

    /// <summary>
    /// A direct outline level wins outright. Levels 0–5 map to headings 1–6, and 6 or more returns
    /// null without consulting styles. Otherwise the style chain is checked from the most derived
    /// style up, so a "MyHeading" style based on "Heading2" yields 2 unless MyHeading has its own
    /// outline level. The final styleId check covers ids with no entry in the styles part, where
    /// the chain is empty.
    /// </summary>
    private static int? HeadingLevel(Paragraph paragraph, WordFormatting formatting, string? styleId)
    {
        if (paragraph.ParagraphProperties?.OutlineLevel?.Val?.Value is int outline)
            return outline >= 6 ? null : outline + 1;
        foreach (var style in formatting.StyleChain(styleId).Reverse())
        {
            var id = WordFormatting.StyleId(style);
            if (id.Equals("Title", StringComparison.OrdinalIgnoreCase)) return 1;
            if (id.Equals("Subtitle", StringComparison.OrdinalIgnoreCase)) return 2;
            var heading = HeadingStyle().Match(id);
            if (heading.Success && int.TryParse(heading.Groups[1].Value, out var level)) return Math.Clamp(level, 1, 6);
            if (int.TryParse(WordFormatting.Val(WordFormatting.Child(WordFormatting.Child(style, "pPr"), "outlineLvl")), out var outlineLevel))
                return outlineLevel >= 6 ? null : outlineLevel + 1;
        }
        if (styleId is not null)
        {
            if (styleId.Equals("Title", StringComparison.OrdinalIgnoreCase)) return 1;
            if (styleId.Equals("Subtitle", StringComparison.OrdinalIgnoreCase)) return 2;
            var heading = HeadingStyle().Match(styleId);
            if (heading.Success && int.TryParse(heading.Groups[1].Value, out var level)) return Math.Clamp(level, 1, 6);
        }
        return null;
    }

    /// <summary>
    /// Null or any other id gives false; the comparison is case-insensitive.
    /// </summary>
    private static bool IsQuoteStyle(string? styleId) => string.Equals(styleId, "Quote", StringComparison.OrdinalIgnoreCase)
        || string.Equals(styleId, "IntenseQuote", StringComparison.OrdinalIgnoreCase)
        || string.Equals(styleId, "BlockText", StringComparison.OrdinalIgnoreCase)
        || string.Equals(styleId, "BlockQuote", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Style and part lookups for a single parse. The constructor indexes styles by id
    /// case-insensitively, with later duplicates replacing earlier ones. It keeps
    /// docDefaults/rPrDefault, and the last paragraph style flagged as default becomes the fallback
    /// paragraph style.
    /// </summary>
    private sealed class WordFormatting
    {
        private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private readonly MainDocumentPart? _part;
        private bool _notesRead;
        private readonly OpenXmlElement? _defaults;
        private readonly string? _defaultParagraphStyle;
        private readonly Dictionary<string, OpenXmlElement> _styles = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, OpenXmlElement> _notes = new(StringComparer.Ordinal);

        public WordFormatting(MainDocumentPart? part)
        {
            _part = part;
            if (part?.StyleDefinitionsPart?.Styles is not { } styles) return;
            _defaults = Child(Child(styles, "docDefaults"), "rPrDefault");
            foreach (var style in styles.Elements().Where(s => s.LocalName == "style"))
            {
                var id = StyleId(style);
                if (id.Length > 0) _styles[id] = style;
                if (Attribute(style, "type") == "paragraph" && Attribute(style, "default") is "1" or "true" or "on")
                    _defaultParagraphStyle = id;
            }
        }

        /// <summary>
        /// Paragraphs with no direct style fall back to the document's default paragraph style,
        /// which may be null.
        /// </summary>
        public string? ParagraphStyle(Paragraph paragraph) =>
            paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? _defaultParagraphStyle;

        /// <summary>
        /// Follows basedOn links upward. The seen set stops cycles, and depth is checked on each
        /// step. The result is root-first, so later entries are the more derived ones: Quote based
        /// on Normal gives [Normal, Quote]. A basedOn target missing from the styles part is
        /// represented by a placeholder Style carrying only its id, so id checks still see it. An
        /// unknown starting id gives an empty chain.
        /// </summary>
        public IEnumerable<OpenXmlElement> StyleChain(string? id)
        {
            var chain = new List<OpenXmlElement>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (id is not null && seen.Add(id) && _styles.TryGetValue(id, out var style))
            {
                ImportComplexity.EnsureWriterDepth(chain.Count);
                chain.Add(style);
                id = Val(Child(style, "basedOn"));
                if (id is not null && id.Length > 0 && !_styles.ContainsKey(id))
                {
                    chain.Add(new Style { StyleId = id });
                    break;
                }
            }
            chain.Reverse();
            return chain;
        }

        /// <summary>
        /// Starts from the document defaults. Every style in the paragraph chain, then the run
        /// style chain, that enables b or i flips the current value, and direct run properties then
        /// set it outright. Example: defaults off, a paragraph style with b and a run style with b
        /// gives not bold; adding a direct &lt;w:b/&gt; makes it bold.
        /// </summary>
        public (bool Bold, bool Italic) Emphasis(string? paragraphStyle, RunProperties? direct)
        {
            var defaults = Child(_defaults, "rPr");
            bool bold = Enabled(Child(defaults, "b")), italic = Enabled(Child(defaults, "i"));
            var runStyle = Val(Child(direct, "rStyle"));
            foreach (var style in StyleChain(paragraphStyle).Concat(StyleChain(runStyle)))
            {
                var properties = Child(style, "rPr");
                if (Enabled(Child(properties, "b"))) bold = !bold;
                if (Enabled(Child(properties, "i"))) italic = !italic;
            }
            var directBold = Child(direct, "b");
            if (directBold != null) bold = Enabled(directBold);
            var directItalic = Child(direct, "i");
            if (directItalic != null) italic = Enabled(directItalic);
            return (bold, italic);
        }

        /// <summary>
        /// Resolves the relationship id against the part's hyperlink relationships and keeps the
        /// target only if TrySanitize accepts it with relative targets disallowed; otherwise the
        /// run is emitted as unlinked text.
        /// </summary>
        public string? Hyperlink(Hyperlink link)
        {
            var id = link.Id?.Value;
            var relationship = _part?.HyperlinkRelationships.FirstOrDefault(r => r.Id == id);
            return MarkdownHref.TrySanitize(relationship?.Uri.OriginalString, out var sanitized, allowRelative: false)
                ? sanitized : null;
        }

        /// <summary>
        /// Example: a footnoteReference with id 3 gives "[^footnote-3]". A non-numeric id gives "",
        /// so no marker is inserted. Negative ids produce "footnote--1", which the NoteMarkers
        /// pattern also accepts.
        /// </summary>
        public static string NoteMarker(OpenXmlElement reference)
        {
            if (!long.TryParse(Attribute(reference, "id"), out var number)) return "";
            var kind = reference.LocalName == "footnoteReference" ? "footnote" : "endnote";
            return $"[^{kind}-{number.ToString(CultureInfo.InvariantCulture)}]";
        }

        /// <summary>
        /// Both note parts are indexed on the first call only; unknown markers return null.
        /// </summary>
        public OpenXmlElement? Note(string marker)
        {
            if (!_notesRead)
            {
                IndexNotes(_part?.FootnotesPart?.Footnotes, "footnote");
                IndexNotes(_part?.EndnotesPart?.Endnotes, "endnote");
                _notesRead = true;
            }
            return _notes.GetValueOrDefault(marker);
        }

        /// <summary>
        /// Only notes with no type or type "normal" are indexed, so separator-type notes never
        /// become definitions. Keys match NoteMarker's format, and a repeated id replaces the
        /// earlier note.
        /// </summary>
        private void IndexNotes(OpenXmlElement? root, string kind)
        {
            if (root == null) return;
            foreach (var note in root.Elements().Where(e => e.LocalName == kind))
            {
                var type = Attribute(note, "type");
                if (type != "" && type != "normal") continue;
                if (long.TryParse(Attribute(note, "id"), out var id))
                    _notes[$"{kind}-{id.ToString(CultureInfo.InvariantCulture)}"] = note;
            }
        }

        /// <summary>
        /// Takes numPr from the most derived style in the chain that has one, and a direct
        /// numbering element on the paragraph overrides it. A missing numId or numId "0" means no
        /// list. An unparsable ilvl becomes level 0, and levels are clamped to 0–8. The prefix is
        /// four spaces per level plus "- " for bullets or an unresolved definition, otherwise "1.
        /// ". Example: ilvl 2 decimal gives eight spaces then "1. ".
        /// </summary>
        public string? ListPrefix(Paragraph paragraph, string? styleId)
        {
            OpenXmlElement? numbering = null;
            foreach (var style in StyleChain(styleId)) numbering = Child(Child(style, "pPr"), "numPr") ?? numbering;
            numbering = paragraph.ParagraphProperties?.NumberingProperties ?? (OpenXmlElement?)numbering;
            var id = numbering is null ? null : Val(Child(numbering, "numId"));
            if (id == null || id == "0") return null;
            int.TryParse(Val(Child(numbering, "ilvl")), out var level);
            level = Math.Clamp(level, 0, 8);
            var numbers = _part?.NumberingDefinitionsPart?.Numbering;
            var instance = numbers?.Elements().FirstOrDefault(n => n.LocalName == "num" && Attribute(n, "numId") == id);
            var abstractId = Val(Child(instance, "abstractNumId"));
            var abstractNumber = numbers?.Elements().FirstOrDefault(n => n.LocalName == "abstractNum" && Attribute(n, "abstractNumId") == abstractId);
            var definition = abstractNumber?.Elements().FirstOrDefault(n => n.LocalName == "lvl" && Attribute(n, "ilvl") == level.ToString(CultureInfo.InvariantCulture));
            var format = Val(Child(definition, "numFmt"));
            return new string(' ', level * 4) + (format is null or "bullet" ? "- " : "1. ");
        }

        /// <summary>
        /// A present element with no val counts as on (Attribute returns ""); only "0", "false" and
        /// "off" turn it off.
        /// </summary>
        private static bool Enabled(OpenXmlElement? property)
        {
            if (property == null) return false;
            var value = Val(property);
            return value is not ("0" or "false" or "off");
        }
        /// <summary>
        /// Matches by local name in any namespace and returns the first match, or null when either
        /// the parent or the child is missing.
        /// </summary>
        public static OpenXmlElement? Child(OpenXmlElement? parent, string name) =>
            parent?.Elements().FirstOrDefault(e => e.LocalName == name);
        public static string? Val(OpenXmlElement? element) => element == null ? null : Attribute(element, "val");
        public static string StyleId(OpenXmlElement style) => Attribute(style, "styleId");
        /// <summary>
        /// Reads only attributes in the Word main namespace and returns "" when the attribute is
        /// absent.
        /// </summary>
        private static string Attribute(OpenXmlElement element, string name) =>
            element.GetAttributes().FirstOrDefault(a => a.LocalName == name && a.NamespaceUri == WordNamespace).Value ?? "";
    }

    /// <summary>
    /// One stretch of paragraph text with uniform emphasis and link target; CollectRuns replaces it
    /// with a copy when merging.
    /// </summary>
    private sealed record FormattedText(string Text, bool Bold, bool Italic, string? Href);

    /// <summary>
    /// The captured group is the Note lookup key, such as "footnote-3" or "endnote--1".
    /// </summary>
    [GeneratedRegex(@"\[\^((?:footnote|endnote)--?\d+)\]")]
    private static partial Regex NoteMarkers();

    /// <summary>
    /// Anchored at the start and case-insensitive; the \b keeps "Prologues" from matching.
    /// </summary>
    [GeneratedRegex(@"^(?:Chapter\s+\d+|Prologue\b|Epilogue\b)", RegexOptions.IgnoreCase)]
    private static partial Regex PlainChapterHeading();

    /// <summary>
    /// Zero-width split point before any line that is exactly "# " plus text with no further '#'.
    /// "## Part" and "# A # B" do not split.
    /// </summary>
    [GeneratedRegex(@"(?=^# [^#\n]+$)", RegexOptions.Multiline)]
    private static partial Regex ChapterBlocks();

    /// <summary>
    /// Accepts "Heading1" and "heading 2" alike and captures the level digits.
    /// </summary>
    [GeneratedRegex(@"^Heading\s*(\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex HeadingStyle();
}
