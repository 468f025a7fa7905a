/*
 * Turns an XHTML chapter fragment into Markdown in two passes. First it cuts the input down to the
 * body content, strips script and style blocks, and builds an HtmlNode tree with a forgiving
 * stack-based scanner. Then WriteBlocks walks the tree and emits one string per Markdown block.
 * FlushQuoteRun handles containers whose children mix inline runs and blocks, and Inline flattens
 * runs into emphasis, link and code markers. Caller hints are merged over defaults and supply the
 * class names used for scene breaks, quotes, emphasis, centring and drop caps. A node counter and
 * the recursion depth are passed to ImportComplexity throughout.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>
/// Converts a chapter XHTML fragment into portable Markdown for the writer.
/// Hand-rolled for Belretor's constrained book dialect (paragraphs, em/strong/u,
/// blockquote, hr, headings, links as text) rather than a general converter:
/// unknown tags flatten to their text, markup-only wrappers drop out, and
/// styled spans/divs contribute their children instead of leaking raw markup.
/// </summary>
internal static partial class HtmlToMarkdown
{
    /// <summary>
    /// Elements that never hold children: the parser adds them as leaf nodes and never pushes them,
    /// even when written without a trailing slash.
    /// </summary>
    private static readonly HashSet<string> VoidTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input",
        "link", "meta", "param", "source", "track", "wbr"
    };

    /// <summary>
    /// Decides two things: whether FlushQuoteRun treats a child as part of an inline run or as its
    /// own block, and which opening tags make MaybeCloseParagraph end an open paragraph.
    /// </summary>
    private static readonly HashSet<string> BlockTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "section", "article", "header", "footer", "aside", "main",
        "nav", "blockquote", "ul", "ol", "li", "h1", "h2", "h3", "h4", "h5", "h6",
        "table", "tr", "thead", "tbody", "tfoot", "pre", "hr", "figure"
    };

    /// <summary>
    /// ShouldSkip runs before any block handling, so these elements vanish with all their
    /// descendants; "nav" is dropped even though it is also listed in BlockTags.
    /// </summary>
    private static readonly HashSet<string> SkipTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "svg", "head", "title", "nav"
    };

    // Producer running heads/bylines/kickers the generic writer toolchain
    // exports as paratext; a Belretor-specific export covers the rest via hints.
    private static readonly HashSet<string> SkipClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "running-header", "running-footer", "kicker", "chapter-kicker", "byline",
        "arc-banner", "arc-mark", "toc", "print-toc", "title-page", "colophon"
    };

    /// <summary>
    /// Entries are already folded: HasFoldedClass removes hyphens and underscores before the
    /// lookup, so "chapter-number" and "chapter_num" both match.
    /// </summary>
    private static readonly HashSet<string> ChapterNumberClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "chapternumber", "chapternum", "chapterordinal"
    };

    /// <summary>
    /// Folded like ChapterNumberClasses, so "chapter-title" or "Chapter_Name" counts as a chapter
    /// opener.
    /// </summary>
    private static readonly HashSet<string> ChapterTitleClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "chaptertitle", "chapterheading", "chaptername"
    };

    /// <summary>
    /// Tag is null for text nodes, whose Text holds the raw, still entity-encoded source text and
    /// whose Attrs is null. Element nodes have empty Text and a lower-cased tag name, except the
    /// synthetic root "body".
    /// </summary>
    private sealed record HtmlNode(
        string? Tag,
        Dictionary<string, string>? Attrs,
        string Text,
        List<HtmlNode> Children);

    /// <summary>Converts an XHTML body fragment to Markdown.</summary>
    public static string Convert(string html) => Convert(html, null);

    /// <summary>
    /// Starts a fresh node counter for callers that do not share one across conversions.
    /// </summary>
    public static string Convert(string html, HtmlMarkdownHints? hints)
    {
        var nodes = 0;
        return Convert(html, hints, ref nodes);
    }

    /// <summary>
    /// The ref counter accumulates across calls, so several fragments can be charged against one
    /// ImportComplexity node budget.
    /// </summary>
    public static string Convert(string html, HtmlMarkdownHints? hints, ref int nodes)
    {
        // Empty or whitespace-only input returns an empty string without parsing.
        if (string.IsNullOrWhiteSpace(html))
        {
            return "";
        }

        // Every lookup below reads the merged hints, never the caller's raw object.
        var effective = HtmlMarkdownHints.Default.Merge(hints);

        var body = html;
        // The pattern is greedy and single-line, so it takes everything from the first opening
        // body tag to the last closing one; with no body element the whole input is used.
        var match = Body().Match(html);
        if (match.Success) body = match.Groups[1].Value;
        // Script and style contents are removed before parsing so their text never becomes text
        // nodes; SkipTags still catches any that escape this pattern.
        body = ScriptOrStyle().Replace(body, "");

        var root = ParseFragment(body, ref nodes);

        var blocks = new List<string>();
        // Depth starts at zero; each recursive helper passes depth + 1 to its children.
        WriteBlocks(root, effective, blocks, 0);

        // Blocks are separated by one blank line and whitespace-only blocks are dropped. Runs of
        // three or more newlines inside blocks collapse to exactly two, and the result is trimmed.
        return string.Join("\n\n", blocks.Where(block => !string.IsNullOrWhiteSpace(block)))
            is var joined
            ? CollapseBlank().Replace(joined, "\n\n").Trim()
            : "";
    }

    /// <summary>
    /// The cases are tried in a fixed order and the first match wins. Moving a case changes output:
    /// chapter openers must come before headings, and scene breaks before lists and paragraphs.
    /// </summary>
    private static void WriteBlocks(
        HtmlNode node,
        HtmlMarkdownHints hints,
        List<string> blocks,
        int depth)
    {
        ImportComplexity.EnsureWriterDepth(depth);

        // A text node sitting directly under a block container becomes its own block after
        // whitespace collapsing.
        if (node.Tag is null)
        {
            // Stray text between blocks: tolerate it inside the flow.
            var text = CollapseWs(node.Text);
            if (text.Length > 0) blocks.Add(text);
            return;
        }

        // Skipped nodes contribute nothing, including any descendants.
        if (ShouldSkip(node, hints, depth)) return;

        var tag = node.Tag;
        // Chapter openers are checked before headings, so an h2 carrying a chapter-title class
        // still comes out as a level-one "# " line.
        if (IsChapterOpener(node))
        {
            var title = ChapterOpenerTitle(node, hints, depth);
            // When no title text is found, the opener is treated as a plain wrapper and its
            // children are written as blocks.
            if (title.Length > 0)
                blocks.Add("# " + title);
            else
                FlushQuoteRun(node, hints, blocks, depth);
            return;
        }

        // The parser lower-cases tag names, so these literal comparisons are enough.
        if (tag is "h1" or "h2" or "h3" or "h4" or "h5" or "h6")
        {
            var text = Inline(node, hints, depth).Trim();
            if (text.Length > 0)
                blocks.Add(new string('#', tag[1] - '0') + " " + StripHeadingMarkup(text));
            return;
        }

        // An hr or any element with a scene-break class becomes a rule, whatever text it contains.
        if (tag == "hr" || HasClass(node, hints.SceneBreakClasses))
        {
            blocks.Add("---");
            return;
        }

        // Lists are one block: MarkdownToDocx treats *every* line of a block as
        // a list item (it splits on '\n' for list blocks), so items are joined
        // into a single block instead of one block apiece. Prose items in the
        // same block still land as separate paragraphs via the run splitting.
        if (tag is "ul" or "ol")
        {
            // Example: start="5" numbers items 5., 6., …; an li with value="10" resets the
            // counter, so that item is 10. and the next is 11.
            var items = new List<string>();
            var number = 1;
            if (int.TryParse(Attr(node, "start"), out var start)) number = start;
            // Only direct li children are read; stray text or other elements directly inside the
            // list are dropped.
            foreach (var child in node.Children.Where(c => c.Tag == "li"))
            {
                if (int.TryParse(Attr(child, "value"), out var piece)) number = piece;
                var itemBlocks = new List<string>();
                // Item content goes through FlushQuoteRun, so prose and nested blocks inside one
                // item become paragraphs joined by blank lines.
                FlushQuoteRun(child, hints, itemBlocks, depth + 1);
                var itemText = string.Join("\n\n", itemBlocks).Trim();
                // Empty items are skipped before the counter advances, so they do not consume a
                // number.
                if (itemText.Length == 0) continue;
                var marker = tag == "ol" ? $"{number++}. " : "- ";
                // Continuation lines are indented by the marker width: "12. " is four characters,
                // so each following line gets four spaces.
                var indent = new string(' ', marker.Length);
                items.Add(marker + itemText.Replace("\n", "\n" + indent, StringComparison.Ordinal));
            }

            if (items.Count > 0) blocks.Add(string.Join('\n', items));
            return;
        }

        if (tag == "img")
        {
            // For an img, Inline returns its alt attribute, so an image block becomes its alt text
            // or disappears.
            var alt = Inline(node, hints, depth).Trim();
            if (alt.Length > 0) blocks.Add(alt);
            return;
        }

        if (tag == "pre")
        {
            // RawText keeps source whitespace and decodes entities; only trailing whitespace is
            // trimmed before fencing.
            var raw = RawText(node, depth).TrimEnd();
            if (raw.Length > 0) blocks.Add("```\n" + raw + "\n```");
            return;
        }

        // A leaf block whose text opens with a memo keyword such as "TO:" or "Date :" is rendered
        // as a quote, like real quotes and epigraphs.
        if (IsQuote(node, hints) ||
            (IsLeafBlock(node) && LooksLikeLetterHeader(Inline(node, hints, depth))))
        {
            var quote = QuoteMarkdown(node, hints, depth);
            if (quote.Length > 0) blocks.Add(quote);
            return;
        }

        if (tag == "blockquote")
        {
            var quote = QuoteMarkdown(node, hints, depth);
            if (quote.Length > 0) blocks.Add(quote);
            return;
        }

        // A p, or a div or span holding only inline children, becomes one paragraph.
        if (tag is "p" || IsLeafBlock(node))
        {
            var paragraph = ParagraphMarkdown(node, hints, depth);
            if (paragraph.Length > 0) blocks.Add(paragraph);
            return;
        }

        // Transparent wrapper (body, section, article, …): keep its block
        // children in document order as top-level blocks.
        FlushQuoteRun(node, hints, blocks, depth);
    }

    /// <summary>
    /// Preserves interleaving of block quotes and prose at the same nesting
    /// level. Inline runs are flushed before quotes so "prose, quote, prose"
    /// never collapses into a single paragraph.
    /// </summary>
    private static void FlushQuoteRun(
        HtmlNode node,
        HtmlMarkdownHints hints,
        List<string> blocks,
        int depth)
    {
        // quoteLines gathers letter-header paragraphs so that consecutive ones merge into a single
        // quote block; inline gathers adjacent inline siblings into one paragraph.
        var quoteLines = new List<string>();
        var inline = new StringBuilder();

        // CollapseInline squeezes horizontal whitespace, removes spaces before newlines and turns
        // each remaining newline from a br into a Markdown hard break (two spaces plus newline).
        void FlushInline()
        {
            var text = CollapseInline(inline.ToString()).Trim();
            if (text.Length > 0) blocks.Add(text);
            inline.Clear();
        }

        void FlushQuote()
        {
            if (quoteLines.Count == 0) return;
            blocks.Add(JoinQuoted(quoteLines));
            quoteLines.Clear();
        }

        foreach (var child in node.Children)
        {
            // Skip checks are repeated per child because a skipped child must not break or join
            // the surrounding inline run.
            if (ShouldSkip(child, hints, depth + 1)) continue;

            // Text, inline elements, br (not listed in BlockTags) and unknown tags all join the
            // current inline run.
            if (child.Tag is null || !BlockTags.Contains(child.Tag))
            {
                var text = Inline(child, hints, depth + 1);
                // Whitespace-only text is dropped only at the start of a run; between inline
                // elements it is kept, so "a <em>b</em>" keeps its space.
                if (text.Trim().Length == 0 && inline.Length == 0) continue;
                // Inline content ends any pending letterhead quote, so prose after a memo header
                // is not pulled into the quote.
                FlushQuote();
                inline.Append(text);
                continue;
            }

            // A block child closes the inline run, so prose before it stays a separate paragraph.
            FlushInline();

            if (IsQuote(child, hints) || child.Tag == "blockquote" ||
                (child.Tag == "p" && LooksLikeLetterHeader(Inline(child, hints, depth + 1))))
            {
                var quote = QuoteMarkdown(child, hints, depth + 1);
                if (quote.Length == 0) continue;
                // Quoted p children are unquoted and pooled. Example: <p>FROM: A</p><p>TO: B</p>
                // yields "> FROM: A", "> " and "> TO: B" as one block, with a blank quoted line
                // between the two headers.
                if (child.Tag == "p")
                {
                    foreach (var line in quote.Split('\n'))
                        quoteLines.Add(line.StartsWith('>') ? line[1..].TrimStart() : line);
                    continue;
                }

                // Other quotes, such as a blockquote or a div with a quote class, end any pooled
                // lines and emit their own block.
                FlushQuote();
                blocks.Add(quote);
                continue;
            }

            FlushQuote();
            // Any other block child is dispatched through WriteBlocks at the next depth.
            WriteBlocks(child, hints, blocks, depth + 1);
        }

        // Whatever run is still open when the children end is emitted in place.
        FlushInline();
        FlushQuote();
    }

    /// <summary>A block-tagged node whose children are all inline content.</summary>
    private static bool IsLeafBlock(HtmlNode node) =>
        node.Tag is "p" or "li" or "td" or "th" or "figcaption"
        || ((string.Equals(node.Tag, "div", StringComparison.OrdinalIgnoreCase)
             || string.Equals(node.Tag, "span", StringComparison.OrdinalIgnoreCase))
            && node.Children.All(child =>
                child.Tag is null
                || !BlockTags.Contains(child.Tag)
                || string.Equals(child.Tag, "br", StringComparison.OrdinalIgnoreCase)
                || string.Equals(child.Tag, "span", StringComparison.OrdinalIgnoreCase)
                || string.Equals(child.Tag, "em", StringComparison.OrdinalIgnoreCase)
                || string.Equals(child.Tag, "i", StringComparison.OrdinalIgnoreCase)
                || string.Equals(child.Tag, "strong", StringComparison.OrdinalIgnoreCase)
                || string.Equals(child.Tag, "b", StringComparison.OrdinalIgnoreCase)
                || string.Equals(child.Tag, "u", StringComparison.OrdinalIgnoreCase)
                || string.Equals(child.Tag, "a", StringComparison.OrdinalIgnoreCase)
                || string.Equals(child.Tag, "code", StringComparison.OrdinalIgnoreCase)));

    private static string ParagraphMarkdown(
        HtmlNode node,
        HtmlMarkdownHints hints,
        int depth)
    {
        // Scene-break detection comes first, so a paragraph containing only "* * *" becomes a rule
        // rather than text.
        if (HasClass(node, hints.SceneBreakClasses)
            || LooksLikeSceneBreak(Inline(node, hints, depth)))
            return "---";

        // Inline keyword openers (DATE:/TO:/… lines) are exported as quoted
        // letterhead so the manuscript round-trips as a structured memo.
        var inline = CollapseInline(Inline(node, hints, depth)).Trim();
        // A paragraph that collapses to nothing emits no block; callers skip empty results.
        if (inline.Length == 0) return "";
        if (LooksLikeSceneBreak(inline)) return "---";
        // A single memo-header paragraph becomes a one-line quote, for example "> TO: B".
        if (LooksLikeLetterHeader(inline))
            return JoinQuoted(new[] { inline });

        // Centre wins over right when both are present (see AlignOf).
        var align = AlignOf(node, hints);
        // A paragraph becomes a heading only if ManuscriptChapterSplit accepts its text and it is
        // centred; left-aligned text that looks like an opener stays a paragraph.
        if (ManuscriptChapterSplit.LooksLikeOpener(inline)
            && align == "center")
        {
            // Round-trip keeps short centred title lines readable in the editor
            // without treating body paragraphs as chapter openers.
            return "# " + StripHeadingMarkup(inline);
        }

        // Only centre and right get alignment markup; any other alignment value gives the plain
        // inline text.
        return align == "center" || align == "right"
            ? ManuscriptMarkup.Aligned(align, inline)
            : inline;
    }

    /// <summary>Letters, epigraphs, and epub:type='epigraph' become quotes.</summary>
    private static string QuoteMarkdown(HtmlNode node, HtmlMarkdownHints hints, int depth)
    {
        // If no paragraphs are found, the node's whole inline text is used as a single paragraph.
        var paragraphs = new List<string>();
        CollectQuoteParagraphs(node, hints, paragraphs, depth);
        if (paragraphs.Count == 0)
        {
            var text = Inline(node, hints, depth).Trim();
            if (text.Length == 0) return "";
            paragraphs.Add(text);
        }

        return JoinQuoted(paragraphs);
    }

    private static void CollectQuoteParagraphs(
        HtmlNode node,
        HtmlMarkdownHints hints,
        List<string> paragraphs,
        int depth)
    {
        // Recursion here descends through nested p, div and quote elements, so it is depth-checked
        // like the writer.
        ImportComplexity.EnsureWriterDepth(depth);

        // A node with no block children (br is excluded) becomes one paragraph, with any breaks
        // kept as newlines from Inline.
        if (!node.Children.Any(child =>
                child.Tag is not null && BlockTags.Contains(child.Tag)
                && !string.Equals(child.Tag, "br", StringComparison.OrdinalIgnoreCase)))
        {
            var text = Inline(node, hints, depth).Trim();
            if (text.Length > 0) paragraphs.Add(text);
            return;
        }

        foreach (var child in node.Children)
        {
            if (ShouldSkip(child, hints, depth + 1)) continue;

            // Whitespace between blocks collapses to a single space and is added as a paragraph;
            // JoinQuoted later trims it away.
            if (child.Tag is null)
            {
                var text = CollapseWs(child.Text);
                if (text.Length > 0) paragraphs.Add(text);
                continue;
            }

            if (string.Equals(child.Tag, "br", StringComparison.OrdinalIgnoreCase))
            {
                // A break mid-quote keeps the lines together within a paragraph.
                if (paragraphs.Count > 0 && paragraphs[^1].Length > 0)
                    paragraphs[^1] += "\n";
                continue;
            }

            // Nested paragraphs, divs and quotes are flattened into the same paragraph list rather
            // than nested quotes.
            if (child.Tag is "p" or "div" || IsQuote(child, hints) || child.Tag == "blockquote")
            {
                CollectQuoteParagraphs(child, hints, paragraphs, depth + 1);
                continue;
            }

            // Headings inside a quote become plain quoted paragraphs with no "#" marker.
            if (child.Tag is "h1" or "h2" or "h3" or "h4" or "h5" or "h6")
            {
                var text = Inline(child, hints, depth + 1).Trim();
                if (text.Length > 0) paragraphs.Add(text);
                continue;
            }

            // Any other element, such as a span or emphasis, becomes one paragraph of its inline
            // text.
            var inline = Inline(child, hints, depth + 1).Trim();
            if (inline.Length > 0) paragraphs.Add(inline);
        }
    }

    /// <summary>
    /// Example: ["FROM: A", "TO: B\nline"] gives "&gt; FROM: A", "&gt; ", "&gt; TO: B", "&gt;
    /// line". Each paragraph is normalised to \n and trimmed, empty ones are dropped, and a bare
    /// quote line separates paragraphs.
    /// </summary>
    private static string JoinQuoted(IReadOnlyList<string> paragraphs)
    {
        var lines = new List<string>();
        for (var i = 0; i < paragraphs.Count; i++)
        {
            var paragraph = paragraphs[i].Replace("\r\n", "\n").Trim();
            if (paragraph.Length == 0) continue;
            if (lines.Count > 0) lines.Add("");
            foreach (var line in paragraph.Split('\n'))
                lines.Add(line.TrimEnd());
        }

        if (lines.Count == 0) return "";
        return string.Join('\n', lines.Select(line => "> " + line));
    }

    /// <summary>Inline run flattening: decorated spans → md markers.</summary>
    private static string Inline(HtmlNode node, HtmlMarkdownHints hints, int depth)
    {
        // Inline recursion follows the element nesting, so deep inline markup is depth-checked
        // too.
        ImportComplexity.EnsureWriterDepth(depth);

        if (ShouldSkip(node, hints, depth)) return "";
        // Text is decoded, non-breaking spaces become spaces, zero-width spaces are removed and
        // whitespace runs shrink to one space.
        if (node.Tag is null) return CollapseWs(node.Text);
        // A br becomes a newline that CollapseInline or JoinQuoted later turns into a line break.
        if (string.Equals(node.Tag, "br", StringComparison.OrdinalIgnoreCase))
            return "\n";
        if (node.Tag == "img")
            return Attr(node, "alt") ?? "";
        // Rules and scene-break elements inside an inline run leave no text.
        if (string.Equals(node.Tag, "hr", StringComparison.OrdinalIgnoreCase)
            || HasClass(node, hints.SceneBreakClasses))
            return "";

        var builder = new StringBuilder();
        // Children are rendered first; this element's own markers are then wrapped around their
        // combined text.
        foreach (var child in node.Children) builder.Append(Inline(child, hints, depth + 1));
        var content = builder.ToString();

        // A drop-cap wrapper returns its children without applying its own emphasis, underline or
        // link markup.
        if (HasClass(node, hints.DropCapClasses)) return content;

        // Quote elements get no bold or italic markers, so an italic quote class does not wrap the
        // whole quote in asterisks.
        var isQuote = IsQuote(node, hints);
        // StyleHas matches values by substring, so "font-weight: 700 !important" counts as bold.
        var bold = !isQuote && (
            node.Tag is "strong" or "b"
            || HasClass(node, hints.BoldClasses)
            || StyleHas(node, "font-weight", "bold")
            || StyleHas(node, "font-weight", "700")
            || StyleHas(node, "font-weight", "800")
            || StyleHas(node, "font-weight", "900"));
        var italic = !isQuote && (
            node.Tag is "em" or "i"
            || HasClass(node, hints.ItalicClasses)
            || StyleHas(node, "font-style", "italic")
            || StyleHas(node, "font-style", "oblique"));

        if (bold || italic)
        {
            var inner = content.Trim();
            // Both styles on one element give "***". Nested strong and em also give "***hi***", as
            // "**" is wrapped around the inner "*hi*".
            var mark = bold && italic ? "***" : bold ? "**" : "*";
            // Whitespace-only emphasis returns its spaces unmarked so words stay separated.
            // Otherwise Pad keeps outer spaces outside the markers: " x " becomes " *x* ".
            return inner.Length == 0 ? content : Pad(content, mark + inner + mark);
        }

        if (node.Tag == "u" || StyleHas(node, "text-decoration", "underline"))
        {
            var inner = content.Trim();
            // Whitespace-only underline content is dropped entirely, unlike emphasis, which keeps
            // its spaces.
            return inner.Length == 0 ? "" : Pad(content, ManuscriptMarkup.Underline(inner));
        }

        if (node.Tag == "code")
        {
            var inner = content.Trim();
            // Backticks inside are replaced with apostrophes so they cannot end the
            // single-backtick code span early.
            return inner.Length == 0 ? "" : "`" + inner.Replace('`', '\'') + "`";
        }

        if (string.Equals(node.Tag, "a", StringComparison.OrdinalIgnoreCase))
        {
            var inner = content.Trim();
            if (inner.Length == 0) return content;
            // If MarkdownHref rejects the href, only the link text is kept; otherwise the label is
            // escaped and the destination formatted.
            if (!MarkdownHref.TrySanitize(Attr(node, "href"), out var destination)) return content;
            return Pad(content, "[" + MarkdownHref.EscapeLabel(inner)
                                + "](" + MarkdownHref.FormatDestination(destination) + ")");
        }

        return content;
    }

    /// <summary>
    /// Collapses the layout whitespace EPUB body text is riddled with (tabs,
    /// newlines, indentation) without disturbing the single significant space
    /// that separates adjacent spans.
    /// </summary>
    private static string CollapseInline(string text) =>
        HorizontalWhitespace().Replace(text, " ")
            .Replace(" \n", "\n", StringComparison.Ordinal)
            .Replace("\n", "  \n", StringComparison.Ordinal);

    /// <summary>Wraps text in a delimiter, keeping its outer whitespace outside it.</summary>
    private static string Pad(string original, string wrapped)
    {
        // Example: Pad("  hi ", "*hi*") counts 2 leading and 1 trailing spaces and returns "  *hi*
        // ".
        var leading = original.Length - original.TrimStart().Length;
        var trailing = original.Length - original.TrimEnd().Length;
        return original[..leading] + wrapped + original[(original.Length - trailing)..];
    }

    /// <summary>
    /// Chapter openers collapse to one heading line carrying the chapter
    /// number (when present) and the title.
    /// </summary>
    private static string ChapterOpenerTitle(
        HtmlNode node,
        HtmlMarkdownHints hints,
        int depth)
    {
        // FindClass checks the node itself and then searches depth-first, returning the first
        // chapter-title it finds.
        var titleNode = FindClass(node, "chapter-title");
        if (titleNode is not null)
        {
            // RawText reads text without emphasis markers and ignores skip rules.
            // StripHeadingMarkup then removes asterisks that are literally in the title text.
            var title = StripHeadingMarkup(CollapseWs(RawText(titleNode, depth)).Trim());
            // A chapter-kicker is read here even though ShouldSkip hides that class from normal
            // output; a chapter-number element is used only if no kicker exists.
            var kicker = FindClass(node, "chapter-kicker") ?? FindClass(node, "chapter-number");
            var number = kicker is null ? "" : CollapseWs(RawText(kicker, depth)).Trim();
            if (title.Length > 0 && number.Length > 0)
                return StripHeadingMarkup($"{number} {title}");
            if (title.Length > 0) return title;
        }

        // Without a usable chapter-title, the node's inline text is used, and that excludes
        // skipped classes such as chapter-kicker.
        return StripHeadingMarkup(Inline(node, hints, depth).Trim());
    }

    /// <summary>
    /// Pre-order search: the node itself first, then each child subtree in document order; null
    /// when nothing matches.
    /// </summary>
    private static HtmlNode? FindClass(HtmlNode node, string name)
    {
        if (HasClass(node, name)) return node;
        foreach (var child in node.Children)
        {
            var found = FindClass(child, name);
            if (found is not null) return found;
        }

        return null;
    }

    private static bool IsChapterOpener(HtmlNode node)
    {
        // Explicit class names win before epub:type is consulted.
        if (HasClass(node, "chapter-open") || HasClass(node, "chapter-title-page")) return true;
        if (HasFoldedClass(node, ChapterNumberClasses) || HasFoldedClass(node, ChapterTitleClasses))
            return true;
        // epub:type is preferred; the plain type attribute is used only when it is absent.
        // Matching is done on a lower-cased copy.
        var type = (Attr(node, "epub:type") ?? Attr(node, "type") ?? "").ToLowerInvariant();
        if (type.Contains("titlepage", StringComparison.Ordinal)
            || type.Contains("cover", StringComparison.Ordinal))
            return false;
        // An "ordinal" type marks an opener on any element, but a "title" type only on p, span or
        // h1 to h4. Types mentioning titlepage or cover never count.
        return type.Contains("ordinal", StringComparison.Ordinal)
               || (type.Contains("title", StringComparison.Ordinal)
                   && node.Tag is "p" or "span" or "h1" or "h2" or "h3" or "h4");
    }

    private static bool HasFoldedClass(HtmlNode node, IReadOnlySet<string> names)
    {
        foreach (var cls in Classes(node))
        {
            // Example: "Chapter_Title" folds to "ChapterTitle", which the case-insensitive set
            // matches as "chaptertitle".
            var folded = cls.Replace("-", "", StringComparison.Ordinal)
                .Replace("_", "", StringComparison.Ordinal);
            if (names.Contains(folded)) return true;
        }

        return false;
    }

    private static bool ShouldSkip(HtmlNode node, HtmlMarkdownHints hints, int depth)
    {
        // Tag and class rules are checked first, so they apply even to drop-cap wrappers.
        if (node.Tag is not null && SkipTags.Contains(node.Tag)) return true;
        if (HasClass(node, SkipClasses)) return true;

        // A drop-cap wrapper holding only the cap itself is never skipped.
        if (node.Tag is "p" or "span" or "div")
        {
            // A p, span or div drop-cap wrapper with at most two raw characters returns false
            // before the epub:type check, so even a toc, cover or titlepage type cannot skip it.
            if (HasClass(node, hints.DropCapClasses)
                && RawText(node, depth).Trim().Length <= 2)
                return false;
        }

        var type = Attr(node, "epub:type") ?? Attr(node, "type");
        if (string.IsNullOrWhiteSpace(type)) return false;
        var lower = type.ToLowerInvariant();
        // Substring checks on the lower-cased type, so a type containing "toc", "cover" or
        // "titlepage" anywhere among its values is skipped.
        return lower.Contains("toc", StringComparison.Ordinal)
               || lower.Contains("cover", StringComparison.Ordinal)
               || lower.Contains("titlepage", StringComparison.Ordinal);
    }

    private static bool IsQuote(HtmlNode node, HtmlMarkdownHints hints)
    {
        if (string.Equals(node.Tag, "blockquote", StringComparison.OrdinalIgnoreCase))
            return true;
        // QuoteClasses comes from the merged hints, so the caller can add quote classes.
        if (HasClass(node, hints.QuoteClasses)) return true;

        // epub:type = "letter" is how EPUB marks letters; light CSS centering on
        // <p> elements is too noisy to treat as a letter by itself.
        var type = Attr(node, "epub:type");
        // Only epub:type is read here, not the bare type attribute, and the match is
        // case-insensitive.
        return type is not null
               && (type.Contains("epigraph", StringComparison.OrdinalIgnoreCase)
                   || type.Contains("letter", StringComparison.OrdinalIgnoreCase));
    }

    private static string AlignOf(HtmlNode node, HtmlMarkdownHints hints)
    {
        // Either the spelling "center" or "centre" in a style counts as centred.
        if (HasClass(node, hints.CenterClasses)
            || StyleHas(node, "text-align", "center")
            || StyleHas(node, "text-align", "centre"))
            return "center";
        if (StyleHas(node, "text-align", "right")
            || HasClass(node, "right")
            || HasClass(node, "text-right"))
            return "right";
        // With no class or style, the legacy align attribute is normalised by ManuscriptMarkup.
        return ManuscriptMarkup.NormaliseAlign(Attr(node, "align"));
    }

    // A node that will render as a scene-break rule in the editor — and round
    // trip as one — even though its EPUB markup is a plain centered text row.
    private static bool LooksLikeSceneBreak(string text)
    {
        var trimmed = text.Trim();
        // Comparison is exact after trimming, but callers pass text already whitespace-collapsed
        // by Inline, so "*   *" in the source arrives as "* *".
        return trimmed is "* *" or "***" or "---" or "* * *" or "# # #" or "• • •"
            or "*" or "–" or "—";
    }

    private static bool LooksLikeLetterHeader(string? text)
    {
        // Asterisks are trimmed first, so bold headers match: "**TO:** Bob" becomes "TO:** Bob",
        // which the pattern accepts.
        var trimmed = (text ?? "").Trim().Trim('*').Trim();
        return LetterHeader().IsMatch(trimmed);
    }

    private static string StripHeadingMarkup(string value)
    {
        var trimmed = value.Trim();
        // Trim('*') removes every surrounding asterisk: "***x***" becomes "x".
        if (trimmed.StartsWith("**", StringComparison.Ordinal)
            && trimmed.EndsWith("**", StringComparison.Ordinal))
            trimmed = trimmed.Trim('*').Trim();
        // The length guard leaves a lone "*" untouched instead of emptying it.
        if (trimmed.StartsWith('*') && trimmed.EndsWith('*') && trimmed.Length > 1)
            trimmed = trimmed.Trim('*').Trim();
        return trimmed;
    }

    private static bool HasClass(HtmlNode node, IReadOnlySet<string> names)
    {
        // Matching uses the set's own comparer, which is case-insensitive for every set defined
        // here.
        foreach (var cls in Classes(node))
            if (names.Contains(cls)) return true;

        return false;
    }

    private static bool HasClass(HtmlNode node, string name) =>
        Classes(node).Any(value => string.Equals(value, name, StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<string> Classes(HtmlNode node)
    {
        // A missing or blank class attribute yields no classes; otherwise the value is split on
        // any whitespace.
        var value = Attr(node, "class");
        if (string.IsNullOrWhiteSpace(value)) yield break;
        foreach (var cls in value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            yield return cls;
    }

    private static bool StyleHas(HtmlNode node, string property, string expected)
    {
        var style = Attr(node, "style");
        if (string.IsNullOrWhiteSpace(style)) return false;
        // Declarations are split on semicolons and those with no colon or an empty name are
        // ignored. The property name must match exactly, ignoring case, while the value only has
        // to contain the expected text.
        foreach (var declaration in style.Split(';', StringSplitOptions.TrimEntries
                     | StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = declaration.IndexOf(':');
            if (colon <= 0) continue;
            var name = declaration[..colon].Trim();
            var value = declaration[(colon + 1)..].Trim();
            if (name.Equals(property, StringComparison.OrdinalIgnoreCase)
                && value.Contains(expected, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static string? Attr(HtmlNode node, string name) =>
        node.Attrs is not null && node.Attrs.TryGetValue(name, out var value) ? value : null;

    private static string RawText(HtmlNode node, int depth)
    {
        ImportComplexity.EnsureWriterDepth(depth);
        // Concatenates decoded text nodes only, ignoring tags, skip rules and alt text, and keeps
        // whitespace as written.
        if (node.Tag is null) return WebUtility.HtmlDecode(node.Text);
        var builder = new StringBuilder();
        foreach (var child in node.Children) builder.Append(RawText(child, depth + 1));
        return builder.ToString();
    }

    /// <summary>Collapses source-formatting whitespace of a text node.</summary>
    private static string CollapseWs(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Example: "a&nbsp;\n  b" decodes to "a", a non-breaking space, a newline and spaces, then
        // "b"; after replacement and collapsing it becomes "a b".
        var decoded = WebUtility.HtmlDecode(value)
            .Replace('\u00A0', ' ')
            .Replace("\u200B", "", StringComparison.Ordinal);
        return Whitespace().Replace(decoded, " ");
    }

    /// <summary>
    /// Tolerant tag-balance parser: void elements never push, close tags pop
    /// to the nearest matching open tag (and are ignored when unmatched), and
    /// comments/CDATA/doctypes are skipped. Unknown tags become nodes whose
    /// text the writer flattens, so arbitrary EPUB XHTML cannot leak tags.
    /// </summary>
    private static HtmlNode ParseFragment(string html, ref int nodes)
    {
        // The synthetic root stays at the bottom of the stack and receives all top-level content;
        // it counts as one node.
        var root = new HtmlNode("body", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), "", new List<HtmlNode>());
        var stack = new Stack<HtmlNode>();
        stack.Push(root);
        ImportComplexity.AddHtmlNode(ref nodes);

        var index = 0;
        while (index < html.Length)
        {
            if (html[index] != '<')
            {
                // Text runs up to the next '<' and is stored raw; decoding happens later in
                // CollapseWs or RawText.
                var next = html.IndexOf('<', index);
                if (next < 0) next = html.Length;
                var text = html[index..next];
                ImportComplexity.AddHtmlNode(ref nodes);
                stack.Peek().Children.Add(new HtmlNode(null, null, text, new List<HtmlNode>()));
                index = next;
                continue;
            }

            if (html.AsSpan(index).StartsWith("<!--", StringComparison.Ordinal))
            {
                // An unterminated comment swallows the rest of the input.
                var end = html.IndexOf("-->", index + 4, StringComparison.Ordinal);
                index = end < 0 ? html.Length : end + 3;
                continue;
            }

            if (html.AsSpan(index).StartsWith("<![", StringComparison.Ordinal)
                || html.AsSpan(index).StartsWith("<!", StringComparison.Ordinal)
                || html.AsSpan(index).StartsWith("<?", StringComparison.Ordinal))
            {
                // Doctypes, CDATA sections and processing instructions are skipped up to the first
                // '>'.
                var end = html.IndexOf('>', index);
                index = end < 0 ? html.Length : end + 1;
                continue;
            }

            var close = html.IndexOf('>', index);
            // A '<' with no later '>' is kept as text and parsing stops: "a < b" gives the text
            // nodes "a " and "< b".
            if (close < 0)
            {
                ImportComplexity.AddHtmlNode(ref nodes);
                stack.Peek().Children.Add(new HtmlNode(null, null, html[index..], new List<HtmlNode>()));
                break;
            }

            var raw = html[(index + 1)..close].Trim();
            index = close + 1;
            // An empty "<>" is dropped.
            if (raw.Length == 0) continue;

            if (raw[0] == '/')
            {
                var name = raw[1..].Trim();
                // Close tags are matched case-insensitively against the open-element stack.
                CloseTo(stack, name, root);
                continue;
            }

            var selfClosing = raw.EndsWith('/');
            // "<br/>" and "<p />" both lose the slash and are treated as childless.
            if (selfClosing) raw = raw[..^1].TrimEnd();

            var sp = raw.IndexOfAny(new[] { ' ', '\n', '\t', '\r' });
            // The tag name ends at the first whitespace and is lower-cased; the remainder goes to
            // ParseAttrs.
            var tagName = (sp < 0 ? raw : raw[..sp]).ToLowerInvariant();
            var attrs = ParseAttrs(sp < 0 ? "" : raw[sp..]);

            if (VoidTags.Contains(tagName) || selfClosing)
            {
                // A void/self-closed tag can break out of an open <p>.
                MaybeCloseParagraph(stack, tagName, root);
                ImportComplexity.AddHtmlNode(ref nodes);
                stack.Peek().Children.Add(new HtmlNode(tagName, attrs, "", new List<HtmlNode>()));
                continue;
            }

            MaybeCloseParagraph(stack, tagName, root);
            // The depth check sees the stack size before this element is pushed.
            ImportComplexity.EnsureHtmlDepth(stack.Count);
            ImportComplexity.AddHtmlNode(ref nodes);
            var node = new HtmlNode(tagName, attrs, "", new List<HtmlNode>());
            stack.Peek().Children.Add(node);
            stack.Push(node);
        }

        return root;
    }

    /// <summary>XHTML rarely nests paragraphs; treat a new block as closing one.</summary>
    private static void MaybeCloseParagraph(Stack<HtmlNode> stack, string tag, HtmlNode root)
    {
        // Only block tags close a paragraph, and only when a p is on top; exactly one level is
        // popped. Example: "<p>a<div>b</div></p>" makes the div a sibling of the p, and the final
        // "</p>" finds no match.
        if (!BlockTags.Contains(tag)) return;
        if (stack.Count > 1
            && string.Equals(stack.Peek().Tag, "p", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(tag, "br", StringComparison.OrdinalIgnoreCase))
        {
            stack.Pop();
            if (stack.Count == 0) stack.Push(root);
        }
    }

    private static void CloseTo(Stack<HtmlNode> stack, string name, HtmlNode root)
    {
        // With only the root open, close tags are ignored.
        if (stack.Count <= 1) return;

        var index = -1;
        var i = 0;
        // The stack enumerates from the top, so index is the distance from the top to the nearest
        // matching element.
        foreach (var node in stack)
        {
            if (string.Equals(node.Tag, name, StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                break;
            }

            i++;
        }

        // Unmatched close tag: ignore it rather than flattening the whole tree,
        // which would destroy structure and block ordering.
        if (index < 0) return;

        // Pops index + 1 elements, closing unclosed inner elements too. Example: with em over p
        // over div, "</p>" pops em and p. The root is never popped.
        for (var pops = 0; pops <= index && stack.Count > 1; pops++) stack.Pop();
        if (stack.Count == 0) stack.Push(root);
    }

    private static Dictionary<string, string> ParseAttrs(string text)
    {
        var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text)) return attrs;
        // Groups 2 to 4 hold double-quoted, single-quoted and unquoted values. A bare name like
        // "hidden" gets "", and a repeated name keeps its last value.
        foreach (Match match in Attr().Matches(text))
        {
            var name = match.Groups[1].Value;
            var value = match.Groups[2].Success
                ? match.Groups[2].Value
                : match.Groups[3].Success
                    ? match.Groups[3].Value
                    : match.Groups[4].Success
                        ? match.Groups[4].Value
                        : "";
            attrs[name] = WebUtility.HtmlDecode(value);
        }

        return attrs;
    }

    /// <summary>
    /// Greedy and single-line: takes everything between the first body opening tag and the last
    /// closing one.
    /// </summary>
    [GeneratedRegex("<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Body();

    /// <summary>
    /// The lazy body and the backreference end each match at the first closing tag of the same
    /// name.
    /// </summary>
    [GeneratedRegex("<(script|style)\\b[^>]*>.*?</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ScriptOrStyle();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>
    /// Matches whitespace other than \n (including \r), so line breaks survive for hard-break
    /// handling.
    /// </summary>
    [GeneratedRegex(@"[^\S\n]+")]
    private static partial Regex HorizontalWhitespace();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex CollapseBlank();

    /// <summary>
    /// Group 1 is the attribute name; the optional value is double-quoted, single-quoted or bare.
    /// </summary>
    [GeneratedRegex(@"([^\s=]+)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""']+)))?")]
    private static partial Regex Attr();

    /// <summary>
    /// Case-insensitive memo keywords followed by optional spaces and a colon, anchored at the
    /// start.
    /// </summary>
    [GeneratedRegex(@"^(FROM|TO|SUBJECT|SENT|DATE|RE|ATTN)\s*:", RegexOptions.IgnoreCase)]
    private static partial Regex LetterHeader();
}
