using System.Collections.Generic;
using System.Linq;

namespace Belretor.Domain;

/// <summary>
/// One immutable snapshot of a scene's bytes, position and identity at a single moment.
/// </summary>
/// <remarks>
/// Position and body are drawn from the same split of the same text, so they describe
/// the same manuscript state.
/// </remarks>
public sealed record CanonSceneSnapshot(
    int Index,
    int StartChar,
    string Hash,
    string Body,
    string Preview);

/// <summary>
/// The pure model of a manuscript's scene index: positions, computed status and
/// aggregation. Knows nothing of storage, so it is tested without a database and the
/// service keeps orchestration separate from the rules.
/// </summary>
public static class CanonIndex
{
    /// <summary>The index's view of a manuscript: every scene, in reading order.</summary>
    public static IReadOnlyList<CanonSceneSnapshot> FromBody(string markdown)
    {
        var scenes = PulseStructure.SplitScenes(markdown);
        var snapshots = new List<CanonSceneSnapshot>(scenes.Count);
        for (var i = 0; i < scenes.Count; i++)
        {
            var scene = scenes[i];
            snapshots.Add(new CanonSceneSnapshot(
                i,
                scene.StartChar,
                CanonContentHash.Compute(scene.Body),
                scene.Body,
                CanonAnalysis.Preview(scene.Body)));
        }

        return snapshots;
    }

    /// <summary>
    /// Which scene a character position belongs to: the scene whose span the position
    /// falls in, clamped to the first or the last scene at either end, and 0 when there
    /// are no scenes at all. A null start means the pass did not record a position and
    /// puts the assertion on the last scene, so a fact is never dropped for lacking one.
    /// </summary>
    public static int SceneAtChar(IReadOnlyList<CanonSceneSnapshot>? scenes, int? startChar)
    {
        if (scenes is null || scenes.Count == 0)
        {
            return 0;
        }

        if (startChar is null)
        {
            return scenes[^1].Index;
        }

        for (var i = scenes.Count - 1; i >= 0; i--)
        {
            if (startChar.Value >= scenes[i].StartChar)
            {
                return scenes[i].Index;
            }
        }

        return scenes[0].Index;
    }

    /// <summary>The scene the snapshot holds at an index, or null outside the range.</summary>
    public static CanonSceneSnapshot? At(
        IReadOnlyList<CanonSceneSnapshot>? scenes,
        int sceneIndex)
    {
        if (scenes is null || sceneIndex < 0 || sceneIndex >= scenes.Count)
        {
            return null;
        }

        return scenes[sceneIndex];
    }

    /// <summary>
    /// A scene's current state, computed rather than trusted.
    /// </summary>
    public static string EffectiveStatus(string? storedStatus, string? storedHash, string? currentHash)
    {
        if (!CanonSceneStatuses.IsStored(storedStatus))
        {
            return "none";
        }

        // An in-flight row is never reclassified by a hash comparison.
        if (storedStatus == "running")
        {
            return "running";
        }

        return HashesEqual(storedHash, currentHash)
            ? storedStatus ?? "none"
            : "stale";
    }

    /// <summary>
    /// Case-insensitive, and false on any empty side. The empty-side rule is deliberate: a
    /// scene whose hash is unknown is never silently read as unchanged.
    /// </summary>
    public static bool HashesEqual(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) &&
        !string.IsNullOrWhiteSpace(right) &&
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The book's status derived from its scenes, by a fixed precedence: any unknown
    /// (never-recorded) scene makes the book none, then any stale, then any failed, then
    /// any running, then complete only when every scene is complete.
    /// </summary>
    /// <remarks>
    /// No scenes at all is none, not vacuously complete.
    /// </remarks>
    public static string BookStatus(IEnumerable<string?> sceneStatuses)
    {
        var any = false;
        var unknown = false;
        var stale = false;
        var failed = false;
        var running = false;
        var complete = false;
        foreach (var status in sceneStatuses)
        {
            any = true;
            switch (status)
            {
                case "running":
                    running = true;
                    break;
                case "stale":
                    stale = true;
                    break;
                case "failed":
                    failed = true;
                    break;
                case "complete":
                    complete = true;
                    break;
                default:
                    unknown = true;
                    break;
            }
        }

        if (!any || unknown)
        {
            return "none";
        }

        if (stale)
        {
            return "stale";
        }

        if (failed)
        {
            return "failed";
        }

        if (running)
        {
            return "running";
        }

        return complete ? "complete" : "none";
    }

    /// <summary>
    /// Whether a scene still needs reading. None, stale, failed and absent are
    /// actionable; complete and running are not.
    /// </summary>
    public static bool NeedsReading(string? status) =>
        status is "none" or "stale" or "failed" or null or "";

    /// <summary>
    /// The action the set of states invites, or null anywhere nothing in it is actionable.
    /// Only a set of stale scenes offers a re-reading.
    /// </summary>
    public static string? ReadAction(IEnumerable<string?> statuses, bool book)
    {
        var any = false;
        var onlyStale = true;
        foreach (var status in statuses)
        {
            if (!NeedsReading(status))
            {
                continue;
            }

            any = true;
            if (status != "stale")
            {
                onlyStale = false;
            }
        }

        if (!any)
        {
            return null;
        }

        if (book)
        {
            return onlyStale ? "Re-analyse changed chapters" : "Analyse this book";
        }

        return onlyStale ? "Re-analyse" : "Analyse this chapter";
    }

    /// <summary>
    /// Whether the scene at an index exists in both snapshots with the same hash.
    /// </summary>
    public static bool SameSceneBodyUnchanged(
        IReadOnlyList<CanonSceneSnapshot>? before,
        IReadOnlyList<CanonSceneSnapshot>? after,
        int sceneIndex)
    {
        var oldScene = At(before, sceneIndex);
        var newScene = At(after, sceneIndex);
        return oldScene is not null && newScene is not null &&
               HashesEqual(oldScene.Hash, newScene.Hash);
    }
}
