using System.Text;

namespace Belretor.Domain;

/// <summary>
/// The grounded context pack: one small bundle of facts and passages, already gated and belief-labeled,
/// that downstream surfaces read from. When a model is present we send the pack, never the manuscript.
/// </summary>
public sealed record CanonPackItem(Guid FactId, string Kind, string Layer, string Text,
    string Evidence, string ChapterTitle, int? SceneIndex);

public sealed record CanonPack(IReadOnlyList<CanonPackItem> Items, string PromptBlock,
    int PackTokens, int ManuscriptTokens, int Budget, int CandidateCount)
{
    public bool WithinBudget => PackTokens <= Budget;
}

public static class CanonContext
{
    /// <summary>
    /// Compile a retrieved, gated fact set into a write-sized grounded pack. Retrieval happens upstream;
    /// this trims to a token budget and labels each fact's layer. The manuscript is measured only to
    /// prove the pack is a small fraction of it — the pack never contains manuscript text.
    /// </summary>
    public static CanonPack Compile(string query, IReadOnlyList<CanonMemoryItem> items, string manuscript,
        CanonLens? lens = null, int budget = 900, float[]? queryVector = null)
    {
        var hits = CanonRetrieve.Search(query, items, lens, queryVector);
        var chosen = new List<CanonPackItem>();

        var block = new StringBuilder();
        block.AppendLine("Facts already found (use these; do not assume the rest of the book):");
        var used = CanonToken.Estimate(block.ToString());

        foreach (var hit in hits)
        {
            var layer = LayerOf(hit.Item, lens);
            var line = Format(hit.Item, layer);
            var cost = CanonToken.Estimate(line);
            if (chosen.Count > 0 && used + cost > budget) break;
            // Always include at least one item even if it alone exceeds the soft budget.
            if (chosen.Count == 0 && used + cost > budget)
            {
                chosen.Add(ToItem(hit.Item, layer));
                block.AppendLine(line);
                used += cost;
                break;
            }
            chosen.Add(ToItem(hit.Item, layer));
            block.AppendLine(line);
            used += cost;
        }

        if (chosen.Count == 0) block.AppendLine("(none)");

        var prompt = block.ToString().TrimEnd();
        return new CanonPack(chosen, prompt, CanonToken.Estimate(prompt), CanonToken.Estimate(manuscript), budget, hits.Count);
    }

    public static string FormatForTalk(CanonPack pack) => pack.PromptBlock;

    private static string LayerOf(CanonMemoryItem item, CanonLens? lens)
    {
        if (item.TruthType == "belief") return "Believes";
        if (lens is not null && lens.ForCharacterPov && item.ReaderKnows && !CanonKnowledge.IsWorldTruth(item))
            return "The reader knows";
        if (item.ReaderKnows && item.TruthType == "world" && lens is not null && lens.IncludeReader && !lens.ForCharacterPov)
            return "The reader knows";
        return "In the world";
    }

    private static string Format(CanonMemoryItem item, string layer)
    {
        var where = item.ChapterTitle.Length > 0
            ? item.ChapterTitle + (item.SceneIndex is { } si ? $", scene {si + 1}" : "")
            : "a scene";
        var ev = string.IsNullOrWhiteSpace(item.Evidence) ? "" : $" Evidence: \"{item.Evidence}\"";
        return $"- [{layer}] {item.Statement} ({where}).{ev}";
    }

    private static CanonPackItem ToItem(CanonMemoryItem item, string layer) =>
        new(item.FactId, item.Kind, layer, item.Statement, item.Evidence, item.ChapterTitle, item.SceneIndex);
}
