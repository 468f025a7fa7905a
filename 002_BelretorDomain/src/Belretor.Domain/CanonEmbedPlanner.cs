/*
 * Works out which canon texts need new embeddings. Sources turns memory items, plus an optional
 * scene body, into sources that each carry an id and a content hash. Plan compares those sources
 * with stored embedding rows and marks each one as reuse or re-embed. Needed then narrows the plan
 * to the sources that still need embedding. Prefix adds a "query: " or "passage: " tag to text
 * according to its role.
 */
namespace Belretor.Domain;

public static class CanonEmbedPlanner
{
    public static string Prefix(CanonEmbedRole role, string text)
    {
        // Any role other than Query gets "passage: ", and the text is trimmed, so Prefix(Query, "
        // who ") gives "query: who".
        return role == CanonEmbedRole.Query ? "query: " + text.Trim() : "passage: " + text.Trim();
    }

    public static IReadOnlyList<CanonEmbedSource> Sources(
        Guid seriesId,
        IReadOnlyList<CanonMemoryItem> items,
        string? sceneBody = null,
        Guid? chapterId = null,
        int? sceneIndex = null)
    {
        var sources = new List<CanonEmbedSource>();
        foreach (var item in items)
        {
            // Only assertions that have an id and are not rejected are embedded, and every other
            // kind is skipped.
            if (item.Kind != "assertion" || item.AssertionId is null || item.Status == "rejected")
            {
                continue;
            }
            // The assertion source uses the assertion id itself, and its text joins Statement and
            // Evidence, so editing either one changes the hash and forces a re-embed.
            var text = (item.Statement + "\n" + item.Evidence).Trim();
            sources.Add(new CanonEmbedSource(
                item.AssertionId.Value,
                "assertion",
                item.AssertionId,
                item.ChapterId,
                item.SceneIndex,
                text,
                CanonContentHash.Compute(text)));
            // When there is evidence, it also gets its own passage source with an id from
            // StableId; unlike the joined text, this evidence is not trimmed.
            if (item.Evidence.Length > 0)
            {
                sources.Add(new CanonEmbedSource(
                    CanonEmbedding.StableId("passage", seriesId, item.AssertionId, item.ChapterId, item.SceneIndex),
                    "passage",
                    item.AssertionId,
                    item.ChapterId,
                    item.SceneIndex,
                    item.Evidence,
                    CanonContentHash.Compute(item.Evidence)));
            }
        }
        // A scene source is added only when the body is not blank and both the chapter and the
        // scene index are given.
        if (!string.IsNullOrWhiteSpace(sceneBody) && chapterId is not null && sceneIndex is not null)
        {
            sources.Add(new CanonEmbedSource(
                CanonEmbedding.StableId("scene", seriesId, null, chapterId, sceneIndex),
                "scene",
                null,
                chapterId,
                sceneIndex,
                sceneBody,
                CanonContentHash.Compute(sceneBody)));
        }
        return sources;
    }

    public static IReadOnlyList<CanonEmbedWork> Plan(
        IReadOnlyList<CanonEmbedSource> sources,
        IReadOnlyList<CanonEmbeddingRowView> stored,
        string model,
        int expectedDimensions = 0)
    {
        // Rows with an empty id are dropped, and DistinctBy keeps the first row for each id, so
        // ToDictionary does not throw on duplicate ids.
        var byId = stored
            .Where(row => row.Id != Guid.Empty)
            .DistinctBy(row => row.Id)
            .ToDictionary(row => row.Id, row => row);
        var work = new List<CanonEmbedWork>(sources.Count);
        foreach (var source in sources)
        {
            // A row is reused only when its id, hash and model match exactly and it has a vector.
            // The dimension check is skipped when either count is 0 or less: expecting 768 with a
            // stored 384 re-embeds, but a stored 0 is reused.
            var reuse = byId.TryGetValue(source.Id, out var row)
                && string.Equals(row.SourceHash, source.Hash, StringComparison.Ordinal)
                && string.Equals(row.Model, model, StringComparison.Ordinal)
                && row.HasVector
                && (expectedDimensions <= 0 || row.Dimensions <= 0 || row.Dimensions == expectedDimensions);
            work.Add(new CanonEmbedWork(source, NeedsEmbed: !reuse));
        }
        return work;
    }

    /// <summary>
    /// Keeps the plan's order.
    /// </summary>
    public static IReadOnlyList<CanonEmbedSource> Needed(IReadOnlyList<CanonEmbedWork> plan)
    {
        return plan.Where(work => work.NeedsEmbed).Select(work => work.Source).ToList();
    }
}
