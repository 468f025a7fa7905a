/*
 * Splits a chapter body into passages of at most 12000 characters, then checks evidence returned
 * for one passage before turning it into pulse points. Passages prefers to end a passage just
 * after a newline and never splits a surrogate pair. ValidatePoints expects an offset and length
 * like those Passages returns, and it rejects the whole batch if any item fails.
 */
using System.Text.RegularExpressions;
using Belretor.Core.Library;

namespace Belretor.Desktop.Agents;

public sealed record ContinuityAnalysisProgress(Guid RunId, string Kind, int CompletedChunks, int TotalChunks, string ChapterTitle);

public static class ContinuityAnalysisRules
{
    public const int PassageCharacters = 12000;

    public static IReadOnlyList<(int Offset, int Length)> Passages(string body)
    {
        var values = new List<(int, int)>();
        for (var offset = 0; offset < body.Length;)
        {
            var length = Math.Min(PassageCharacters, body.Length - offset);
            if (length == PassageCharacters)
            {
                // Searches backward from the passage's last character over at most 2000
                // characters; with offset 0 it scans positions 11999 down to 10000.
                var paragraph = body.LastIndexOf('\n', offset + length - 1, Math.Min(length, 2000));
                // A newline at 11500 gives length 11501, so the next passage starts at 11501. If
                // no newline is found (-1) or it sits at offset, the full length is kept.
                if (paragraph > offset) length = paragraph - offset + 1;
            }
            // Steps back one character so a high surrogate stays with its low surrogate.
            if (offset + length < body.Length && char.IsHighSurrogate(body[offset + length - 1]) && char.IsLowSurrogate(body[offset + length])) length--;
            values.Add((offset, length));
            offset += length;
        }
        return values;
    }

    public static IReadOnlyList<LocalPulsePoint> ValidatePoints(LocalChapter chapter, int offset, int length, IReadOnlyList<ContinuityPulseEvidence> evidence, Guid runId, string chunkKey)
    {
        if (offset < 0 || length < 1 || length > PassageCharacters || offset > chapter.BodyMarkdown.Length - length || evidence.Count > 32
            || chunkKey.Length is < 1 or > 160) throw new InvalidDataException("Invalid Pulse passage.");
        var passage = chapter.BodyMarkdown.Substring(offset, length);
        // Word offsets count across the whole chapter, so each item's OffsetWords must fall from
        // priorWords to priorWords + passageWords inclusive.
        var priorWords = Regex.Matches(chapter.BodyMarkdown[..offset], @"\S+").Count;
        var passageWords = Regex.Matches(passage, @"\S+").Count;
        var points = new List<LocalPulsePoint>();
        for (var index = 0; index < evidence.Count; index++)
        {
            var item = evidence[index];
            if (item.Track is not ("tension" or "momentum" or "excitement" or "dread") || item.Value is < 0 or > 10 || item.OffsetWords < priorWords
                || item.OffsetWords > priorWords + passageWords || item.Note.Length > 2000 || item.Quote.Length is < 1 or > 4000 || !passage.Contains(item.Quote, StringComparison.Ordinal))
                throw new InvalidDataException("Pulse interpretation needs exact bounded source evidence and a score from 0 to 10.");
            points.Add(new LocalPulsePoint(ContinuityToolBroker.StableId($"{runId}:{chunkKey}:{index}"), chapter.Id, item.Track, item.Value, item.OffsetWords, item.Note, "agent")
            {
                SourceHash = chapter.ContentHash!,
                Evidence = new LocalAnalysisEvidence(ContinuityToolBroker.StableId($"{runId}:source:{chapter.Id}:{offset}"), chapter.Id, chapter.ContentHash!, offset + passage.IndexOf(item.Quote, StringComparison.Ordinal), item.Quote)
            });
        }
        return points;
    }
}
