/*
 * Pairs each current scene snapshot with at most one earlier analysis so prior results can be
 * reused. The first pass matches completed analyses whose content hash equals the scene's,
 * preferring the nearest old SceneIndex. A second pass gives unmatched scenes the unused analysis
 * at the same position, whatever its status. Each analysis is used once, and scenes left over get
 * null.
 */
using Belretor.Domain.Entities;

namespace Belretor.Domain;

public sealed record CanonSceneMatch(CanonSceneSnapshot Scene, CanonSceneAnalysis? Previous);
public static class CanonSceneLayout
{
    public static IReadOnlyList<CanonSceneMatch> Match(IReadOnlyList<CanonSceneSnapshot> scenes,
        IReadOnlyList<CanonSceneAnalysis> previous)
    {
        var used = new HashSet<Guid>();
        var matches = new CanonSceneAnalysis?[scenes.Count];
        for (var index = 0; index < scenes.Count; index++)
        {
            // Hash ties are broken by distance between old and new position, so a moved scene
            // keeps its own analysis.
            var match = previous.Where(row => !used.Contains(row.Id) && row.Status == "complete"
                    && CanonIndex.HashesEqual(row.ContentHash, scenes[index].Hash))
                .OrderBy(row => Math.Abs(row.SceneIndex - index)).FirstOrDefault();
            if (match != null) { matches[index] = match; used.Add(match.Id); }
        }
        for (var index = 0; index < scenes.Count; index++)
        {
            if (matches[index] != null) continue;
            // This positional fallback ignores status and hash.
            var match = previous.FirstOrDefault(row => row.SceneIndex == index && !used.Contains(row.Id));
            if (match != null) { matches[index] = match; used.Add(match.Id); }
        }
        return scenes.Select((scene, index) => new CanonSceneMatch(scene, matches[index])).ToList();
    }
}
