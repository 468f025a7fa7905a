/*
 * Builds the text context handed to a review agent: a slice of bible entries, the chapters under
 * review, a prompt manuscript with truncated bodies, an anchor manuscript with full bodies, and
 * the titles of surrounding chapters. Build produces one context. Chunks splits a multi-chapter
 * review into groups under a character budget using Pack, then calls Build for each group and
 * overrides the neighbour titles and chunk numbering. ChapterHeader is shared by the prompt, the
 * anchor and the packing weight.
 */
using System.Linq;
using System.Text;

namespace Belretor.Domain;

public static class ReviewContextBuilder
{
    public static IReadOnlyList<TalkBibleEntry> BibleSlice(
        IEnumerable<TalkBibleEntry> bible,
        string agent)
    {
        var types = ReviewAgents.BibleTypes(agent);
        var order = new[] { "plot", "character", "place", "lore" };
        return bible
            .Where(e => types.Contains(e.EntryType))
            .OrderBy(e =>
            {
                // Entry types outside the four known ones sort last (99), then by title ignoring
                // case; the limit applies after sorting, so earlier categories win the slots.
                var i = Array.IndexOf(order, e.EntryType);
                return i < 0 ? 99 : i;
            })
            .ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase)
            .Take(ReviewPrompt.BibleEntryLimit)
            .Select(e => e with { Body = TalkPrompt.Truncate(e.Body, ReviewPrompt.BibleBodyMaxChars) })
            .ToList();
    }

    public static ReviewAgentContext Build(
        string agent,
        string scope,
        IReadOnlyList<TalkBibleEntry> bible,
        IReadOnlyList<ReviewChapterText> chapters,
        Guid? focusChapterId,
        string? seriesTitle = null,
        string? bookTitle = null)
    {
        var slicedBible = BibleSlice(bible, agent);
        IReadOnlyList<ReviewChapterText> reviewed = chapters;
        // Chapter scope with a focus id reviews only that chapter, or the first chapter if the id
        // matches none; without a focus id every chapter is reviewed.
        if (scope == "chapter" && focusChapterId is { } focusId)
        {
            reviewed = chapters.Where(c => c.Id == focusId).ToList();
            if (reviewed.Count == 0)
                reviewed = chapters.Take(1).ToList();
        }

        var neighbours = NeighbouringTitles(chapters, focusChapterId);
        var prompt = BuildPromptManuscript(reviewed, focusChapterId, scope);
        // Chapter scope anchors on the first reviewed chapter's raw body, with no header, or "" if
        // there is none.
        var anchor = scope == "chapter"
            ? reviewed.FirstOrDefault()?.Body ?? ""
            : BuildAnchorManuscript(reviewed);

        return new ReviewAgentContext(
            agent,
            scope,
            slicedBible,
            neighbours,
            reviewed,
            prompt,
            anchor,
            seriesTitle,
            bookTitle,
            ChunkIndex: 1,
            ChunkTotal: 1);
    }

    public static IReadOnlyList<ReviewAgentContext> Chunks(
        string agent,
        string scope,
        IReadOnlyList<TalkBibleEntry> bible,
        IReadOnlyList<ReviewChapterText> chapters,
        Guid? focusChapterId,
        string? seriesTitle = null,
        string? bookTitle = null)
    {
        // Chapter scope or at most one chapter gives a single context numbered 1 of 1.
        if (scope == "chapter" || chapters.Count <= 1)
            return [Build(agent, scope, bible, chapters, focusChapterId, seriesTitle, bookTitle)];

        const int maxChars = 8_000;
        var groups = Pack(chapters, maxChars);
        var allTitles = chapters.Select(TitleLine).ToList();
        var total = Math.Max(groups.Count, 1);
        // Every chunk gets the full title list in place of Build's focus-based neighbours, plus a
        // 1-based index.
        return [.. groups
            .Select((group, index) => Build(
                agent,
                scope,
                bible,
                group,
                focusChapterId,
                seriesTitle,
                bookTitle) with
            {
                NeighbouringTitles = allTitles,
                ChunkIndex = index + 1,
                ChunkTotal = total
            })];
    }

    public static string BuildPromptManuscript(
        IReadOnlyList<ReviewChapterText> chapters,
        Guid? focusChapterId,
        string scope)
    {
        if (chapters.Count == 0) return "(no manuscript yet)";
        // A lone chapter in chapter scope is returned without a header; otherwise each chapter
        // gets a header, its truncated body and a blank line, with trailing whitespace trimmed.
        if (scope == "chapter" && chapters.Count == 1)
            return TalkPrompt.Truncate(chapters[0].Body, ReviewPrompt.ChapterFullMaxChars);

        var sb = new StringBuilder();
        foreach (var c in chapters)
        {
            sb.Append(ChapterHeader(c));
            sb.AppendLine(TalkPrompt.Truncate(c.Body, ReviewPrompt.ChapterFullMaxChars));
            sb.AppendLine();
        }
        return sb.ToString().TrimEnd();
    }

    private static IReadOnlyList<IReadOnlyList<ReviewChapterText>> Pack(
        IReadOnlyList<ReviewChapterText> chapters,
        int maxChars)
    {
        var groups = new List<List<ReviewChapterText>>();
        var current = new List<ReviewChapterText>();
        var size = 0;
        foreach (var c in chapters)
        {
            var header = ChapterHeader(c).Length;
            var body = Math.Min(c.Body.Length, ReviewPrompt.ChapterFullMaxChars);
            // The weight is the header plus the body capped as in the prompt, plus 2 for the line
            // breaks; e.g. weights 5000 then 4000 with maxChars 8000 give 9000 > 8000, so the
            // second chapter starts a new group.
            var weight = header + body + 2;
            // The Count check means the first chapter of a group is always added, so a chapter
            // heavier than maxChars sits alone in its group.
            if (current.Count > 0 && size + weight > maxChars)
            {
                groups.Add(current);
                current = [];
                size = 0;
            }

            current.Add(c);
            // The weight is capped so one oversized chapter counts as at most maxChars.
            size += Math.Min(weight, maxChars);
        }

        if (current.Count > 0)
            groups.Add(current);
        return groups;
    }

    public static string BuildAnchorManuscript(IReadOnlyList<ReviewChapterText> chapters)
    {
        if (chapters.Count == 0) return "";
        var sb = new StringBuilder();
        foreach (var c in chapters)
        {
            sb.Append(ChapterHeader(c));
            // Bodies are kept whole here, unlike the prompt manuscript.
            sb.AppendLine(c.Body);
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static string ChapterHeader(ReviewChapterText chapter) =>
        $"# {chapter.BookTitle} / {chapter.Title}\n\n";

    private static IReadOnlyList<string> NeighbouringTitles(
        IReadOnlyList<ReviewChapterText> chapters,
        Guid? focusChapterId)
    {
        if (chapters.Count == 0) return Array.Empty<string>();
        if (focusChapterId is { } id)
        {
            var index = -1;
            for (var i = 0; i < chapters.Count; i++)
            {
                if (chapters[i].Id != id) continue;
                index = i;
                break;
            }

            // A focus id that matches no chapter falls back to listing every title.
            if (index < 0)
                return chapters.Select(TitleLine).ToList();

            // Only the chapters directly before and after the focus are listed, so there are zero
            // to two entries.
            var neighbours = new List<string>();
            if (index > 0)
                neighbours.Add(TitleLine(chapters[index - 1]));
            if (index + 1 < chapters.Count)
                neighbours.Add(TitleLine(chapters[index + 1]));
            return neighbours;
        }

        return chapters.Select(TitleLine).ToList();
    }

    private static string TitleLine(ReviewChapterText chapter) =>
        chapter.BookTitle + " / " + chapter.Title;
}
