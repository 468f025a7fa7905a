using System.Linq;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>
/// Cheap reading counts for the editor and the AI context.
///
/// Words here are what a human skims a chapter for, so punctuation doesn't
/// count and a hyphenated compound counts once. This is an estimate: the bar
/// is "close enough to matter in a session", not parity with a typesetter.
/// </summary>
public static partial class WordCounter
{
    /// <summary>Words in <paramref name="markdown"/>. Accepts null and empty.</summary>
    public static int Count(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return 0;

        // Strip the markup that is never read as prose: code fences and
        // heading markers.
        var prose = HeadingOrFence().Replace(markdown, " ");
        prose = HtmlTag().Replace(prose, " ");
        prose = ImageOrLink().Replace(prose, "$1");
        prose = InlineMarkup().Replace(prose, " ");

        return prose.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries)
            .Count(token => !token.All(char.IsControl));
    }

    /// <summary>Characters, excluding newlines — the number a printer measures line length by.</summary>
    public static int Characters(string? markdown)
    {
        if (string.IsNullOrEmpty(markdown)) return 0;

        var prose = HeadingOrFence().Replace(markdown, " ");
        prose = HtmlTag().Replace(prose, "");
        prose = ImageOrLink().Replace(prose, "$1");
        prose = InlineMarkup().Replace(prose, "");

        return prose.Count(ch => !char.IsControl(ch));
    }

    [GeneratedRegex(@"```[\s\S]*?```|^\s{0,3}#{1,6}\s+", RegexOptions.Multiline)]
    private static partial Regex HeadingOrFence();

    [GeneratedRegex(@"!?\[([^\]]*)\]\([^)]*\)")]
    private static partial Regex ImageOrLink();

    [GeneratedRegex(@"[*_~`>#\[\]\(\)!|]")]
    private static partial Regex InlineMarkup();

    [GeneratedRegex(@"</?[a-zA-Z][^>]*>")]
    private static partial Regex HtmlTag();
}
