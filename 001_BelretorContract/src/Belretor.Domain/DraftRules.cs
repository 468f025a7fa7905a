namespace Belretor.Domain;

/// <summary>Pure rules for applying assistant suggestions to a manuscript draft.</summary>
public static class DraftRules
{
    /// <summary>
    /// Applies a suggestion to the current editor markdown. A span replaces the slice between
    /// start and end; with no span there is nothing reliable to replace, so the replacement
    /// becomes a new paragraph at the end of the draft. A span outside the draft bounds is
    /// rejected.
    /// </summary>
    public static string ApplySuggestion(
        string currentMarkdown, int? spanStart, int? spanEnd, string replacement)
    {
        System.ArgumentNullException.ThrowIfNull(currentMarkdown);
        System.ArgumentNullException.ThrowIfNull(replacement);

        if (spanStart is null || spanEnd is null)
        {
            // No reliable location: append as a new paragraph rather than guessing at a replacement.
            var joiner = currentMarkdown.EndsWith("\n\n", System.StringComparison.Ordinal) ? ""
                : currentMarkdown.EndsWith('\n') ? "\n" : "\n\n";
            // A draft ending "a\n\n" gets no joiner, "a\n" gets one newline and "a" gets two, so
            // the appended text always follows at least one blank line.
            return currentMarkdown + joiner + replacement;
        }

        int start = spanStart.Value;
        int end = spanEnd.Value;
        // An end equal to the draft length is allowed because the range end is exclusive. A span
        // with start equal to end inserts without removing anything.
        if (start < 0 || end < start || end > currentMarkdown.Length)
        {
            throw new System.ArgumentOutOfRangeException(nameof(spanStart),
                "Suggestion span is outside the draft.");
        }

        return currentMarkdown[..start] + replacement + currentMarkdown[end..];
    }

    /// <summary>
    /// Applies a talk suggestion. With a span it behaves like <see cref="ApplySuggestion"/>; with
    /// no span the suggestion stands for the whole chapter and replaces the draft outright.
    /// </summary>
    public static string ApplyTalkSuggestion(
        string currentMarkdown, int? spanStart, int? spanEnd, string replacement)
    {
        System.ArgumentNullException.ThrowIfNull(currentMarkdown);
        System.ArgumentNullException.ThrowIfNull(replacement);

        // Unlike ApplySuggestion, a missing span here discards the current draft instead of
        // appending to it.
        if (spanStart is null || spanEnd is null)
            return replacement;

        return ApplySuggestion(currentMarkdown, spanStart, spanEnd, replacement);
    }
}
