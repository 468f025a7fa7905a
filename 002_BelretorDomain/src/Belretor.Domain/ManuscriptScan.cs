namespace Belretor.Domain;

/// <summary>One chapter as the research loop will ask about it: title plus the
/// current body.</summary>
public sealed record ManuscriptScanChapter(string Title, string Body);

/// <summary>One LLM-sized span of a manuscript — a run of whole chapters, each
/// introduced by its header — plus the chapters it carries, so an extraction
/// error can say which part of the book it dropped.</summary>
public sealed record ManuscriptScanChunk(string Text, IReadOnlyList<string> ChapterTitles);

/// <summary>
/// Pure manuscript packing for whole-book extraction.
///
/// Chapters sit in manuscript order and never split mid-chapter, packed into
/// chunks under a character budget so each chunk can be extracted on its own;
/// every chapter belongs to exactly one chunk. The one exception is a single
/// chapter over the budget, which is truncated to it (and then cannot share a
/// chunk).
/// </summary>
public static class ManuscriptScan
{
    /// <summary>A book-and-chapter heading followed by a blank line.</summary>
    public static string Header(string bookTitle, string chapterTitle) => $"# {bookTitle} / {chapterTitle}\n\n";

    /// <summary>A chapter-level heading line above a single chapter's prose.</summary>
    public static string ChapterHeader(string chapterTitle) => "## " + chapterTitle + "\n";

    /// <summary>Pack chapters whole, in order, into chunks of at most
    /// <paramref name="maxChars"/> characters (a lone over-budget chapter is
    /// truncated to it and rides alone). Never splits a chapter across chunks.
    /// Empty chapters are skipped; no chapters, no chunks.</summary>
    public static IReadOnlyList<ManuscriptScanChunk> Pack(
        IReadOnlyList<ManuscriptScanChapter> chapters,
        int maxChars,
        Func<ManuscriptScanChapter, string> header)
    {
        ArgumentNullException.ThrowIfNull(chapters);
        ArgumentNullException.ThrowIfNull(header);
        if (chapters.Count == 0)
            return [];

        // A zero or negative budget becomes 1, so every non-empty chapter is truncated and sits
        // alone in its own chunk.
        maxChars = Math.Max(maxChars, 1);
        var chunks = new List<ManuscriptScanChunk>();
        var current = new System.Text.StringBuilder();
        List<string> titles = [];

        void Flush()
        {
            // Nothing buffered means no chunk, so all-blank input yields an empty list.
            if (titles.Count == 0)
                return;
            // The titles are copied because the list is cleared and reused. TrimEnd drops the last
            // section's trailing blank line.
            chunks.Add(new ManuscriptScanChunk(current.ToString().TrimEnd(), [.. titles]));
            current.Clear();
            titles.Clear();
        }

        foreach (var chapter in chapters)
        {
            // Whitespace-only chapters are skipped, so their titles appear in no chunk.
            if (string.IsNullOrWhiteSpace(chapter.Body))
                continue;
            var section = header(chapter) + chapter.Body.Trim() + "\n\n";
            // The separator is re-added after truncation so a following chapter still starts after
            // a blank line.
            if (section.Length > maxChars)
                section = TalkPrompt.Truncate(section, maxChars) + "\n\n";
            // A chunk is flushed only when it already holds a chapter, so an oversized first
            // section never produces an empty chunk. With a budget of 100, 60 chars held plus a
            // 50-char section gives 110, which flushes. A 40-char section gives 100 and fits.
            if (titles.Count > 0 && current.Length + section.Length > maxChars)
                Flush();
            current.Append(section);
            titles.Add(chapter.Title);
        }
        Flush();
        return chunks;
    }

    /// <summary>The label a chunk's extraction lands under: the book, and for a
    /// book in several parts, which part and its chapter titles.</summary>
    public static string SpanLabel(string bookTitle, int index, int total, IReadOnlyList<string> chapterTitles)
    {
        var chapters = chapterTitles.Count == 0 ? bookTitle : string.Join("; ", chapterTitles);
        // A total of 0 or 1 gives the plain label. The index is printed as given.
        return total <= 1
            ? "Book: " + bookTitle
            : $"Book: {bookTitle} — part {index} of {total} ({chapters})";
    }

    /// <summary>Stitch per-chunk extractions into one working summary: blank
    /// ones are dropped, the rest trimmed, duplicates removed, and joined with
    /// a single space in order.</summary>
    public static string JoinSummaries(IEnumerable<string> summaries)
    {
        // Trim runs before Distinct, so copies differing only in surrounding whitespace collapse.
        // Case differences remain.
        var perSpan = summaries
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return perSpan.Count == 0 ? "" : string.Join(" ", perSpan);
    }
}
