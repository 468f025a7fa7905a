using System.Net;
using System.Text;

namespace Belretor.Domain;

/// <summary>
/// <para>Contract for markdown link destinations across every renderer —
/// <see cref="MarkdownToHtml"/> (web preview), <see cref="EpubExport"/>
/// (nav.xhtml and inline content), and the InDesign plugin’s InddBundle parser.</para>
/// <para>Some models emit backslash-escaped destinations (<c>\#</c>, <c>\http://…</c>) — they are
/// meant to be plain markdown, but renderers that treat the destination as an opaque
/// URL copy the escape through to output. <see cref="TrySanitize(string,out string)"/>
/// strips that artifact, decodes entity-encoded attacks (<c>&amp;#58;</c>),
/// blocks scheme-based XSS (<c>javascript:</c>, <c>data:</c>),
/// and reports whether the result is safe to emit or hyperlink.</para>
/// </summary>
public static class MarkdownHref
{
    /// <summary>
    /// Uri.Scheme is lower case, so "HTTPS:" also passes.
    /// </summary>
    private static bool IsAllowedScheme(string scheme) =>
        scheme is "http" or "https" or "mailto";

    /// <param name="destination">Raw markdown link target.</param>
    /// <param name="href">Normalised escape-free destination; empty when rejected.</param>
    public static bool TrySanitize(string destination, out string href) =>
        TrySanitize(destination, out href, allowRelative: true);

    /// <param name="allowRelative">
    /// True for manuscript prose (anchors, relative pack assets). False for human-edited
    /// contributor notes — those destinations are emitted verbatim, so scheme-less input
    /// must not pass the allowlist.
    /// </param>
    public static bool TrySanitize(string destination, out string href, bool allowRelative)
    {
        href = "";
        if (string.IsNullOrEmpty(destination))
        {
            return false;
        }

        // &amp; first (escaper literal output), then &#; and named entities.
        var decoded = Decode(destination);
        // Control characters are removed before any check. For example, "java\tscript:" becomes
        // "javascript:" and is then judged on that scheme.
        var trimmed = StripControlChars(decoded).Trim();
        if (trimmed.StartsWith('\\'))
        {
            // Only one leading backslash is dropped. For example, "\#top" becomes "#top".
            trimmed = trimmed.Substring(1);
        }
        if (trimmed.Length == 0)
        {
            return false;
        }

        // Scheme detection and URI parsing use the whitespace-free form, so "java script:x" is
        // seen as a javascript scheme. The href returned keeps the trimmed text.
        var stripped = StripWhitespace(trimmed);
        if (stripped.Length == 0)
        {
            return false;
        }

        if (trimmed[0] == '#')
        {
            if (!allowRelative)
            {
                return false;
            }

            href = trimmed;
            return true;
        }

        // A destination starting "//" is rejected outright, because it would inherit the page's
        // scheme and point to another host.
        if (trimmed.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }

        if (LooksLikeScheme(stripped))
        {
            // The check is made on the stripped form, but the emitted href is the trimmed form.
            if (Uri.TryCreate(stripped, UriKind.Absolute, out var absolute)
                && IsAllowedScheme(absolute.Scheme))
            {
                href = trimmed;
                return true;
            }

            return false;
        }

        if (!allowRelative)
        {
            return false;
        }

        // Anything that got this far has no scheme, so it must parse as a relative URI.
        if (!Uri.TryCreate(stripped, UriKind.Relative, out _))
        {
            return false;
        }

        href = trimmed;
        return true;
    }

    /// <summary>CommonMark: wrap destinations that contain spaces or parens in angle brackets.</summary>
    public static string FormatDestination(string href)
    {
        // Only parentheses, spaces and tabs trigger angle brackets.
        foreach (var ch in href)
        {
            if (ch is '(' or ')' or ' ' or '\t')
            {
                return "<" + href + ">";
            }
        }

        return href;
    }

    /// <summary>Escape link-label brackets so `[§/*x*\]` survives exporter round-trips.</summary>
    public static string EscapeLabel(string label) =>
        label.Replace("\\", "\\\\", StringComparison.Ordinal)
             .Replace("]", "\\]", StringComparison.Ordinal);

    /// <summary>A scheme’s colon comes before any path, query or fragment.</summary>
    private static bool LooksLikeScheme(string dest)
    {
        var end = dest.Length;
        for (var i = 0; i < dest.Length; i++)
        {
            if (dest[i] is '#' or '/' or '?')
            {
                end = i;
                break;
            }
        }

        // A colon at index 0 does not count, so ":x" is treated as relative. A colon after '/',
        // '?' or '#', as in "a/b:c", is not a scheme either.
        return dest.IndexOf(':', 0, end) > 0;
    }

    private static string Decode(string value)
    {
        // Two decode passes undo a double encoding. For example, "&amp;#58;" becomes "&#58;" and
        // then ":". "&colon;" is replaced separately, ignoring case.
        var once = WebUtility.HtmlDecode(WebUtility.HtmlDecode(value));
        return once.Replace("&colon;", ":", StringComparison.OrdinalIgnoreCase);
    }

    private static string StripControlChars(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // This covers the C0 range 0–31, which includes tab, CR and LF, plus DEL.
            if (ch <= 31 || ch == 127)
            {
                continue;
            }

            sb.Append(ch);
        }

        return sb.ToString();
    }

    private static string StripWhitespace(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (!char.IsWhiteSpace(ch))
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }
}
