/*
 * Decides which parts of a text body need reading again by splitting it into paragraphs and
 * hashing each one. The hashes are compared with the hash list saved from the previous read, and
 * the serialized hash list becomes the new State for the next call. Changed paragraphs are grouped
 * into passages of at most MaxPassageChars. Partial is false when the whole body must be read.
 * KeepsEvidence tells whether a piece of earlier evidence lies wholly outside the passages being
 * reread.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

public sealed partial record CanonReadPlan(string Body, string State, bool Partial, IReadOnlyList<CanonReadPassage> Passages)
{
    public const int MaxPassageChars = 24_000;
    const string StateVersion = "4";
    public static CanonReadPlan Create(string body, string? previousState = null)
    {
        var paragraphs = string.IsNullOrWhiteSpace(CanonAnalysis.Plain(body))
            ? [] : Paragraphs(body);
        var hashes = paragraphs.Select(p => CanonContentHash.Compute(p.Body)).ToArray();
        var state = JsonSerializer.Serialize(new ReadState(StateVersion, hashes));
        ReadState? previous = null;
        // Missing or malformed state deserializes to null ("null" is valid JSON), which leads to a
        // full read below.
        try { previous = JsonSerializer.Deserialize<ReadState>(previousState ?? "null"); }
        catch (JsonException) { }
        if (previous?.Version != StateVersion || previous.Hashes == null)
            return new CanonReadPlan(body, state, false, Windows(body, paragraphs, [.. Enumerable.Repeat(true, paragraphs.Count)]));
        // If nothing changed, the plan is partial with no passages, so nothing needs reading.
        if (hashes.SequenceEqual(previous.Hashes)) return new CanonReadPlan(body, state, true, []);
        // This caps the size of the LCS table: for example, 1,500 × 1,500 paragraphs gives
        // 2,250,000 cells, which exceeds the cap and falls back to a full read.
        if ((long)hashes.Length * previous.Hashes.Length > 2_000_000)
            return new CanonReadPlan(body, state, false, Windows(body, paragraphs, [.. Enumerable.Repeat(true, paragraphs.Count)]));
        var oldHashes = previous.Hashes;
        // lcs[i, j] holds the longest common subsequence length of oldHashes[i..] and hashes[j..];
        // the extra last row and column stay zero.
        var lcs = new int[oldHashes.Length + 1, hashes.Length + 1];
        for (var oldIndex = oldHashes.Length - 1; oldIndex >= 0; oldIndex--)
        for (var newIndex = hashes.Length - 1; newIndex >= 0; newIndex--)
            lcs[oldIndex, newIndex] = oldHashes[oldIndex] == hashes[newIndex]
                ? lcs[oldIndex + 1, newIndex + 1] + 1 : Math.Max(lcs[oldIndex + 1, newIndex], lcs[oldIndex, newIndex + 1]);
        var affected = new bool[hashes.Length];
        var oldCursor = 0;
        var newCursor = 0;
        // Equal hashes advance both cursors. An inserted paragraph marks itself and both
        // neighbours, and a deleted one marks the new paragraphs on either side of the gap; ties
        // go to deletion. For old [A,B,C] and new [A,X,C], B is deleted first (marking 0 and 1),
        // then X is inserted (marking 0, 1 and 2), so every paragraph is reread.
        while (oldCursor < oldHashes.Length || newCursor < hashes.Length)
        {
            if (oldCursor < oldHashes.Length && newCursor < hashes.Length && oldHashes[oldCursor] == hashes[newCursor])
            { oldCursor++; newCursor++; continue; }
            if (newCursor < hashes.Length && (oldCursor == oldHashes.Length || lcs[oldCursor, newCursor + 1] > lcs[oldCursor + 1, newCursor]))
            { Mark(affected, newCursor - 1); Mark(affected, newCursor); Mark(affected, newCursor + 1); newCursor++; }
            else { Mark(affected, newCursor - 1); Mark(affected, newCursor); oldCursor++; }
        }
        return new CanonReadPlan(body, state, true, Windows(body, paragraphs, affected));
    }
    /// <summary>
    /// Indices past either end are ignored, so edge neighbours need no checks.
    /// </summary>
    static void Mark(bool[] flags, int index) { if (index >= 0 && index < flags.Length) flags[index] = true; }
    public bool KeepsEvidence(string evidence)
    {
        if (string.IsNullOrWhiteSpace(evidence)) return false;
        // The result is true only if the trimmed evidence occurs in Body and no occurrence
        // overlaps a passage; searching again from start + 1 also catches overlapping occurrences.
        var start = Body.IndexOf(evidence.Trim(), StringComparison.Ordinal);
        if (start < 0) return false;
        do
        {
            var end = start + evidence.Trim().Length;
            if (Passages.Any(p => end > p.Start && start < p.End)) return false;
            start = Body.IndexOf(evidence.Trim(), start + 1, StringComparison.Ordinal);
        } while (start >= 0);
        return true;
    }
    sealed record ReadState(string Version, string[]? Hashes);
    /// <summary>
    /// A break is two or more line breaks, each optionally followed by tabs or spaces, or a line
    /// break after a closing &lt;/p&gt; tag.
    /// </summary>
    [GeneratedRegex(@"(?:\r?\n[\t ]*){2,}|(?<=</p>)\s*\r?\n", RegexOptions.IgnoreCase)]
    private static partial Regex ParagraphBreak();
    static List<CanonReadPassage> Paragraphs(string body)
    {
        var result = new List<CanonReadPassage>();
        // Each segment is trimmed of surrounding whitespace while keeping its offset in the full
        // body, and blank segments are dropped.
        static void Add(int from, int to, string body, List<CanonReadPassage> result)
        {
            while (from < to && char.IsWhiteSpace(body[from])) from++;
            while (to > from && char.IsWhiteSpace(body[to - 1])) to--;
            if (to > from) result.Add(new(from, body[from..to]));
        }
        var cursor = 0;
        foreach (Match gap in ParagraphBreak().Matches(body))
        { Add(cursor, gap.Index, body, result); cursor = gap.Index + gap.Length; }
        Add(cursor, body.Length, body, result);
        return result;
    }
    static IReadOnlyList<CanonReadPassage> Windows(string body, List<CanonReadPassage> paragraphs, bool[] affected)
    {
        var passages = new List<CanonReadPassage>();
        for (var index = 0; index < paragraphs.Count; index++)
        {
            if (!affected[index]) continue;
            var from = paragraphs[index].Start;
            var to = paragraphs[index].End;
            // Consecutive affected paragraphs merge while the span from the first start to the
            // next end stays within MaxPassageChars.
            while (index + 1 < paragraphs.Count && affected[index + 1] &&
                   paragraphs[index + 1].End - from <= MaxPassageChars) to = paragraphs[++index].End;
            while (to - from > MaxPassageChars)
            {
                // Over-long spans are cut at the last space found by searching back up to 12,000
                // chars from the window end; with no space there, the cut is made at exactly
                // MaxPassageChars.
                var split = body.LastIndexOf(' ', Math.Min(to, from + MaxPassageChars - 1), 12_000);
                if (split <= from) split = from + MaxPassageChars;
                passages.Add(new(from, body[from..split]));
                // Each following chunk restarts 400 chars before the cut so text near the boundary
                // appears in both chunks, and always moves forward by at least one char.
                from = Math.Max(from + 1, split - 400);
            }
            passages.Add(new(from, body[from..to]));
        }
        return passages;
    }
}
