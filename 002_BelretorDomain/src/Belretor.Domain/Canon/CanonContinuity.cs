using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Deterministic continuity detector. The first pass requires no AI: it&apos;s for
/// facts that are precise enough to decide mechanically, and errs on the side of
/// silence when it isn&apos;t sure. One clean, obvious warning beats ten guesses.
/// </summary>
public static class CanonContinuity
{
    /// <summary>
    /// The same statement can survive in both raw and candidate form while the author
    /// is working. Once a saved item is rejected, it should stop haunting the chapter
    /// with a duplicate ghost card.
    /// </summary>
    public static IReadOnlyList<CanonAssertion> ComparedForClash(IReadOnlyList<CanonAssertion> assertions) =>
        assertions.Where(fact => fact.Status != "rejected").ToList();

    /// <summary>
    /// Returns one draft per pair of assertions, in narrative order, that conflict
    /// or where the later one reveals knowledge too early. A legitimate reveal, or a
    /// belief that simply differs from the world, is not flagged.
    /// </summary>
    public static IReadOnlyList<CanonWarningDraft> Find(IReadOnlyList<CanonMemoryItem> items)
    {
        // OrderBy is stable, so items sharing a NarrativeOrder keep their input order as earlier
        // and later.
        var assertions = items
            .Where(item => item.Status != "rejected")
            .Where(item => item.Kind == "assertion")
            .OrderBy(item => item.NarrativeOrder)
            .ToList();
        var drafts = new List<CanonWarningDraft>();
        for (var index = 0; index < assertions.Count; index++)
        {
            // Each pair is visited once, with the lower index as earlier, so one pair yields at
            // most one draft.
            for (var other = index + 1; other < assertions.Count; other++)
            {
                var earlier = assertions[index];
                var later = assertions[other];
                if (!CanonKnowledge.Conflicts(earlier, later) && !KnowledgeLeak(earlier, later))
                {
                    continue;
                }
                // The leak test must come first: a leak is a belief set against a later world
                // fact, which would otherwise count as belief-versus-world and be silenced.
                if (!KnowledgeLeak(earlier, later) && (IsIntentionalReveal(earlier, later) || IsBeliefVersusWorld(earlier, later)))
                {
                    continue;
                }

                if (KnowledgeLeak(earlier, later))
                {
                    drafts.Add(new CanonWarningDraft(
                        "knowledge_leak",
                        Speaker(later) + " may know this too soon",
                        later.Statement + " sits after " + earlier.Statement + ", before they should have learned it.",
                        earlier.FactId,
                        later.FactId,
                        false,
                        EvidenceOf(earlier, later)));
                    continue;
                }

                // A non-leak conflict is reported only when both sides are world truth; a clash
                // involving any belief stays silent.
                if (!CanonKnowledge.IsWorldTruth(earlier) || !CanonKnowledge.IsWorldTruth(later))
                {
                    continue;
                }

                drafts.Add(new CanonWarningDraft(
                    PredicateFamily(earlier, later),
                    earlier.SubjectName + " may clash",
                    earlier.Statement + " and " + later.Statement + " do not agree.",
                    earlier.FactId,
                    later.FactId,
                    false,
                    EvidenceOf(earlier, later)));
            }
        }
        return drafts;
    }

    /// <summary>
    /// A belief disagreement is not a timeline warning; it is the story knowing
    /// something privately. If the later item is the reveal, stay quiet.
    /// </summary>
    public static bool IsIntentionalReveal(CanonMemoryItem earlier, CanonMemoryItem later)
    {
        // Either argument order works, because the pair is swapped into narrative order first.
        if (later.NarrativeOrder < earlier.NarrativeOrder)
        {
            (earlier, later) = (later, earlier);
        }
        if (!CanonKnowledge.SameAbout(earlier, later))
        {
            return false;
        }
        if (later.Reveal || CanonKnowledge.IsRevealPredicate(later.Predicate) || CanonKnowledge.IsKnowPredicate(later.Predicate))
        {
            // A reveal only excuses the pair when the earlier item was a belief; two clashing
            // world facts still count even if the later is marked as a reveal.
            return earlier.TruthType == "belief" || CanonKnowledge.IsBeliefPredicate(earlier.Predicate);
        }
        // Without a reveal, a belief is excused only when its value does not status-conflict with
        // the world value.
        return earlier.TruthType == "belief"
            && CanonKnowledge.IsWorldTruth(later)
            && !CanonKnowledge.StatusConflict(earlier.Value, WorldValue(earlier, later));
    }

    /// <summary>One character believes someone is in a coma; the hospital record says otherwise.</summary>
    public static bool IsBeliefVersusWorld(CanonMemoryItem left, CanonMemoryItem right)
    {
        var belief = left.TruthType == "belief" ? left : right.TruthType == "belief" ? right : null;
        var world = CanonKnowledge.IsWorldTruth(left) ? left : CanonKnowledge.IsWorldTruth(right) ? right : null;
        return belief is not null && world is not null && CanonKnowledge.SameAbout(belief, world);
    }

    private static bool KnowledgeLeak(CanonMemoryItem earlier, CanonMemoryItem later)
    {
        // Items at the same narrative order are never a leak; the later item must sit strictly
        // after the belief.
        if (later.NarrativeOrder <= earlier.NarrativeOrder || earlier.TruthType != "belief")
        {
            return false;
        }
        if (!CanonKnowledge.IsKnowPredicate(later.Predicate) && !CanonKnowledge.IsWorldTruth(later))
        {
            return false;
        }
        if (!CanonKnowledge.SameAbout(earlier, later) || later.Reveal || CanonKnowledge.IsRevealPredicate(later.Predicate))
        {
            return false;
        }
        // An empty believer name falls back to the subject, so a belief about oneself is checked
        // against that same person.
        var person = earlier.BelieverName.Length > 0 ? earlier.BelieverName : earlier.SubjectName;
        return later.SubjectName.Equals(person, StringComparison.OrdinalIgnoreCase)
            && CanonKnowledge.StatusConflict(earlier.Value, later.Value);
    }

    private static string PredicateFamily(CanonMemoryItem left, CanonMemoryItem right)
    {
        // The timeline check runs first, so a pair that matches both word lists is labelled
        // timeline.
        if (ContainsWhen(left.Predicate) || ContainsWhen(right.Predicate))
        {
            return "timeline";
        }
        if (Relation(left.Predicate) || Relation(right.Predicate))
        {
            return "relationship";
        }
        return "contradiction";
    }

    private static bool ContainsWhen(string predicate)
    {
        // Underscores become spaces so snake_case predicates match; matching is by substring.
        var text = predicate.Replace('_', ' ');
        return text.Contains("when", StringComparison.OrdinalIgnoreCase)
            || text.Contains("before", StringComparison.OrdinalIgnoreCase)
            || text.Contains("after", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Relation(string predicate)
    {
        var text = predicate.Replace('_', ' ');
        return text.Contains("married", StringComparison.OrdinalIgnoreCase)
            || text.Contains("loves", StringComparison.OrdinalIgnoreCase)
            || text.Contains("allied", StringComparison.OrdinalIgnoreCase)
            || text.Contains("enemy", StringComparison.OrdinalIgnoreCase);
    }

    private static string WorldValue(CanonMemoryItem left, CanonMemoryItem right) =>
        CanonKnowledge.IsWorldTruth(left) ? left.Value : right.Value;

    private static string Speaker(CanonMemoryItem item) =>
        item.SubjectName.Length == 0 ? "Someone" : item.SubjectName;

    private static IReadOnlyList<string> EvidenceOf(CanonMemoryItem left, CanonMemoryItem right)
    {
        var values = new List<string>();
        if (!string.IsNullOrWhiteSpace(left.Evidence))
        {
            values.Add(left.Evidence);
        }
        // The later evidence is skipped when it is identical, so a shared quote appears once,
        // earlier first.
        if (!string.IsNullOrWhiteSpace(right.Evidence)
            && !values.Contains(right.Evidence, StringComparer.Ordinal))
        {
            values.Add(right.Evidence);
        }
        return values;
    }
}
