using System.Text;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>
/// Renders the small dialect the blog editor toolbar produces into HTML.
/// Pure and deterministic: the same text always yields the same markup.
///
/// CommonMark would be the wrong tool here. It is deliberately lenient about raw HTML and
/// about the links it accepts, and neither is acceptable on a surface that anonymous visitors
/// reach first. This dialect cannot express a script or a hostile link at all: every run of
/// text is escaped before any tag is written, and links and images go through
/// <see cref="MarkdownHref"/>.
///
/// The supported dialect is headings, emphasis, links, images, lists, quotes, code, rules and
/// blank-line paragraphs.
/// </summary>
public static partial class BlogMarkdown
{
    public static string ToHtml(string? markdown)
    {
        // Null, empty or whitespace-only input yields no markup at all, not an empty paragraph.
        if (string.IsNullOrWhiteSpace(markdown)) return "";

        var sb = new StringBuilder();
        // "\r\n" is replaced before a lone "\r", so a Windows line ending becomes one newline and
        // not two. Two would read as a blank line and split paragraphs.
        foreach (var block in Parse(markdown.Replace("\r\n", "\n").Replace('\r', '\n')))
            sb.Append(Render(block));
        return sb.ToString();
    }

    // ── Blocks ────────────────────────────────────────────────────────────────

    private sealed record Block(
        string Kind, string Text = "", int Level = 0,
        IReadOnlyList<string>? Items = null, string Alt = "", string Dest = "");

    /// <summary>
    /// Unlisted kinds, "p" included, render as paragraphs. Code blocks are encoded whole and never
    /// pass through Inline, so markers in them stay literal.
    /// </summary>
    private static string Render(Block block) => block.Kind switch
    {
        "h" => $"<h{block.Level}>{Inline(block.Text)}</h{block.Level}>",
        "ul" => List("ul", block.Items!),
        "ol" => List("ol", block.Items!),
        "q" => Quote(block.Text),
        "code" => "<pre><code>" + System.Net.WebUtility.HtmlEncode(block.Text) + "</code></pre>",
        "hr" => "<hr>",
        "figure" => Figure(block.Alt, block.Dest),
        _ => "<p>" + Inline(block.Text) + "</p>"
    };

    private static string List(string tag, IReadOnlyList<string> items)
    {
        var sb = new StringBuilder();
        sb.Append('<').Append(tag).Append('>');
        foreach (var item in items ?? [])
            sb.Append("<li>").Append(Inline(item)).Append("</li>");
        sb.Append("</").Append(tag).Append('>');
        return sb.ToString();
    }

    private static string Quote(string text)
    {
        var sb = new StringBuilder("<blockquote>");
        foreach (var line in text.Split('\n'))
            if (line.Length > 0) sb.Append("<p>").Append(Inline(line)).Append("</p>");
        sb.Append("</blockquote>");
        return sb.ToString();
    }

    private static string Figure(string alt, string dest)
    {
        // A lone image whose destination is not something the media routes will serve simply
        // falls back to a paragraph, so a hostile or mistyped address can never emit a live
        // element carrying an arbitrary URL.
        if (!TryImageSrc(dest, out var src)) return "<p>" + Inline("![" + alt + "](" + dest + ")") + "</p>";
        return "<figure>" + ImageTag(alt, src) + "</figure>";
    }

    // ── Block parsing ─────────────────────────────────────────────────────────

    private static List<Block> Parse(string markdown)
    {
        var lines = markdown.Split('\n');
        var blocks = new List<Block>();
        int i = 0;

        while (i < lines.Length)
        {
            var line = lines[i];

            if (line.Length == 0) { i++; continue; }

            // Everything up to the next fence line is kept verbatim, blank lines included. An
            // unclosed fence runs to the end of the text, and anything after the opening backticks
            // is dropped.
            if (IsFence(line))
            {
                var code = new StringBuilder();
                i++;
                while (i < lines.Length && !IsFence(lines[i]))
                {
                    if (code.Length > 0) code.Append('\n');
                    code.Append(lines[i]);
                    i++;
                }
                // The closing fence is consumed only when one was found.
                if (i < lines.Length) i++;
                blocks.Add(new Block("code", code.ToString()));
                continue;
            }

            if (IsRule(line)) { blocks.Add(new Block("hr")); i++; continue; }

            var heading = Heading().Match(line);
            if (heading.Success)
            {
                // A single "#" still renders as h2, so headings run from h2 to h6. The regex needs
                // whitespace after at most six "#", so "#tag" and "####### x" stay paragraphs.
                var level = Math.Clamp(Math.Max(heading.Groups[1].Value.Length, 2), 2, 6);
                blocks.Add(new Block("h", heading.Groups[2].Value.Trim(), level));
                i++;
                continue;
            }

            // A bare ">" gives an empty line, which Quote drops. The run ends at the first line
            // without ">", a blank one included.
            if (line.StartsWith('>'))
            {
                var quoted = new List<string>();
                while (i < lines.Length && lines[i].StartsWith('>'))
                {
                    var rest = lines[i].Length == 1 ? "" : lines[i][1..].TrimStart();
                    quoted.Add(rest);
                    i++;
                }
                blocks.Add(new Block("q", string.Join('\n', quoted)));
                continue;
            }

            // Items are single lines with no nesting. A run only continues with the same kind, so
            // "- a" followed by "1. b" makes two lists.
            if (IsUnordered(line) || IsOrdered(line))
            {
                var ordered = IsOrdered(line);
                var items = new List<string>();
                while (i < lines.Length && (ordered ? IsOrdered(lines[i]) : IsUnordered(lines[i])))
                {
                    items.Add(ItemText(lines[i], ordered));
                    i++;
                }
                blocks.Add(new Block(ordered ? "ol" : "ul", Items: items));
                continue;
            }

            // Paragraph: soft lines fold together until a blank line or another block starts.
            var paragraph = new StringBuilder(lines[i].Trim());
            i++;
            // Lines are trimmed and joined with one space. A line that would start a block ends
            // the paragraph, so "---" under text becomes a rule, not a heading.
            while (i < lines.Length && lines[i].Length > 0 && !StartsBlock(lines[i]))
            {
                paragraph.Append(' ').Append(lines[i].Trim());
                i++;
            }
            var text = paragraph.ToString();

            // Only a paragraph that is exactly one image, after its soft lines are folded, becomes
            // a figure. An image with text around it stays inline.
            if (TryLoneImage(text, out var alt, out var dest))
                blocks.Add(new Block("figure", Alt: alt, Dest: dest));
            else
                blocks.Add(new Block("p", text));
        }

        return blocks;
    }

    /// <summary>
    /// This must stay in step with the block checks in Parse. Otherwise a paragraph would swallow a
    /// line that Parse would open as a block.
    /// </summary>
    private static bool StartsBlock(string line) =>
        IsFence(line) || IsRule(line) || Heading().IsMatch(line) || line.StartsWith('>') ||
        IsUnordered(line) || IsOrdered(line);

    private static bool IsFence(string line) => line.TrimStart().StartsWith("```", StringComparison.Ordinal);

    /// <summary>
    /// A rule is three or more of one character, whitespace trimmed. "-*-" and "- - -" are not
    /// rules.
    /// </summary>
    private static bool IsRule(string line)
    {
        var trimmed = line.Trim();
        return trimmed.Length >= 3 &&
               (trimmed.All(c => c == '-') || trimmed.All(c => c == '*') || trimmed.All(c => c == '_'));
    }

    /// <summary>
    /// Only "-" and "*" count as markers, followed by exactly one space. "-x", "-  x" and "+ x" are
    /// not list lines.
    /// </summary>
    private static bool IsUnordered(string line) =>
        line.Length > 2 && (line[0] == '*' || line[0] == '-') && line[1] == ' ' && line[2] != ' ';

    /// <summary>
    /// Only the digits before the first ". " are checked, and their value is ignored. So "3. a"
    /// then "7. b" render as an ol numbered from one.
    /// </summary>
    private static bool IsOrdered(string line)
    {
        int dot = line.IndexOf(". ", StringComparison.Ordinal);
        if (dot <= 0) return false;
        for (int i = 0; i < dot; i++)
            if (!char.IsDigit(line[i])) return false;
        return true;
    }

    private static string ItemText(string line, bool ordered)
    {
        if (!ordered) return line[2..].Trim();
        int dot = line.IndexOf(". ", StringComparison.Ordinal);
        return line[(dot + 2)..].Trim();
    }

    private static bool TryLoneImage(string text, out string alt, out string dest)
    {
        alt = ""; dest = "";
        if (text.Length < 5 || text[0] != '!' || text[1] != '[') return false;
        // Parenthesis depth, not the first ")": a destination that itself contains parentheses
        // must not truncate what this recognises.
        return TryBracket(text, 1, out var end, out alt, out dest) && end == text.Length;
    }

    // ── Inline parsing ────────────────────────────────────────────────────────

    /// <summary>
    /// Escape first, then re-introduce tags from whole, already-sanitised pieces.
    /// Text that is not wrapped (a lone "*" or "["), or that never closes, falls through
    /// untouched rather than opening a tag that could swallow the rest of the block.
    /// </summary>
    private static string Inline(string text)
    {
        // Private-use markers are stripped before encoding, so only Token can put them into the
        // working text.
        var encoded = System.Net.WebUtility.HtmlEncode(text.Replace("\uE000", "").Replace("\uE001", ""));
        var held = new List<string>();

        // Code spans are held before links and emphasis so their "*" and "[" stay literal. Links
        // are held before emphasis so underscores or asterisks in a URL never become em or strong.
        encoded = Hold(encoded, '`', '`', held, renderCode: true);
        encoded = ImagesAndLinks(encoded, held);
        // Bold runs before italic so doubled markers are consumed as strong before single markers
        // are read.
        encoded = Emphasis(Bold(), encoded, "strong");
        encoded = Emphasis(Italic(), encoded, "em");

        return Restore(encoded, held);
    }

    /// <summary>
    /// The span is cut from already-encoded text, so it is written without encoding again. An empty
    /// "``" or an unpaired backtick stays literal.
    /// </summary>
    private static string Hold(string text, char open, char close, List<string> held, bool renderCode)
    {
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != open) { sb.Append(text[i]); i++; continue; }

            int end = text.IndexOf(close, i + 1);
            if (end <= i + 1) { sb.Append(text[i]); i++; continue; }

            var inner = text[(i + 1)..end];
            var token = Token(held.Count);
            held.Add(renderCode ? "<code>" + inner + "</code>" : inner);
            sb.Append(token);
            i = end + 1;
        }
        return sb.ToString();
    }

    private static string ImagesAndLinks(string encoded, List<string> held)
    {
        var sb = new StringBuilder(encoded.Length);
        int i = 0;
        while (i < encoded.Length)
        {
            // Destinations are read against the *decoded* text, because "&" arrives encoded
            // as "&amp;" and must round-trip unchanged.
            if (encoded[i] == '!' && i + 1 < encoded.Length && encoded[i + 1] == '[' &&
                TryBracket(encoded, i + 1, out int imgEnd, out var alt, out var dest) &&
                TryImageSrc(System.Net.WebUtility.HtmlDecode(dest), out var src))
            {
                sb.Append(Token(held.Count));
                // The alt arrives encoded and ImageTag encodes it again, so it is decoded here to
                // avoid a visible double escape.
                held.Add(ImageTag(System.Net.WebUtility.HtmlDecode(alt), src));
                i = imgEnd;
            }
            else if (encoded[i] == '[' &&
                     TryBracket(encoded, i, out int linkEnd, out var label, out var url) &&
                     MarkdownHref.TrySanitize(System.Net.WebUtility.HtmlDecode(url), out var href))
            {
                sb.Append(Token(held.Count));
                held.Add(LinkTag(label, href));
                i = linkEnd;
            }
            else
            {
                sb.Append(encoded[i]);
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// "[label](destination)" starting at <paramref name="start"/>, returning the text only.
    /// A destination is either bare text — read to its first unbalanced close parenthesis —
    /// or wrapped in the angle brackets the encoder applied ("(&lt;…&gt;)"), in which case a
    /// destination that itself contains parentheses still parses.
    /// </summary>
    private static bool TryBracket(string text, int start, out int end, out string label, out string dest)
    {
        end = start; label = ""; dest = "";
        if (start >= text.Length || text[start] != '[') return false;

        int close = text.IndexOf(']', start + 1);
        // "[]" is allowed as an empty label. The first "]" ends the label, and "(" must follow it
        // directly.
        if (close < start + 1 || close + 1 >= text.Length || text[close + 1] != '(') return false;

        label = text[(start + 1)..close];
        int open = close + 2;

        if (text.AsSpan(open).StartsWith("&lt;"))
        {
            int shut = text.IndexOf("&gt;", open, StringComparison.Ordinal);
            // Offsets are in the encoded text. For "[a](&lt;b&gt;)", open is 4, shut is 9, the
            // destination is "b" and end is 14, just past the ")".
            if (shut < 0 || shut + 4 >= text.Length || text[shut + 4] != ')') return false;
            dest = text[(open + 4)..shut];
            end = shut + 5;
            return dest.Length > 0;
        }

        // Nesting is counted, so "[x](a(b)c)" yields "a(b)c". A destination whose parentheses
        // never balance fails the whole match.
        int depth = 0;
        for (int i = open; i < text.Length; i++)
        {
            if (text[i] == '(') depth++;
            else if (text[i] == ')')
            {
                if (depth > 0) depth--;
                else
                {
                    dest = text[open..i];
                    end = i + 1;
                    return dest.Length > 0;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Only sanitised destinations under the two media prefixes, or absolute http(s) addresses,
    /// pass. A bare filename, a fragment or a "//host" address returns false.
    /// </summary>
    private static bool TryImageSrc(string destination, out string src)
    {
        src = "";
        if (!MarkdownHref.TrySanitize(destination, out var safe)) return false;

        // Root-relative only where those are routes this site actually serves. A bare
        // filename would otherwise become a quiet 404 and the page would show a "broken
        // image" affordance in prose.
        if (safe.StartsWith('/'))
        {
            if (!safe.StartsWith("/blog/media/", StringComparison.Ordinal) &&
                !safe.StartsWith("/images/", StringComparison.Ordinal))
                return false;

            // Traversal, backslashes and spaces are refused so the path stays a plain route.
            if (safe.Contains("..", StringComparison.Ordinal) ||
                safe.Contains('\\') || safe.Contains(' '))
                return false;

            src = safe;
            return true;
        }
        if (safe.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            safe.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            src = safe;
            return true;
        }
        return false;
    }

    private static string Emphasis(Regex regex, string text, string tag) =>
        regex.Replace(text, match =>
        {
            var inner = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            return "<" + tag + ">" + inner + "</" + tag + ">";
        });

    private static string ImageTag(string alt, string src)
    {
        var sb = new StringBuilder();
        // Both attributes are encoded, so a quote in the source or alt cannot end the attribute
        // early.
        sb.Append("<img src=\"").Append(System.Net.WebUtility.HtmlEncode(src))
          .Append("\" alt=\"").Append(System.Net.WebUtility.HtmlEncode(alt)).Append("\" loading=\"lazy\"");
        // External pictures get the same referrer posture as external links: a picture someone
        // else serves must not learn which page on this site linked it.
        if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            sb.Append(" referrerpolicy=\"no-referrer\"");
        sb.Append('>');
        return sb.ToString();
    }

    /// <summary>
    /// Emphasis is applied to the label here because the link is held before the emphasis pass in
    /// Inline, which never reaches inside it.
    /// </summary>
    private static string LinkTag(string encodedLabel, string href)
    {
        // The label arrives encoded once; it is written as-is so "Fish & Chips" does not show
        // a visible double escape.
        var label = Emphasis(Bold(), encodedLabel, "strong");
        label = Emphasis(Italic(), label, "em");
        var sb = new StringBuilder();
        sb.Append("<a href=\"").Append(System.Net.WebUtility.HtmlEncode(href)).Append('"');
        // Absolute links leave the site.
        if (href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            href.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            sb.Append(" target=\"_blank\" rel=\"noopener noreferrer\"");
        sb.Append('>').Append(label).Append("</a>");
        return sb.ToString();
    }

    // Private-use characters: they survive HTML encoding untouched and are removed from body
    // text before it is encoded, so the tokens can never collide with real content.
    private static string Restore(string text, List<string> held)
    {
        var result = text;
        // Restore runs from the highest index down. A link is held after the code spans in its
        // label, so its markup can contain lower tokens, and those are replaced on a later pass.
        for (int i = held.Count - 1; i >= 0; i--)
            result = result.Replace(Token(i), held[i], StringComparison.Ordinal);
        return result;
    }

    /// <summary>
    /// The closing marker keeps tokens distinct, so Token(1) cannot match inside Token(12).
    /// </summary>
    private static string Token(int index) => "\uE000" + index + "\uE001";

    [GeneratedRegex(@"^(#{1,6})\s+(.+)$")] private static partial Regex Heading();
    [GeneratedRegex(@"\*\*(.+?)\*\*|__(.+?)__")] private static partial Regex Bold();
    [GeneratedRegex(@"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)|(?<!_)_(?!_)(.+?)(?<!_)_(?!_)")]
    private static partial Regex Italic();
}
