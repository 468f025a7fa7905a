using System;
using System.Linq;

namespace Belretor.Domain;

/// <summary>
/// Rendering helpers that produce the Markdown chapter bodies Belretor stores. Pure string-building,
/// no state, so it sits in the domain rather than in host-specific editing code.
/// </summary>
public static class ManuscriptMarkup
{
    /// <summary>
    /// CommonMark renders this as a thematic break.
    /// </summary>
    public const string SceneBreak = "---";

    public static string Strong(string text) => "**" + text + "**";

    public static string Emphasis(string text) => "*" + text + "*";

    /// <summary>
    /// The level is clamped to 1–4, so 0 gives "#" and 7 gives "####".
    /// </summary>
    public static string Heading(int level, string text) =>
        new string('#', Math.Clamp(level, 1, 4)) + " " + text.Trim();

    /// <summary>Prefixes each line so a block quote survives, rather than only its first line.</summary>
    public static string BlockQuote(string text)
    {
        // CRLF is normalised first so no "\r" is left before each "> " marker. Null or empty text
        // becomes a single "> " line.
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        return string.Join('\n', lines.Select(line => "> " + line));
    }

    public static string BulletList(params string[] items) =>
        string.Join('\n', items.Select(item => "- " + item));

    /// <summary>
    /// The index is zero-based, so numbering starts at "1. ".
    /// </summary>
    public static string NumberedList(params string[] items) =>
        string.Join('\n', items.Select((item, index) => $"{index + 1}. {item}"));

    public static string Underline(string text) => "<u>" + text + "</u>";

    public static string InlineCode(string text) => "`" + text + "`";

    /// <summary>
    /// Wraps <paramref name="inner"/> in a centre, right or justify alignment block. Left and
    /// unknown values map to no wrapper — that is the manuscript's storage default.
    /// </summary>
    public static string Aligned(string align, string inner)
    {
        string? canonical = NormaliseAlign(align);
        // The check runs after normalising, so "start" and "LEFT" also return the inner text
        // unwrapped.
        if (canonical is null or "left") return inner ?? "";
        return $"<p align=\"{canonical}\">{inner}</p>";
    }

    /// <summary>Canonical value or null when blank or unknown to the editor.</summary>
    public static string? NormaliseAlign(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string v = value.Trim().ToLowerInvariant();
        // The British "centre" and the logical "start"/"end" map to CSS names. Any other value
        // passes through here and is then filtered by the allowlist below.
        string? canonical = v switch
        {
            "centre" => "center",
            "start" => "left",
            "end" => "right",
            _ => v,
        };
        return canonical is "left" or "center" or "right" or "justify" ? canonical : null;
    }

    /// <summary>True when the stored markdown carries its own alignment (wrapper or style attr).</summary>
    public static bool StoresAlignment(string? markdown) =>
        !string.IsNullOrEmpty(markdown)
        && (markdown.Contains("text-align", StringComparison.OrdinalIgnoreCase)
            || markdown.Contains("<center", StringComparison.OrdinalIgnoreCase)
            || markdown.Contains("style=", StringComparison.OrdinalIgnoreCase)
            || markdown.Contains("<p align=", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// One plain quote character → its smart form, resolved from the character before it.
    /// A quote after a letter, digit, closing punctuation or another quote closes; otherwise it
    /// opens. Other characters are returned unchanged.
    /// </summary>
    public static char SmartQuote(char incoming, char previous) => incoming switch
    {
        '"' => IsClosingQuote(previous) ? '”' : '“',
        '\'' => IsClosingQuote(previous) ? '’' : '‘',
        _ => incoming,
    };

    /// <summary>Curly-quotes a whole run — used when pasted text arrives straight.</summary>
    public static string ApplySmartQuotes(string text)
    {
        System.ArgumentNullException.ThrowIfNull(text);

        var chars = text.ToCharArray();
        // Starting from a space means a quote at the very start of the text opens.
        char previous = ' ';
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (c == '"' || c == '\'')
                chars[i] = SmartQuote(c, previous);
            previous = chars[i]; // judge the next quote by the smart form just written
        }
        return new string(chars);
    }

    /// <summary>
    /// Opening curly quotes are not in this list, so a quote straight after “ or ‘ opens again. For
    /// example, '""' becomes two opening quotes.
    /// </summary>
    private static bool IsClosingQuote(char previous) =>
        char.IsLetterOrDigit(previous) || previous is '!' or '"' or '\'' or ',' or '.' or '?' or '’' or '”';
}
