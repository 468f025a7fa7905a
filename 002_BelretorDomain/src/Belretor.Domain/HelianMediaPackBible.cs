/*
 * Builds short reading contexts for two books from their markdown files. Each public method starts
 * with a fixed framing sentence and adds excerpts from details, plot or summary text. ExcerptAfter
 * takes the section under a heading, and ExcerptContaining takes text from the line that holds a
 * search term. Clip then shortens each excerpt at a word boundary. JoinParagraphs drops blank
 * parts, so a missing or empty file leaves only the framing sentence.
 */
namespace Belretor.Domain;


/// <summary>
/// Anchored reading context for the Helian media pack — Book 0 (Kindling) and Book 1,
/// sourced from their details, plot and summary files.
/// </summary>
public static class HelianMediaPackBible
{
    public static string FromDetails(string book0Details, string book1Details)
    {
        var book0 = ExcerptAfter(book0Details, "## Blurb", maxChars: 280);
        var book1 = ExcerptAfter(book1Details, "## Blurb", maxChars: 220);
        return JoinParagraphs(
            "Development media pack — Helian Book 0 (Kindling) and Book 1 (The Shepherd Alignment). Not Book 2.",
            book0,
            book1);
    }

    public static string Lumen(string book0Plot, string book1Details)
    {
        var book0 = ExcerptAfter(book0Plot, "## Core canon decision", maxChars: 700);
        var book1 = ExcerptAfter(book1Details, "## Blurb", maxChars: 400);
        return JoinParagraphs(
            "From Kindling and The Shepherd Alignment — not later books.",
            book0,
            book1);
    }

    public static string LauraHolt(string book0Summary, string book1Details)
    {
        var book0 = ExcerptContaining(book0Summary, "Laura Holt", maxChars: 500);
        return JoinParagraphs(
            "Kindling Ch. 6 (Mesh Watch) and Book 1 prologue (First Light). GCHQ oversight mesh.",
            book0,
            ExcerptAfter(book1Details, "## Blurb", maxChars: 280));
    }

    public static string SamEze(string book0Summary)
    {
        return JoinParagraphs(
            "Kindling Ch. 1 — Hollowed. London platform ops, 2030.",
            ExcerptContaining(book0Summary, "Sam Eze", maxChars: 500));
    }

    public static string London(string book0Summary)
    {
        return JoinParagraphs(
            "Kindling opens in London, 2030.",
            ExcerptContaining(book0Summary, "London", maxChars: 360));
    }

    public static string Gchq(string book0Plot)
    {
        return JoinParagraphs(
            "Book I prologue is the GCHQ continuous account of Revelation Friday. Kindling Ch. 7 is the Fort Meade desk of the same day.",
            ExcerptContaining(book0Plot, "GCHQ", maxChars: 420));
    }

    public static string FortMeade(string book0Plot)
    {
        return JoinParagraphs(
            "Kindling Ch. 7 — Jill McCready, NSA, Fort Meade. Same Revelation Friday as the Alignment prologue.",
            ExcerptContaining(book0Plot, "Fort Meade", maxChars: 420));
    }

    public static string LumenOrigin(string book0Plot)
    {
        return JoinParagraphs(
            "Kindling canon: LUMEN assembles itself. No builder. No signed launch order.",
            ExcerptAfter(book0Plot, "## Core canon decision", maxChars: 900),
            ExcerptAfter(book0Plot, "## Premise", maxChars: 400));
    }

    public static string AlignmentPlot(string book1Details)
    {
        return JoinParagraphs(
            "The Shepherd Alignment (Book 1). Development media pack — stops before Book 2.",
            ExcerptAfter(book1Details, "## Blurb", maxChars: 800));
    }

    public static string ExcerptAfter(string? markdown, string heading, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return "";
        }

        var idx = markdown.IndexOf(heading, StringComparison.Ordinal);
        if (idx < 0)
        {
            // When the heading is absent, the opening of the whole document is returned instead,
            // so callers still get some text rather than nothing.
            return Clip(markdown.Trim(), maxChars);
        }

        // A heading on the last line with no newline after it has no body, so the result is empty.
        var lineEnd = markdown.IndexOf('\n', idx);
        if (lineEnd < 0)
        {
            return "";
        }

        var slice = markdown[(lineEnd + 1)..];
        // Only a level-two heading ends the section: "\n### " does not contain "\n## ", so
        // subheadings stay inside the excerpt.
        var nextHeading = slice.IndexOf("\n## ", StringComparison.Ordinal);
        if (nextHeading >= 0)
        {
            slice = slice[..nextHeading];
        }

        return Clip(slice.Trim(), maxChars);
    }

    public static string ExcerptContaining(string? markdown, string needle, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return "";
        }

        var idx = markdown.IndexOf(needle, StringComparison.Ordinal);
        if (idx < 0)
        {
            return Clip(markdown.Trim(), maxChars);
        }

        // LastIndexOf finds the start of the line holding the needle; a needle on the first line
        // gives -1, and Max turns that into 0.
        var paraStart = markdown.LastIndexOf('\n', idx);
        var start = Math.Max(0, paraStart + 1);
        // The slice runs to the end of the document, not just to the end of the paragraph; only
        // Clip bounds its length.
        var slice = markdown[start..];
        return Clip(slice.Trim(), maxChars);
    }

    /// <summary>
    /// Blank parts are skipped so that no empty paragraphs or stray "\n\n" separators appear when
    /// an excerpt is empty.
    /// </summary>
    private static string JoinParagraphs(params string[] parts)
    {
        return string.Join(
            "\n\n",
            parts.Where(part => !string.IsNullOrWhiteSpace(part))
                 .Select(part => part.Trim()));
    }

    private static string Clip(string value, int maxChars)
    {
        if (value.Length <= maxChars)
        {
            return value;
        }

        // The search runs backward from index maxChars. For maxChars 280 with the last space at
        // 250, the cut is at 250. If the last space is before 140, or there is none (-1), the cut
        // is a hard one at 280, even mid-word. The ellipsis is added after trimming, so the output
        // is at most maxChars + 1 characters.
        var cut = value.LastIndexOf(' ', maxChars);
        if (cut < maxChars / 2)
        {
            cut = maxChars;
        }

        return value[..cut].TrimEnd() + "…";
    }
}
