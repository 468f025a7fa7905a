using System.Text;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>Keeps an extraction prompt bounded and relevant. The extractor receives only the current scene,
/// relevant stored facts, and bible cards whose name or alias appears in the scene, so a 600-fact series
/// never enters the prompt.</summary>
public static class CanonExtractGrounding
{
    /// <summary>The prompt's reference section is capped so extraction stays cheap and predictable.</summary>
    public const int MaxChars = 6_000;
    public const int MaxFacts = 16;

    public static IReadOnlyList<TalkBibleEntry> Bible(string text, IReadOnlyList<TalkBibleEntry> bible)
        => bible
            .Where(entry => Mentions(text, entry.Title)
                || (entry.Aliases ?? "").Split([',', ';', '\n', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Any(alias => Mentions(text, alias))
                || entry.Title.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(part => part.Length > 2 && Mentions(text, part)
                        && bible.Count(other => other.Title.Split(' ').Contains(part, StringComparer.OrdinalIgnoreCase)) == 1))
            .Take(24).ToList();

    public static string Build(
        string text,
        IReadOnlyList<TalkBibleEntry> bible,
        IReadOnlyList<Domain.Entities.CanonAssertion> facts,
        IReadOnlyList<Domain.Entities.CanonEntity> entities,
        Guid chapterId,
        int sceneIndex,
        int narrativeOrder,
        string? readingPassage = null)
    {
        var value = new StringBuilder();
        var relevant = entities.Where(entity => Mentions(text, entity.Name)
                || entity.Aliases.Any(alias => Mentions(text, alias)))
            .Select(entity => entity.Id)
            .ToHashSet();

        bool Rereadable(Domain.Entities.CanonAssertion fact)
            => fact.ChapterId == chapterId
                && fact.Evidence.Any(evidence => !string.IsNullOrWhiteSpace(evidence.EvidenceText)
                    && (readingPassage ?? text).Contains(evidence.EvidenceText!, StringComparison.Ordinal));

        // Facts of this scene, or whose evidence sits in the passage being read, are shown for rechecking; other
        // relevant facts only when they come earlier in the narrative: a fact established later is not prior
        // knowledge for an earlier scene, so re-running the read on a chapter cannot seed a character with what
        // they are about to learn.
        var prior = facts
            .Where(fact => (fact.ChapterId == chapterId && fact.SceneIndex == sceneIndex)
                || Rereadable(fact)
                || ((relevant.Contains(fact.SubjectEntityId) || relevant.Contains(fact.ObjectEntityId ?? Guid.Empty))
                    && CanonRetrieve.StoredOrder(
                        fact.NarrativeOrder, fact.BookSort, fact.ChapterSort, fact.SceneIndex) <= narrativeOrder))
            .Where(fact => fact.Status != "rejected" || fact.AuthorRejected) // remember past judgment
            .OrderByDescending(fact => fact.AuthorRejected || fact.AuthorEdited || fact.Status == "confirmed")
            .ThenByDescending(fact => fact.ChapterId == chapterId && fact.SceneIndex == sceneIndex)
            .ThenByDescending(fact => fact.NarrativeOrder)
            .Take(MaxFacts);
        value.AppendLine("Relevant stored facts (reference only; extract evidence from the reading passage):");
        foreach (var fact in prior)
        {
            var sentence = CanonFactDisplay.Sentence(
                fact.Statement, fact.SubjectName, fact.Predicate, fact.ObjectName, fact.ScalarValue);
            var rereadable = Rereadable(fact);
            var line = $"- [{(rereadable ? "recheck here" : "already recorded")}; {fact.Status}; {fact.TruthType}; " +
                $"{(fact.AuthorEdited ? "author edited; " : "")}{fact.Scope}] {sentence}\n";
            if (value.Length + line.Length > 4_500) break;
            value.Append(line);
        }
        value.AppendLine("Relevant bible notes (reference only; not new evidence):");
        foreach (var entry in Bible(text, bible))
        {
            var line = $"- {entry.Title}: {TextLimit.Truncate(CanonAnalysis.Plain(entry.Body), 400)}\n";
            if (value.Length + line.Length > MaxChars) break;
            value.Append(line);
        }
        return value.ToString();
    }

    public static bool Mentions(string text, string name)
        => !string.IsNullOrWhiteSpace(name)
            && Regex.IsMatch(
                text,
                $@"(?<![\p{{L}}\p{{N}}]){Regex.Escape(name)}(?![\p{{L}}\p{{N}}])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
}
