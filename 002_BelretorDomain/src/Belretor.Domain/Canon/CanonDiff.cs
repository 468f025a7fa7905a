namespace Belretor.Domain;

/// <summary>
/// A renderable impact marker: the later canon item a revision can no longer leave
/// alone (ChapterTitle, SceneIndex, Statement, Evidence).
/// </summary>
public sealed record CanonImpact(
    Guid FactId,
    string Statement,
    string Evidence,
    string ChapterTitle,
    int? SceneIndex,
    int NarrativeOrder);

/// <summary>
/// Before you change canon, say what changing it costs. Changing a fact quietly
/// orphans every later statement built on it. This lists the later items that rely
/// on a changed fact so the UI can answer "what in the narrative depends on this?"
/// without running a warning detector over an imagined state.
/// </summary>
public static class CanonDiff
{
    public static IReadOnlyList<CanonImpact> Affects(
        CanonMemoryItem changed, IReadOnlyList<CanonMemoryItem> items) =>
        items
            .Where(item => item.Id != changed.Id)
            .Where(item => item.Status != "rejected")
            .Where(item => item.NarrativeOrder > changed.NarrativeOrder)
            .Where(item => ReliesOn(changed, item))
            .OrderBy(item => item.NarrativeOrder)
            .Select(item => new CanonImpact(
                item.FactId,
                item.Statement,
                item.Evidence,
                item.ChapterTitle,
                item.SceneIndex,
                item.NarrativeOrder))
            .ToList();

    /// <summary>
    /// A later assertion relies on an earlier one only when the later one is about
    /// the same specific thing — same named entity, or a subject/object name the
    /// earlier one introduces — or when it quotes the exact value it states. A blank
    /// value is treated as unknown, never as &quot;matches everything&quot;, so an item
    /// with nothing typed into it can&apos;t claim to appear in the middle of every
    /// other statement. Containment alone isn&apos;t enough either; overlapping
    /// everyday words do not make two statements about the same thing.
    /// </summary>
    public static bool ReliesOn(CanonMemoryItem changed, CanonMemoryItem later)
    {
        if (later.Kind != "assertion")
        {
            return false;
        }
        if (CanonKnowledge.SameAbout(changed, later))
        {
            return true;
        }

        var laterText = later.Statement + " " + later.Evidence;
        if (!string.IsNullOrWhiteSpace(changed.Value)
            && laterText.Contains(changed.Value, StringComparison.OrdinalIgnoreCase)
            && (SharesEntity(changed, later) || NameOverlap(changed, later)))
        {
            return true;
        }

        var tokens = CanonRetrieve.Tokens(changed.Statement);
        var laterTokens = CanonRetrieve.Tokens(laterText);
        if (tokens.Count == 0)
        {
            return false;
        }
        var overlap = tokens.Count(token => laterTokens.Contains(token, StringComparer.Ordinal));
        return overlap >= 2 && (NameOverlap(changed, later) || CanonKnowledge.SameAbout(changed, later));
    }

    private static bool SharesEntity(CanonMemoryItem left, CanonMemoryItem right)
    {
        if (left.SubjectEntityId is { } a && (a == right.SubjectEntityId || a == right.ObjectEntityId))
        {
            return true;
        }
        if (left.ObjectEntityId is { } b && (b == right.SubjectEntityId || b == right.ObjectEntityId))
        {
            return true;
        }
        return NameOverlap(left, right);
    }

    /// <summary>
    /// The earlier item names a specific person or thing the later one mentions
    /// too — a shared name anchor is what makes two statements compete over the
    /// same premise instead of two unrelated sentences that happen to mention
    /// the same place or emotion.
    /// </summary>
    private static bool NameOverlap(CanonMemoryItem left, CanonMemoryItem right)
    {
        foreach (var name in new[] { left.SubjectName, left.ObjectName, left.BelieverName })
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }
            if (right.SubjectName.Equals(name, StringComparison.OrdinalIgnoreCase)
                || right.ObjectName.Equals(name, StringComparison.OrdinalIgnoreCase)
                || right.Statement.Contains(name, StringComparison.OrdinalIgnoreCase)
                || right.Evidence.Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
