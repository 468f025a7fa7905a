/*
 * Builds the text prompt for a book-cover image request and checks the author's own part of it.
 * ValidateAuthorPrompt returns an error message, or null when the prompt passes. Build joins fixed
 * instructions, the trimmed author prompt, and labelled sections for whichever book details are
 * present.
 */
namespace Belretor.Domain;

/// <summary>
/// Talk-pane image request from the author: inside the current series, scoped to what they
/// describe and the facts already in the open book.
/// </summary>
public static class CoverImaginePrompt
{
    public const int PromptMaxChars = 1200;
    public const int BibleNameLimit = 8;

    public const string AuthorWritesRule =
        "This is a book cover, not a chapter. Do not generate manuscript text. Do not imitate copyrighted jackets or Helian-looking art.";

    /// <summary>
    /// Build does not call this and trims authorPrompt directly, so callers validate first and keep
    /// a null prompt away from Build.
    /// </summary>
    public static string? ValidateAuthorPrompt(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            return "Describe the cover you want.";
        // Length is measured after trimming, so surrounding whitespace never counts: 1,200 trimmed
        // characters pass and 1,201 fail.
        if (prompt.Trim().Length > PromptMaxChars)
            return $"Cover prompt must be {PromptMaxChars} characters or fewer.";
        return null;
    }

    public static string Build(
        string authorPrompt,
        string title,
        string subtitle,
        string synopsis,
        IReadOnlyList<string> bibleNames,
        string? seriesTitle = null)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Fiction book cover illustration. Print-ready jacket art. No text, no title lettering, no publisher logo.");
        sb.Append(AuthorWritesRule);
        sb.AppendLine();
        sb.AppendLine("Stay inside this series and the book in front of you. Use the names, places, and facts the author already wrote. If the bible or the draft is silent, say so — do not invent canon, borrow from other stories, or fall back on generic tropes.");
        sb.AppendLine();
        sb.AppendLine("Author prompt:");
        sb.AppendLine(authorPrompt.Trim());

        if (!string.IsNullOrWhiteSpace(seriesTitle))
        {
            sb.AppendLine();
            sb.Append("Series (mood only — do not letter these words): ").AppendLine(seriesTitle.Trim());
        }
        if (!string.IsNullOrWhiteSpace(title))
        {
            sb.AppendLine();
            sb.Append("Book title (do not paint these words): ").AppendLine(title.Trim());
        }
        // No blank line precedes the subtitle, so it sits directly under the title line.
        if (!string.IsNullOrWhiteSpace(subtitle))
            sb.Append("Subtitle: ").AppendLine(subtitle.Trim());
        if (!string.IsNullOrWhiteSpace(synopsis))
        {
            sb.AppendLine();
            sb.AppendLine("Synopsis (mood only):");
            sb.AppendLine(TalkPrompt.Truncate(synopsis, 400));
        }
        if (bibleNames.Count > 0)
        {
            sb.AppendLine();
            sb.Append("Names from the bible (do not letter them on the cover): ");
            // Take keeps only the first eight names in list order and drops the rest; duplicates
            // are not removed.
            sb.AppendLine(string.Join(", ", bibleNames.Take(BibleNameLimit)));
        }

        // The final Trim drops the newline left by the last AppendLine.
        return sb.ToString().Trim();
    }
}
