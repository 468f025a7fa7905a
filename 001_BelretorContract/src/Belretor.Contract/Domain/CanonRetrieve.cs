using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>
/// Recall over the canon memory behind the knowledge lens: a name match, a keyword
/// overlap and the offline vector, ranked best first.
/// </summary>
public static partial class CanonRetrieve
{
    /// <summary>Below this a vector likeness alone does not make a hit.</summary>
    private const float MinVector = 0.25f;

    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "a", "an", "the", "and", "or", "but", "of", "to", "in", "on", "at", "by", "for", "with", "from", "as",
        "is", "was", "are", "were", "be", "been", "has", "had", "have", "it", "its", "he", "she", "his", "her",
        "they", "their", "that", "this", "who", "what", "does", "did", "do", "not",
    };

    /// <summary>Lower-case words in order, possessive 's and stop words left out.</summary>
    public static IReadOnlyList<string> Tokens(string? text) =>
        Word().Matches((text ?? "").ToLowerInvariant())
            .Select(match => match.Value is [.., '\'' or '’', 's'] ? match.Value[..^2] : match.Value)
            .Where(token => token.Length > 1 && !StopWords.Contains(token))
            .ToList();

    /// <summary>The items the lens lets through that match the query, best first; ties go to the earlier in the story.</summary>
    public static IReadOnlyList<CanonHit> Search(
        string query, IReadOnlyList<CanonMemoryItem> items, CanonLens? lens = null, float[]? queryVector = null)
    {
        var words = Tokens(query).ToHashSet(StringComparer.Ordinal);
        var vector = queryVector is { Length: > 0 } ? queryVector : CanonEmbedding.Encode(query ?? "");
        var hits = new List<CanonHit>();
        foreach (var item in CanonKnowledge.Filter(items, lens))
        {
            var named = new[] { item.SubjectName, item.ObjectName, item.BelieverName }
                .Any(name => name.Length > 0 && Tokens(name).Any(words.Contains)) ? 1f : 0f;
            var keyword = words.Count == 0 ? 0f
                : Tokens(item.Text + " " + item.Evidence).Distinct().Count(words.Contains) / (float)words.Count;
            var likeness = Math.Max(0f, CanonEmbedding.MaxCosine(vector, item.Vector, item.PassageVector, item.SceneVector));
            if (named == 0 && keyword == 0 && likeness < MinVector) continue;
            hits.Add(new CanonHit(item, named, keyword, likeness, 0.4f * named + 0.35f * keyword + 0.25f * likeness));
        }

        return hits.OrderByDescending(hit => hit.Score).ThenBy(hit => hit.Item.NarrativeOrder).ToList();
    }

    /// <summary>A fact's place in the story: its narrative order, or for a row stored without one,
    /// the book, chapter and scene it sits in.</summary>
    public static int StoredOrder(int narrativeOrder, int bookSort, int chapterSort, int? sceneIndex) =>
        narrativeOrder != 0 ? narrativeOrder : bookSort * 1_000_000 + chapterSort * 1_000 + (sceneIndex ?? 0);

    [GeneratedRegex(@"[\p{L}\p{N}]+(?:['’][\p{L}\p{N}]+)*")]
    private static partial Regex Word();
}
