/*
 * Resolves where review notes point within chapter text. Locate uses an explicit chapter id with a
 * valid span when it can, and otherwise looks for the quote in that chapter. With no chapter id,
 * it searches every chapter in list order for the quote. LocateNotes runs Locate for each note and
 * keeps only the notes that resolve, in input order.
 */
namespace Belretor.Domain;

using Belretor.Domain.Contracts;

public static class ReviewApply
{
    public static (Guid ReviewChapterId, int SpanStart, int SpanEnd)? Locate(
        IReadOnlyList<ReviewChapterText> chapters,
        Guid? reviewChapterId,
        string? quote,
        int? spanStart,
        int? spanEnd)
    {
        if (chapters.Count == 0)
        {
            return null;
        }

        if (reviewChapterId is { } id)
        {
            var chapter = chapters.FirstOrDefault(c => c.Id == id);
            // An unknown chapter id yields null; other chapters are not searched.
            if (chapter is null)
            {
                return null;
            }

            // A span needs 0 <= start < end <= body length. For a 100-character body, (10, 100) is
            // accepted, but (10, 101) falls back to the quote.
            if (spanStart is { } start && spanEnd is { } end && start >= 0 && end > start && end <= chapter.Body.Length)
            {
                return (id, start, end);
            }

            return LocateQuote(chapter, quote);
        }

        if (string.IsNullOrWhiteSpace(quote))
        {
            return null;
        }

        // The first chapter in list order that contains the quote wins, even if later chapters
        // also contain it.
        foreach (var chapter in chapters)
        {
            var hit = LocateQuote(chapter, quote);
            if (hit is not null)
            {
                return hit;
            }
        }

        return null;
    }

    private static (Guid, int, int)? LocateQuote(ReviewChapterText chapter, string? quote)
    {
        if (string.IsNullOrWhiteSpace(quote))
        {
            return null;
        }

        var needle = quote.Trim();
        // An exact-case match is tried first, then a case-insensitive one. The span covers the
        // trimmed quote, so surrounding whitespace is excluded.
        var index = chapter.Body.IndexOf(needle, StringComparison.Ordinal);
        if (index < 0)
        {
            index = chapter.Body.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
        }

        if (index < 0)
        {
            return null;
        }

        return (chapter.Id, index, index + needle.Length);
    }

    public static IReadOnlyList<ReviewNoteLocationDto> LocateNotes(
        IReadOnlyList<ReviewChapterText> chapters,
        IEnumerable<(Guid NoteId, Guid? ChapterId, string? Quote, int? SpanStart, int? SpanEnd)> notes)
    {
        ArgumentNullException.ThrowIfNull(chapters);
        ArgumentNullException.ThrowIfNull(notes);

        var results = new List<ReviewNoteLocationDto>();
        foreach (var (noteId, chapterId, quote, spanStart, spanEnd) in notes)
        {
            var hit = Locate(chapters, chapterId, quote, spanStart, spanEnd);
            // Notes that cannot be placed are left out, so the result can be shorter than the
            // input.
            if (hit is not null)
            {
                results.Add(new ReviewNoteLocationDto(noteId, hit.Value.ReviewChapterId, hit.Value.SpanStart, hit.Value.SpanEnd));
            }
        }

        return results;
    }
}
