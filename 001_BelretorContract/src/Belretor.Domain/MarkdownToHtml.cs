using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>
/// <para>Markdown → HTML for the website’s developmental edits and contributions. Deliberately
/// small: this surface carries paragraphs, h2/h3 headings, scene breaks, simple lists,
/// blockquotes, bold/italic/code and links — an author-supporting treatment rather than a
/// general document viewer. Raw HTML is escaped, so prose can never inject markup.</para>
/// </summary>
public static partial class MarkdownToHtml
{
    /// <summary>
    /// HTML and design-surface blocks come from the same ToBlocks parse, so both renderers agree on
    /// block boundaries.
    /// </summary>
    public static string Convert(string markdown, string? sceneBreakGlyph = null) =>
        ConvertBlocks(ToBlocks(markdown, sceneBreakGlyph));

    public static string ConvertBlocks(IReadOnlyList<PackBlock> blocks)
    {
        var html = new StringBuilder();
        foreach (var block in blocks)
        {
            switch (block.Kind)
            {
                case PackBlockKind.SceneBreak:
                    // The glyph is only encoded, never passed through Inline, so a glyph such as
                    // "* * *" is not read as emphasis.
                    html.Append("<p class=\"scene-break\">").Append(WebUtility.HtmlEncode(block.Text)).Append("</p>");
                    break;
                case PackBlockKind.Heading:
                    html.Append("<h").Append(block.Level).Append(AlignAttr(block.Align)).Append('>')
                        .Append(Inline(block.Text)).Append("</h").Append(block.Level).Append('>');
                    break;
                case PackBlockKind.List:
                    html.Append("<ul>");
                    // A list block with null Items renders as an empty "<ul></ul>".
                    foreach (var item in block.Items ?? Array.Empty<string>())
                    {
                        html.Append("<li>").Append(Inline(item)).Append("</li>");
                    }

                    html.Append("</ul>");
                    break;
                case PackBlockKind.Quote:
                    // Panel classes render as a div instead of a blockquote. Each non-empty line
                    // becomes its own paragraph, so blank lines inside a quote produce no empty
                    // <p>.
                    if (BookStyleBlocks.IsPanel(block.CssClass))
                    {
                        html.Append("<div").Append(ClassAttr(block.CssClass)).Append(AlignAttr(block.Align)).Append('>');
                        foreach (var line in block.Text.Split('\n'))
                        {
                            if (line.Length > 0)
                            {
                                html.Append("<p>").Append(Inline(line)).Append("</p>");
                            }
                        }

                        html.Append("</div>");
                    }
                    else
                    {
                        html.Append("<blockquote").Append(ClassAttr(block.CssClass)).Append(AlignAttr(block.Align)).Append('>');
                        foreach (var line in block.Text.Split('\n'))
                        {
                            if (line.Length > 0)
                            {
                                html.Append("<p>").Append(Inline(line)).Append("</p>");
                            }
                        }

                        html.Append("</blockquote>");
                    }
                    break;
                default:
                    if (BookStyleBlocks.IsPanel(block.CssClass))
                    {
                        // Covers Paragraph and any kind not handled above. A panel class wraps the
                        // single paragraph in a div.
                        html.Append("<div").Append(ClassAttr(block.CssClass)).Append(AlignAttr(block.Align)).Append("><p>")
                            .Append(Inline(block.Text)).Append("</p></div>");
                    }
                    else
                    {
                        html.Append("<p").Append(ClassAttr(block.CssClass)).Append(AlignAttr(block.Align)).Append('>')
                            .Append(Inline(block.Text)).Append("</p>");
                    }
                    break;
            }
        }

        return html.ToString();
    }

    /// <summary>
    /// <para>Markdown → renderer-neutral blocks. The design surface (the InDesign plugin’s ExtendScript) indexes the
    /// returned list; it must never regex-scan the output of <see cref="Convert"/>.</para>
    /// </summary>
    public static IReadOnlyList<PackBlock> ToBlocks(string markdown, string? sceneBreakGlyph = null)
    {
        // Blank input yields no blocks, so Convert returns "".
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return Array.Empty<PackBlock>();
        }

        var break_ = string.IsNullOrWhiteSpace(sceneBreakGlyph) ? "* * *" : sceneBreakGlyph.Trim();
        var blocks = new List<PackBlock>();
        // CRLF is normalised first so blank-line splitting and the line-based tests see only "\n".
        foreach (var block in SplitBlocks(markdown.Replace("\r\n", "\n")))
        {
            // The aligned-HTML carrier is tested first, so an aligned block is never reclassified
            // by markdown syntax in its content.
            if (TryReadAligned(block, out var tag, out var align, out var inner))
            {
                // The regex admits only h1 to h6, so tag[1] - '0' is 1 to 6. Aligned p and
                // blockquote both become paragraphs with newlines folded to spaces.
                if (tag.Length == 2 && tag[0] == 'h' && char.IsDigit(tag[1]))
                {
                    blocks.Add(new PackBlock(PackBlockKind.Heading, inner, tag[1] - '0', Align: align));
                }
                else
                {
                    blocks.Add(new PackBlock(PackBlockKind.Paragraph, inner.Replace('\n', ' '), Align: align));
                }

                continue;
            }

            // Must precede the heading and list tests. "# # #" would otherwise match HeadingLine
            // and "* * *" would match ListItem. The configured glyph replaces the source marks.
            if (SceneBreak().IsMatch(block))
            {
                blocks.Add(new PackBlock(PackBlockKind.SceneBreak, break_));
                continue;
            }

            var heading = HeadingLine().Match(block);
            // A heading must be the whole block. "# Title\nText" fails every later test and
            // becomes the paragraph "# Title Text".
            if (heading.Success && !block.Contains('\n'))
            {
                blocks.Add(new PackBlock(PackBlockKind.Heading, heading.Groups[2].Value, heading.Groups[1].Value.Length));
                continue;
            }

            // Every non-blank line must be a "-" or "*" item. Items keep only the text after the
            // marker, and Text joins them with newlines for callers that read it flat.
            if (IsList(block))
            {
                var items = new List<string>();
                foreach (var line in block.Split('\n'))
                {
                    var match = ListItem().Match(line);
                    if (match.Success)
                    {
                        items.Add(match.Groups[1].Value);
                    }
                }

                blocks.Add(new PackBlock(PackBlockKind.List, string.Join('\n', items), Items: items));
                continue;
            }

            // Every non-blank line must start with '>'. Quote blocks built here carry no class or
            // alignment.
            if (IsQuote(block))
            {
                blocks.Add(new PackBlock(PackBlockKind.Quote, Unquote(block)));
                continue;
            }

            // Soft line breaks inside a paragraph become spaces.
            blocks.Add(new PackBlock(PackBlockKind.Paragraph, block.Replace('\n', ' ')));
        }

        return blocks;
    }

    /// <summary>
    /// <para>Removes a lead-of-prose heading that merely repeats the part title. Grounded authors echo
    /// "# Title" into the markdown even when asked not to; left in place it leads the exported
    /// manuscript as a visible heading. A differing heading is content and is kept.</para>
    /// </summary>
    public static string StripLeadingTitle(string markdown, string? title)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return "";
        }

        // Leading whitespace is skipped only to find the first line. When nothing is stripped, the
        // original string is returned unchanged, CRLF included.
        var text = markdown.Replace("\r\n", "\n").TrimStart();
        var firstBreak = text.IndexOf('\n');
        var firstLine = firstBreak < 0 ? text : text[..firstBreak];
        var heading = HeadingLine().Match(firstLine.Trim());
        if (!heading.Success)
        {
            return markdown;
        }

        var word = heading.Groups[2].Value.Trim();
        // Any "Chapter N" heading is stripped even when the title differs, so "## Chapter 3" goes
        // with title "Dunes". A null or blank title leaves only this chapter rule.
        if (!HeadingMatches(word, title ?? "") && !ChapterHeading().IsMatch(word))
        {
            return markdown;
        }

        // A document that is only the heading becomes "".
        return firstBreak < 0 ? "" : text[(firstBreak + 1)..].TrimStart();
    }

    private static bool HeadingMatches(string heading, string title)
    {
        if (string.Equals(heading, title.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var leftFolded = FoldHeading(heading);
        var rightFolded = FoldHeading(title);
        // A heading made only of separators, such as "# --", folds to "". It must not match a
        // title that also folds to "".
        return leftFolded.Length > 0
            && string.Equals(leftFolded, rightFolded, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// <para>Compare headings that differ only in punctuation: a grounded model writes "Chapter 1 - Azak’s
    /// Dunes" against the descriptive manuscript title "Chapter 1 Azak’s Dunes".</para>
    /// </summary>
    private static string FoldHeading(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var folded = new StringBuilder(value.Length);
        var pendingSpace = false;
        foreach (var ch in value.Trim())
        {
            // All dash forms, colon, bar, slash and whitespace count as separators. A run of them
            // becomes one space and edge runs vanish, so "Chapter 1: Dunes" folds to "Chapter 1
            // Dunes".
            if (ch is '-' or '–' or '—' or '−' or ':' or '|' or '/' || char.IsWhiteSpace(ch))
            {
                pendingSpace = folded.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                folded.Append(' ');
            }

            pendingSpace = false;
            folded.Append(ch);
        }

        return folded.ToString();
    }

    private static IEnumerable<string> SplitBlocks(string markdown)
    {
        // Blocks split only on an exact "\n\n". A line holding only spaces does not separate
        // blocks. Empty pieces, as from three newlines, are dropped.
        foreach (var block in markdown.Split("\n\n"))
        {
            var trimmed = block.Trim();
            if (trimmed.Length > 0)
            {
                yield return trimmed;
            }
        }
    }

    private static bool IsList(string block)
    {
        var lines = block.Split('\n');
        // Blank lines are tolerated among items. An all-blank block never reaches here because
        // SplitBlocks yields only trimmed, non-empty blocks.
        return lines.Length > 0 && lines.All(line => ListItem().IsMatch(line) || string.IsNullOrWhiteSpace(line));
    }

    /// <summary>
    /// <para>Whole-block HTML with <c>align</c> — the manuscript’s only inline formatting carrier
    /// (see EditorConventions.md): <c>&lt;p align="center"&gt;—&lt;/p&gt;</c>.</para>
    /// </summary>
    private static bool TryReadAligned(string block, out string tag, out string align, out string inner)
    {
        var match = AlignedHtml().Match(block.Trim());
        if (!match.Success)
        {
            tag = "";
            align = "";
            inner = block;
            return false;
        }

        tag = match.Groups[1].Value.ToLowerInvariant();
        align = ManuscriptMarkup.NormaliseAlign(match.Groups[2].Value) ?? "";
        inner = match.Groups[3].Value;
        // A matching wrapper whose alignment normalises to nothing is not treated as aligned. The
        // raw block falls through to markdown handling, where Inline escapes its tags.
        return align.Length > 0;
    }

    private static bool IsQuote(string block)
    {
        var lines = block.Split('\n');
        return lines.Length > 0 && lines.All(line => line.StartsWith('>') || string.IsNullOrWhiteSpace(line));
    }

    private static string Unquote(string block) =>
        string.Join('\n', block.Split('\n').Select(line => line.StartsWith('>') ? line[1..].TrimStart() : line.Trim())).Trim();

    private static string ClassAttr(string? cssClass) =>
        string.IsNullOrWhiteSpace(cssClass) ? "" : " class=\"" + cssClass + "\"";

    private static string AlignAttr(string? align)
    {
        var value = ManuscriptMarkup.NormaliseAlign(align);
        // "left" and unrecognised alignments emit no style attribute.
        return value is null or "left" ? "" : " style=\"text-align:" + value + "\"";
    }

    /// <summary>
    /// <para>Markdown → renderer-neutral inline runs (the same links / <c>&lt;u&gt;</c> / alignment
    /// contract as the HTML renderer), for design-surface callers. Compose from this — never regex
    /// over <see cref="Convert"/> output.</para>
    /// </summary>
    public static IReadOnlyList<PackInline> ToInlines(string? text) =>
        ParseInlineHtml(Inline(text ?? ""));

    /// <summary>
    /// Inline markdown → safe HTML (escaped first; only our own markup is emitted). Any other inline
    /// tag stays visible as escaped text, and bare <c>&lt;u&gt;</c> becomes a real underline run — so
    /// editorial symbols still reach every renderer as legible text.
    /// </summary>
    private static string Inline(string text)
    {
        // Escaping runs first so every tag in the output is emitted here. Links are then swapped
        // for private-use tokens, so the emphasis regexes cannot cut across a destination, for
        // example underscores in a URL.
        var escaped = WebUtility.HtmlEncode(text);
        var links = new List<(string Label, string LabelHtml, string Destination)>();
        escaped = ExtractLinks(escaped, links);
        escaped = DecorateInline(escaped);
        if (links.Count == 0)
        {
            return escaped;
        }

        var output = new StringBuilder(escaped.Length);
        var index = 0;
        // Tokens are consumed left to right in the order they were held. Text between tokens is
        // copied as is.
        for (var i = 0; i < links.Count; i++)
        {
            var token = LinkToken(i);
            var found = escaped.IndexOf(token, index, StringComparison.Ordinal);
            if (found < 0)
            {
                continue;
            }

            output.Append(escaped, index, found - index);
            var (label, labelHtml, destination) = links[i];
            // Re-render the label so **bold**, *italic*, `code`, and <u> survive inside [...](...).
            labelHtml = DecorateInline(UnescapeLinkLabel(labelHtml));
            // Allowlist + decode entity attacks (&#58;script:) before html-encoding.
            if (!MarkdownHref.TrySanitize(WebUtility.HtmlDecode(destination), out var safeUrl))
            {
                // Unsafe destination: keep the label, drop the anchor and the URL text.
                output.Append(label);
            }
            else
            {
                output.Append("<a href=\"").Append(WebUtility.HtmlEncode(safeUrl)).Append("\">")
                    .Append(labelHtml).Append("</a>");
            }

            index = found + token.Length;
        }

        output.Append(escaped, index, escaped.Length - index);
        return output.ToString();
    }

    /// <summary>Emphasis / code runs over already-escaped inline text (link labels re-enter here).</summary>
    private static string DecorateInline(string escaped)
    {
        // Underline runs first, then bold before italic, so "**x**" is not taken as two
        // single-star italics. Code runs last, so "`*x*`" becomes <code><em>x</em></code>.
        escaped = EncodedUnderline().Replace(escaped, match => "<u>" + match.Groups[1].Value + "</u>");
        escaped = Bold().Replace(escaped, match => "<strong>" + First(match) + "</strong>");
        escaped = Italic().Replace(escaped, match => "<em>" + First(match) + "</em>");
        return Code().Replace(escaped, "<code>$1</code>");
    }

    /// <summary>
    /// <para>Links are <c>[label](url)</c> — emphasis may open <em>inside</em> a label
    /// (<c>[`*x*`](u)</c>), so they must be pulled out before emphasis runs.</para>
    /// <para>CommonMark destinations may be <c>&lt;angle-bracketed&gt;</c> or nested-paren runs,
    /// and the encoder turns those brackets into <c>&amp;lt;</c> entities — both are matched,
    /// after the label stops at its first unescaped <c>]</c>, which is what
    /// <c>[`*x*`](u)</c> relies on.</para>
    /// </summary>
    private static string ExtractLinks(string text, List<(string Label, string LabelHtml, string Destination)> held)
    {
        var output = new StringBuilder(text.Length);
        var i = 0;
        while (i < text.Length)
        {
            if (text[i] != '[' || !TryParseLink(text, i, out var end, out var label, out var destination))
            {
                output.Append(text[i]);
                i++;
                continue;
            }

            // The token carries the index into held, which Inline looks up by the same index.
            // Label is the whole escaped source "[label](dest)", and LabelHtml is the label alone.
            output.Append(LinkToken(held.Count));
            held.Add((text[i..end], label, destination));
            i = end;
        }

        return output.ToString();
    }

    /// <summary>
    /// <para>Parses a link starting at <c>text[start] == '['</c>:
    /// a non-empty label with no unescaped <c>]</c>, and an inline destination (bare, nested-paren,
    /// or angle-bracketed).</para>
    /// </summary>
    private static bool TryParseLink(string text, int start, out int end, out string label, out string dest)
    {
        end = start;
        label = "";
        dest = "";
        if (start >= text.Length || text[start] != '[')
        {
            return false;
        }

        // Label: non-empty, no unescaped ']' (a literal \] is allowed).
        var i = start + 1;
        var labelStart = i;
        while (i < text.Length)
        {
            // A backslash skips the next character, so "\]" does not end the label.
            if (text[i] == '\\' && i + 1 < text.Length)
            {
                i += 2;
                continue;
            }

            if (text[i] == ']')
            {
                break;
            }

            i++;
        }

        if (i >= text.Length || text[i] != ']' || i == labelStart)
        {
            return false;
        }

        label = text[labelStart..i];
        i++;
        if (i >= text.Length || text[i] != '(')
        {
            return false;
        }

        i++;
        // CommonMark: the destination MAY be <angle-bracketed> with spaces/nested parens.
        if (text.AsSpan(i).StartsWith("&lt;", StringComparison.Ordinal))
        {
            i += 4;
            var close = text.IndexOf("&gt;", i, StringComparison.Ordinal);
            if (close < 0)
            {
                return false;
            }

            dest = text[i..close];
            i = close + 4;
            if (i >= text.Length || text[i] != ')' || dest.Length == 0)
            {
                return false;
            }

            end = i + 1;
            return true;
        }

        // Bare destination: nested parens balance; first unescaped ')' at depth 0 closes.
        var depth = 0;
        var destStart = i;
        while (i < text.Length)
        {
            var ch = text[i];
            if (ch == '\\' && i + 1 < text.Length)
            {
                i += 2;
                continue;
            }

            if (ch == '(')
            {
                depth++;
                i++;
                continue;
            }

            // Parentheses must balance, so "[l](a(b)c)" gives destination "a(b)c". If a '(' is
            // never closed, the scan reaches the end and there is no link.
            if (ch == ')')
            {
                if (depth == 0)
                {
                    dest = text[destStart..i];
                    if (dest.Length == 0)
                    {
                        return false;
                    }

                    end = i + 1;
                    return true;
                }

                depth--;
                i++;
                continue;
            }

            i++;
        }

        return false;
    }

    /// <summary>Link labels in markdown may contain backslash escapes (<c>\]</c>).</summary>
    private static string UnescapeLinkLabel(string label)
    {
        var sb = new StringBuilder(label.Length);
        for (var i = 0; i < label.Length; i++)
        {
            if (label[i] == '\\' && i + 1 < label.Length)
            {
                sb.Append(label[i + 1]);
                i++;
                continue;
            }

            sb.Append(label[i]);
        }

        return sb.ToString();
    }

    /// <summary>Private-use chars throughout the pipeline: never authored by models, never escaped.</summary>
    private static string LinkToken(int index) => "\uE000" + index + "\uE001";

    /// <summary>
    /// <para>Parses the inline runs of <paramref name="html"/> (already HTML-encoded by the stages
    /// above; everything non-tag is plain text and is HTML-decoded here). Tags that set run state are
    /// <c>&lt;strong&gt;</c> / <c>&lt;b&gt;</c> / <c>&lt;em&gt;</c> / <c>&lt;i&gt;</c> / <c>&lt;u&gt;</c> /
    /// <c>&lt;code&gt;</c> and their closing forms; any other tag (including <c>&lt;a&gt;</c>) is dropped.</para>
    /// </summary>
    private static IReadOnlyList<PackInline> ParseInlineHtml(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return Array.Empty<PackInline>();
        }

        var runs = new List<PackInline>();
        // Counters rather than flags, so nested same-kind tags such as <b><strong> keep the run
        // bold until both close. Math.Max keeps a stray closing tag from driving a count negative.
        int bold = 0, italic = 0, code = 0, underline = 0;
        var buffer = new StringBuilder();

        void Flush()
        {
            if (buffer.Length == 0)
            {
                return;
            }

            // Decoding happens only here, after tags are removed, so an encoded "&lt;b&gt;" in
            // prose stays literal text and never toggles bold.
            runs.Add(new PackInline(
                WebUtility.HtmlDecode(buffer.ToString()),
                Bold: bold > 0,
                Italic: italic > 0,
                Code: code > 0,
                Underline: underline > 0));
            buffer.Clear();
        }

        var i = 0;
        while (i < html.Length)
        {
            if (html[i] != '<')
            {
                buffer.Append(html[i]);
                i++;
                continue;
            }

            // A tag: flush accumulated text, then adjust state for opening/closing emitted tags;
            // silently drop any other tag.
            var gt = html.IndexOf('>', i);
            // A '<' with no later '>' is kept as text along with everything after it.
            if (gt < 0)
            {
                buffer.Append(html[i..]);
                break;
            }

            Flush();
            var inner = html[(i + 1)..gt].Trim();
            var closing = inner.StartsWith('/');
            // Attributes are not split from the name, so "<a href=...>" matches no state tag and
            // is dropped. The label between the tags is kept.
            var name = (closing ? inner[1..] : inner).ToLowerInvariant();
            var delta = closing ? -1 : 1;
            if (name is "strong" or "b")
            {
                bold = Math.Max(0, bold + delta);
            }
            else if (name is "em" or "i")
            {
                italic = Math.Max(0, italic + delta);
            }
            else if (name is "code")
            {
                code = Math.Max(0, code + delta);
            }
            else if (name is "u")
            {
                underline = Math.Max(0, underline + delta);
            }

            i = gt + 1;
        }

        Flush();
        return runs;
    }

    /// <summary>
    /// Bold and Italic each have a star group and an underscore group; the text comes from
    /// whichever one matched.
    /// </summary>
    private static string First(Match match) =>
        match.Groups[1].Success && match.Groups[1].Length > 0
            ? match.Groups[1].Value
            : match.Groups[2].Value;

    [GeneratedRegex(@"^(#{1,6})\s+(.+)$")]
    private static partial Regex HeadingLine();

    /// <summary>
    /// Stars may be spaced, as in "* * *", but dashes may not. "- - -" therefore reads as a list.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:\*(?:\s*\*){2,}|-(?:-){2,}|#(?:\s*#){2,})\s*$")]
    private static partial Regex SceneBreak();

    [GeneratedRegex(@"^Chapter\s+\d+\b", RegexOptions.IgnoreCase)]
    private static partial Regex ChapterHeading();

    [GeneratedRegex(@"^\s*[-*]\s+(.+)$")]
    private static partial Regex ListItem();

    /// <summary>
    /// The match is lazy, so "**a** and **b**" gives two separate strong runs.
    /// </summary>
    [GeneratedRegex(@"\*\*(.+?)\*\*|__(.+?)__")]
    private static partial Regex Bold();

    /// <summary>
    /// Lookarounds keep a single star or underscore from pairing with half of a doubled marker.
    /// </summary>
    [GeneratedRegex(@"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)|(?<!_)_(?!_)(.+?)(?<!_)_(?!_)")]
    private static partial Regex Italic();

    [GeneratedRegex(@"`([^`]+)`")]
    private static partial Regex Code();

    /// <summary>The encoded alignment carrier produced by compile/pull — the only block-level HTML allowed.</summary>
    [GeneratedRegex(@"^<(p|h[1-6]|blockquote)\s+align=""(center|right|justify|left)""\s*>([\s\S]*)</\1>\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex AlignedHtml();

    /// <summary><c>&amp;lt;u&amp;gt;…&amp;lt;/u&amp;gt;</c> after HTML-encoding (may span spaces).</summary>
    [GeneratedRegex(@"&lt;u&gt;([\s\S]+?)&lt;/u&gt;", RegexOptions.IgnoreCase)]
    private static partial Regex EncodedUnderline();
}
