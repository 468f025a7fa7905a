/*
 * Splits text into word spans for the spell checker in one left-to-right pass, giving each word's
 * start, length and exact text; runs that contain a digit are consumed but not returned.
 */
using System.Globalization;

namespace Belretor.Desktop.Spelling;

/// <summary>Splits text into words: letters with inner apostrophes and hidden zero-width marks; runs holding digits are not words.</summary>
public static class SpellingTokeniser
{
    public static IReadOnlyList<SpellingIssue> Tokens(string text, CancellationToken cancellation = default)
    {
        var tokens = new List<SpellingIssue>();
        for (int i = 0; i < text.Length;)
        {
            if (!IsLetter(text[i])) { i++; continue; }
            int start = i, end = i;
            bool digits = false;
            for (; i < text.Length; i++)
            {
                // An apostrophe stays inside a word only when a letter follows it, so "don't" is
                // one word and "dogs'" ends at the s; format marks are passed over without moving
                // the end.
                char c = text[i];
                if (IsLetter(c)) { digits |= char.IsDigit(c); end = i + 1; }
                else if (!(IsHidden(c) || c is '\'' or '\u2019' && i + 1 < text.Length && IsLetter(text[i + 1]))) break;
            }
            if (!digits) tokens.Add(new SpellingIssue(start, end - start, text[start..end]));
            if (tokens.Count % 1024 == 0) cancellation.ThrowIfCancellationRequested();
        }
        return tokens;
    }

    internal static bool IsHidden(char c) => char.GetUnicodeCategory(c) == UnicodeCategory.Format;

    private static bool IsLetter(char c) => char.IsLetterOrDigit(c) || char.GetUnicodeCategory(c)
        is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;
}
