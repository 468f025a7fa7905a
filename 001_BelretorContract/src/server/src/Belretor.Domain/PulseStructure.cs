/*
 * Turns a book's chapters into read-only structure records. FromChapters orders the chapters and
 * calls FromChapter on each, which splits the markdown into scenes at thematic breaks and computes
 * dialogue share and mean sentence length from the same text. The book record adds a word total
 * and an id/etag fingerprint. SnapOffset, CollisionKey and PreferAuthor work with the word offsets
 * that scenes produce, and the ToDto overloads project records into contract types.
 */
using Belretor.Domain.Contracts;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>One chapter's live structure, with its list label resolved once.</summary>
public sealed record PulseChapterStructure(
    Guid Id,
    int SortOrder,
    string Title,
    string Label,
    string Kind,
    int? Number,
    int WordCount,
    Guid Etag,
    double DialogueShare,
    double MeanSentenceWords,
    IReadOnlyList<PulseScene> Scenes);

/// <summary>
/// Book-level result of FromChapters; Fingerprint changes when any chapter's etag changes or
/// chapters are added, removed or reordered.
/// </summary>
public sealed record PulseBookStructure(
    IReadOnlyList<PulseChapterStructure> Chapters,
    int WordCount,
    string Fingerprint);

/// <summary>Pure structure analytics derived from manuscript markdown and chapter etags. No persistence, no networking.</summary>
public static partial class PulseStructure
{
    public static PulseBookStructure FromChapters(IEnumerable<Chapter> chapters)
    {
        // Ties on SortOrder fall back to a case-insensitive title comparison; the sort is stable,
        // so only full ties keep input order.
        var orderedChapters = chapters
            .OrderBy(chapter => chapter.SortOrder)
            .ThenBy(chapter => chapter.Title, StringComparer.OrdinalIgnoreCase)
            .Select(FromChapter)
            .ToList();

        var wordCount = orderedChapters.Sum(chapter => chapter.WordCount);
        // Example: two chapters give "{id1}:{etag1}|{id2}:{etag2}", with each Guid in hyphenated D
        // format.
        var fingerprint = string.Join("|", orderedChapters.Select(chapter => $"{chapter.Id:D}:{chapter.Etag:D}"));
        return new PulseBookStructure(orderedChapters, wordCount, fingerprint);
    }

    public static PulseChapterStructure FromChapter(Chapter chapter)
    {
        ArgumentNullException.ThrowIfNull(chapter);

        var body = chapter.BodyMarkdown ?? "";
        var scenes = SplitScenes(body);
        // A stored positive count wins; zero or negative falls back to counting the body, so this
        // total and the scene counts may come from different sources.
        var wordCount = chapter.WordCount > 0 ? chapter.WordCount : WordCounter.Count(body);
        return new PulseChapterStructure(
            chapter.Id,
            chapter.SortOrder,
            chapter.Title,
            ChapterHeading.ListLabel(chapter.Kind, chapter.ChapterNumber, chapter.Title),
            chapter.Kind,
            chapter.ChapterNumber,
            wordCount,
            chapter.Etag,
            DialogueShare(body),
            MeanSentenceWords(body),
            scenes);
    }

    /// <summary>Splits manuscript markdown into scenes at thematic break lines outside code fences. Scene offsets are words counted from chapter start.</summary>
    public static IReadOnlyList<PulseScene> SplitScenes(string? markdown)
    {
        var body = markdown ?? "";
        if (string.IsNullOrWhiteSpace(body))
        {
            // Blank input still yields one empty scene at offset 0, so the result is never empty.
            return [new PulseScene(0, 0, 0, "")];
        }

        var scenes = new List<PulseScene>();
        var sceneStart = 0;
        var inFence = false;
        var offset = 0;
        // offset is the character index where each line starts; a '\r' left on a line is removed
        // by Trim for the tests but still counts in line.Length.
        foreach (var line in body.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                // A line opening with ``` toggles fence state before the break test, so break-like
                // lines inside code blocks never split scenes.
                inFence = !inFence;
            }

            var breaks = !inFence && SceneBreakLine().IsMatch(trimmed);
            var next = offset + line.Length;
            // The +1 steps past the '\n' that Split consumed, except after the last line, keeping
            // offset within body.Length.
            var advance = next < body.Length ? next + 1 : next;
            if (breaks)
            {
                // The scene ends where the break line starts and the next begins after it, so the
                // break line belongs to no scene's text. Example: "a\n---\nb" flushes chars 0..2
                // and starts the next scene at char 6.
                Flush(scenes, body, sceneStart, offset);
                sceneStart = advance;
            }

            offset = advance;
        }

        // The tail after the last break becomes the final scene; a trailing break leaves only
        // whitespace, which Flush drops.
        Flush(scenes, body, sceneStart, body.Length);
        if (scenes.Count == 0)
        {
            scenes.Add(new PulseScene(0, WordCounter.Count(body), 0, body));
        }

        return scenes;
    }

    /// <summary>Snaps a word offset to the nearest scene start; the earlier scene wins a tie. No scenes return the clamped input.</summary>
    public static int SnapOffset(IReadOnlyList<PulseScene> scenes, int offsetWords)
    {
        if (scenes is null || scenes.Count == 0)
        {
            return Math.Max(0, offsetWords);
        }

        // The best match is replaced only on a strictly smaller distance, so a tie keeps the
        // earlier scene. Example: starts 0 and 100 snap 50 to 0 and 51 to 100.
        var best = scenes[0].OffsetWords;
        var bestDistance = Math.Abs(offsetWords - best);

        foreach (var scene in scenes)
        {
            var distance = Math.Abs(offsetWords - scene.OffsetWords);
            if (distance < bestDistance)
            {
                best = scene.OffsetWords;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>Dialogue share is the fraction of manuscript words in paragraphs that look like dialogue.</summary>
    public static double DialogueShare(string? markdown)
    {
        var body = markdown ?? "";
        // The denominator counts the whole body while the numerator sums per-paragraph counts; the
        // clamp keeps the ratio in 0..1 if they disagree. Example: paragraphs of 10, 20 (dialogue)
        // and 10 words give 0.5.
        var totalWords = WordCounter.Count(body);
        if (totalWords <= 0)
        {
            return 0;
        }

        var dialogueWords = 0;
        foreach (var paragraph in Paragraphs(body))
        {
            var words = WordCounter.Count(paragraph);
            if (words > 0 && LooksLikeDialogue(paragraph))
            {
                dialogueWords += words;
            }
        }

        return Math.Clamp((double)dialogueWords / totalWords, 0, 1);
    }

    /// <summary>Mean sentence length in words: manuscript words divided by the terminal punctuation count of the stripped text, counting at least one sentence.</summary>
    public static double MeanSentenceWords(string? markdown)
    {
        var body = markdown ?? "";
        var totalWords = WordCounter.Count(body);
        if (totalWords <= 0)
        {
            return 0;
        }

        // Words are counted on the raw body but sentence ends only after StripForSentences, so
        // dots in code, tags or link targets are not counted.
        var stripped = StripForSentences(body);
        var sentences = 0;
        // Each mark counts separately, so an ellipsis counts three. Example: 12 words and three
        // full stops give 4.0; with no marks the result equals the word count.
        foreach (var ch in stripped)
        {
            if (ch == '.' || ch == '!' || ch == '?')
            {
                sentences++;
            }
        }

        var divisor = Math.Max(sentences, 1);
        return (double)totalWords / divisor;
    }

    /// <summary>True when the paragraph opens with a quote mark, or with a dash followed by a quote mark. Never throws on null or whitespace.</summary>
    public static bool LooksLikeDialogue(string? paragraph)
    {
        if (string.IsNullOrWhiteSpace(paragraph))
        {
            return false;
        }

        var trimmed = paragraph.TrimStart();
        if (trimmed.Length == 0)
        {
            return false;
        }

        var first = trimmed[0];
        // Closing curly quotes count as openers here.
        if (first is '"' or '\'' or '‘' or '’' or '“' or '”')
        {
            return true;
        }

        // A dash opens dialogue only when a quote follows, directly or after spaces; "— Hi" is not
        // dialogue, and closing curly quotes after a dash do not count.
        if (first is '-' or '–' or '—' && trimmed.Length > 1)
        {
            var second = trimmed[1];
            if (second is ' ' or '"' or '\'' or '‘' or '“')
            {
                var rest = trimmed[1..].TrimStart();
                return rest.Length > 0 && rest[0] is '"' or '\'' or '‘' or '“';
            }
        }

        return false;
    }

    public static (Guid ChapterId, string Track, int Offset) CollisionKey(Guid chapterId, string? track, int offsetWords)
        => (chapterId, PulseTracks.Normalise(track), Math.Max(0, offsetWords));

    /// <summary>Keeps every existing point and every incoming <c>author</c> point; other incoming points are dropped when their chapter, track, and offset collide with an existing author point.</summary>
    public static IReadOnlyList<PulsePoint> PreferAuthor(
        IEnumerable<PulsePoint> existing,
        IEnumerable<PulsePoint> incomingGrok)
    {
        var merged = existing.ToList();
        // Only existing points whose Source is exactly "author" (ordinal comparison) block.
        // Incoming author points never join this set, and collisions with existing non-author
        // points are kept as duplicates.
        var authorKeys = merged
            .Where(point => point.Source == "author")
            .Select(point => CollisionKey(point.ChapterId, point.Track, point.OffsetWords))
            .ToHashSet();

        // The result lists existing points first, then kept incoming points in input order.
        foreach (var point in incomingGrok)
        {
            if (point.Source == "author")
            {
                merged.Add(point);
                continue;
            }

            var key = CollisionKey(point.ChapterId, point.Track, point.OffsetWords);
            if (!authorKeys.Contains(key))
            {
                merged.Add(point);
            }
        }

        return merged;
    }

    public static IReadOnlyList<PulseChapterStructureDto> ToDto(PulseBookStructure structure)
        => structure.Chapters.Select(ToDto).ToList();

    public static PulseChapterStructureDto ToDto(PulseChapterStructure chapter)
        => new(
            chapter.Id,
            chapter.SortOrder,
            chapter.Title,
            chapter.Label,
            chapter.Kind,
            chapter.Number,
            chapter.WordCount,
            chapter.DialogueShare,
            chapter.MeanSentenceWords,
            chapter.Scenes.Select(scene => new PulseSceneDto(scene.OffsetWords, scene.WordCount)).ToList());

    /// <summary>
    /// Appends body[start..end] as a scene whose word offset is the word count of all text before
    /// start, break lines included as WordCounter counts them. A whitespace-only slice is dropped
    /// unless it would be the first scene, so a leading break yields an empty scene at offset 0
    /// while runs of breaks add nothing.
    /// </summary>
    private static void Flush(List<PulseScene> scenes, string body, int start, int end)
    {
        if (end < start)
        {
            return;
        }

        // Clamping end to body.Length keeps the slice within range.
        var safeEnd = Math.Min(end, body.Length);
        var text = start < safeEnd ? body[start..safeEnd] : "";
        if (string.IsNullOrWhiteSpace(text) && scenes.Count > 0)
        {
            return;
        }

        var wordOffset = WordCounter.Count(start <= 0 ? "" : body[..start]);
        scenes.Add(new PulseScene(wordOffset, WordCounter.Count(text), start, text.Trim()));
    }

    private static IEnumerable<string> Paragraphs(string markdown)
    {
        // CRLF is normalised first because BlankLine matches only '\n' separators.
        var normalised = markdown.Replace("\r\n", "\n", StringComparison.Ordinal);
        return BlankLine().Split(normalised);
    }

    private static string StripForSentences(string markdown)
    {
        // Fenced blocks and heading markers become spaces, tags are removed, and links or images
        // shrink to their bracket text.
        var stripped = HeadingOrFence().Replace(markdown, " ");
        stripped = HtmlTag().Replace(stripped, " ");
        stripped = ImageOrLink().Replace(stripped, "$1");
        return stripped;
    }

    /// <summary>A line that is only a thematic break: three or more dashes, asterisks, or underscores with optional spaces, or an hr tag.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[ \t]*(?:(?:-[ \t]*){3,}|(?:\*[ \t]*){3,}|(?:_[ \t]*){3,}|<hr\b[^>]*>)[ \t]*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex SceneBreakLine();

    /// <summary>
    /// A newline, an optional line of spaces or tabs, then one or more newlines, so whitespace-only
    /// lines also separate paragraphs.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\n[ \t]*\n+")]
    private static partial System.Text.RegularExpressions.Regex BlankLine();

    /// <summary>
    /// The lazy fence match runs from an opening ``` to the nearest closing one; the heading branch
    /// takes only the # run and its spaces, leaving the heading text.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"```[\s\S]*?```|^\s{0,3}#{1,6}\s+", System.Text.RegularExpressions.RegexOptions.Multiline)]
    private static partial System.Text.RegularExpressions.Regex HeadingOrFence();

    /// <summary>
    /// $1 keeps the bracket text; the optional ! lets images keep their alt text.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"!?\[([^\]]*)\]\([^)]*\)")]
    private static partial System.Text.RegularExpressions.Regex ImageOrLink();

    /// <summary>
    /// The name must start with a letter, so a '&lt;' followed by a space or digit in prose stays.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"</?[a-zA-Z][^>]*>")]
    private static partial System.Text.RegularExpressions.Regex HtmlTag();
}
