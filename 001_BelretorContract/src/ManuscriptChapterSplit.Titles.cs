using System.Globalization;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

public static partial class ManuscriptChapterSplit
{
    /// <summary>
    /// A chapter title as an author would type it: markup and trailing separators
    /// gone, and a title set in capitals put in title case ("THE LONG ROAD" →
    /// "The Long Road"), roman numerals kept.
    /// </summary>
    private static string PrettyTitle(string title)
    {
        var clean = StripMarkup(title).TrimEnd('-', '–', '—', ':', ' ');
        if (clean.Count(char.IsLetter) < 4 || clean.Any(char.IsLower))
            return clean;
        return string.Join(' ', clean.Split(' ').Select(word => RomanNumeral().IsMatch(word)
            ? word
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(word.ToLowerInvariant())));
    }

    [GeneratedRegex(@"^[IVXLCDM]+\W*$")]
    private static partial Regex RomanNumeral();
}
