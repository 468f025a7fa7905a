/*
 * Sorts story facts by truth type and decides which of them a given point of view may see.
 * Classify tags an extracted fact as a belief, a reveal or a piece of knowledge from the wording
 * of its predicate, and Filter later reads those tags along with each item's narrative order.
 * Filter drops rejected items and can cut at a narrative order. For a character lens it also
 * withholds world facts that contradict the character's beliefs until a reveal or knowledge item
 * shows the character learning them. The topic, conflict and status helpers serve both the
 * withholding step and the learning check, so changing one shifts both.
 */
namespace Belretor.Domain;

/// <summary>
/// A null PovEntityId makes person matching fall back to PovName, and a null AtOrder means no order
/// cut-off.
/// </summary>
public sealed record CanonLens(
    Guid? PovEntityId = null,
    string? PovName = null,
    int? AtOrder = null,
    bool ForCharacterPov = false,
    bool IncludeReader = false);

/// <summary>
/// TruthType is "belief" for belief predicates and "world" for reveal or know predicates, and these
/// three cases set BelieverEntityId to the subject.
/// </summary>
public sealed record CanonFactClass(
    string TruthType,
    Guid? BelieverEntityId,
    bool ReaderKnows,
    bool Reveal);

public static class CanonKnowledge
{
    public static CanonFactClass Classify(string predicate, string value, bool inferred, Guid subjectId, Guid? objectId)
    {
        var normalized = (predicate ?? "").Trim().ToLowerInvariant();
        // Belief is tested before reveal and know, so "believes_he_knows" is a belief; matching is
        // by substring, so any predicate containing "know" counts as know.
        if (IsBeliefPredicate(normalized))
            return new CanonFactClass(TruthType: "belief", BelieverEntityId: subjectId, ReaderKnows: true, Reveal: false);
        // Reveal and know facts are "world" but carry a believer, so IsWorldTruth rejects them and
        // they are never withheld.
        if (IsRevealPredicate(normalized))
            return new CanonFactClass(TruthType: "world", BelieverEntityId: subjectId, ReaderKnows: true, Reveal: true);
        if (IsKnowPredicate(normalized))
            return new CanonFactClass(TruthType: "world", BelieverEntityId: subjectId, ReaderKnows: true, Reveal: false);
        // Only this branch leaves the believer null, which lets the item qualify as a world truth
        // when FromExtracted yields "world".
        return new CanonFactClass(TruthType: CanonTruthTypes.FromExtracted(inferred), BelieverEntityId: null, ReaderKnows: true, Reveal: false);
    }

    public static IReadOnlyList<CanonMemoryItem> Filter(
        IReadOnlyList<CanonMemoryItem> items,
        CanonLens? lens)
    {
        // Let's begin by removing rejected facts, they shouldn't be part of anything
        var workingItems = items.Where(item => item.Status != "rejected").ToList();

        // Without a lens, every non-rejected item comes back in its original order.
        if (lens is null)
            return workingItems;

        if (lens.AtOrder.HasValue)
        {
            var limit = lens.AtOrder.Value;
            // A character lens applies its cut below, with int.MaxValue when AtOrder is null, so
            // it skips this one.
            if (!lens.ForCharacterPov)
            {
                workingItems = workingItems.Where(item => item.NarrativeOrder <= limit).ToList();
            }
        }

        if (!lens.ForCharacterPov)
        {
            return workingItems;
        }

        var povId = lens.PovEntityId;
        var povName = lens.PovName ?? "";
        var at = lens.AtOrder ?? int.MaxValue;
        var upToNow = workingItems.Where(item => item.NarrativeOrder <= at).ToList();

        // What does THIS character believe?
        var characterBeliefList = upToNow.Where(item => IsBeliefOf(item, povId, povName)).ToList();
        
        // Figure out what conflicts with character beliefs, so that we can be sure to withhold those 
        var withheld = new HashSet<Guid>();
        foreach (var world in upToNow.Where(IsWorldTruth))
        {
            // Example: Tom's belief (object Mara, predicate "believes", value "alive") conflicts
            // with Mara "status" "dead", because both predicates are in the status family and
            // alive clashes with dead. Unless an item up to this order, such as Tom "learns" about
            // Mara with value "dead", involves Tom, the death is withheld.
            var conflictingBelief = characterBeliefList.FirstOrDefault(belief => Conflicts(belief, world) && !HasLearned(upToNow, povId, povName, world, at));
            if (conflictingBelief is not null) withheld.Add(world.Id);
        }

        // List what stays knowable
        var kept = new List<CanonMemoryItem>();
        // Plain world truths are not kept here. Only the POV's own beliefs, its know items and
        // reveals involving it survive, so other facts reach the result only through
        // IncludeReader.
        foreach (var q in upToNow)
        {
            if (withheld.Contains(q.Id)) continue;
            if (IsBeliefOf(q, povId, povName))
            {
                // HasLearned compares a belief against its opposite status, so Tom "learns" Mara
                // "dead" drops his "alive" belief, while the reveal itself stays via the Reveal
                // branch.
                if (!HasLearned(upToNow, povId, povName, q, at))
                    kept.Add(q);
            }
            else if (IsKnowledgeOf(q, povId, povName) || (q.Reveal && Involves(q, povId, povName)))
                kept.Add(q);
        }

        // If we want to output the reader knowledge then add that at the end
        if (lens.IncludeReader)
            foreach (var row in upToNow.Where(
                row => row.ReaderKnows && !kept.Contains(row) && !withheld.Contains(row.Id)))
                kept.Add(row);
        // Character items come in upToNow order, followed by any reader-known items.
        return kept;
    }

    // After filtering, no withheld fact must be quotable
    public static bool PackLeaksWorldTruth(string? pack, string secret) =>
        !string.IsNullOrWhiteSpace(pack)
        && !string.IsNullOrWhiteSpace(secret)
        && pack.Contains(secret, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Underscores become spaces and needles match as case-insensitive substrings.
    /// </summary>
    public static bool IsBeliefPredicate(string predicate) =>
        ContainsAny(predicate.Replace('_', ' '), "believe", "believes", "thought", "thinks", "assumes", "assumed");

    public static bool IsRevealPredicate(string predicate) =>
        ContainsAny(predicate.Replace('_', ' '), "learn", "learns", "learned", "discover", "discovers", "sees", "realises", "realizes");

    public static bool IsKnowPredicate(string predicate) =>
        ContainsAny(predicate.Replace('_', ' '), "know", "knows", "knew");

    /// <summary>
    /// Only items of type "world" that have no believer qualify.
    /// </summary>
    public static bool IsWorldTruth(CanonMemoryItem item)
    {
        if (item.TruthType == "world")
            return !item.BelieverEntityId.HasValue;

        return false;
    }

    /// <summary>
    /// Example: two facts about the same person with predicate "eyes" and values "blue" and "Green"
    /// conflict, while "blue" and "BLUE" do not.
    /// </summary>
    public static bool Conflicts(CanonMemoryItem left, CanonMemoryItem right)
    {
        if (!SameAbout(left, right))
            return false;

        // This is just a more generic fallback to make sure we can catch anything the special checks missed
        return (StatusFamily(left.Predicate) && StatusFamily(right.Predicate) && StatusConflict(left.Value, right.Value))
            || (ExclusiveProperty(left.Predicate)
                && SamePredicate(left.Predicate, right.Predicate)
                && !string.IsNullOrWhiteSpace(left.Value)
                && !string.IsNullOrWhiteSpace(right.Value)
                && !left.Value.Equals(right.Value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// These names must match exactly after trimming and lower-casing, so predicates such as "hair"
    /// never take part in the exclusive-value check.
    /// </summary>
    public static bool ExclusiveProperty(string predicate) =>
        predicate.Replace('_', ' ').Trim().ToLowerInvariant() switch
        {
            "eyes" or "eye colour" or "eye color" or "birthplace" or "birth place"
                or "birth date" or "date of birth" => true,
            _ => false
        };

    #region Private Helpers

    /// <summary>
    /// Differing predicates still count when both belong to the status family, such as "believes"
    /// paired with "status".
    /// </summary>
    public static bool SameAbout(CanonMemoryItem left, CanonMemoryItem right)
    {
        if (!SameTopic(left, right))
            return false;

        // We have some Special checks here because we still want to compare the facts
        return SamePredicate(left.Predicate, right.Predicate)
               || (StatusFamily(left.Predicate) && StatusFamily(right.Predicate));
    }

    /// <summary>
    /// The id checks are symmetric; an object id may match either the other item's object or its
    /// subject.
    /// </summary>
    private static bool SameTopic(CanonMemoryItem left, CanonMemoryItem right)
    {
        // Matching typed object entities
        if (left.ObjectEntityId is { } leftObj && (leftObj == right.ObjectEntityId || leftObj == right.SubjectEntityId))
            return true;
        if (right.ObjectEntityId is { } rightObj && (rightObj == left.ObjectEntityId || rightObj == left.SubjectEntityId))
            return true;
        // Equal subject ids alone count only when neither item has an object id.
        if (left.SubjectEntityId is { } subj && right.SubjectEntityId is { } otherSubj && subj == otherSubj
            && (left.ObjectEntityId == null && right.ObjectEntityId == null))
            return true;

        // Fall back to matching names
        if (NameEquals(left.ObjectName, right.ObjectName)
            || NameEquals(left.ObjectName, right.SubjectName)
            || NameEquals(left.SubjectName, right.ObjectName))
            return true;

        // Equal subject names alone count only when both object names are blank.
        return NameEquals(left.SubjectName, right.SubjectName)
               && string.IsNullOrWhiteSpace(left.ObjectName)
               && string.IsNullOrWhiteSpace(right.ObjectName);
    }

    private static bool NameEquals(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
        && left.Equals(right, StringComparison.OrdinalIgnoreCase);

    private static bool SamePredicate(string left, string right) =>
        left.Replace('_', ' ').Trim()
            .Equals(right.Replace('_', ' ').Trim(), StringComparison.OrdinalIgnoreCase);

    public static bool StatusConflict(string? left, string? right)
    {
        var leftText = NormaliseStatus(left);
        var rightText = NormaliseStatus(right);
        // Values other than the alive and dead phrasings stay as they are and never conflict; for
        // example, "missing" against "dead" returns false.
        if (leftText.Length == 0 || rightText.Length == 0)
            return false;
        return (IsAlive(leftText) && IsDead(rightText))
               || (IsDead(leftText) && IsAlive(rightText));
    }

    public static bool StatusFamily(string predicate)
    {
        var p = predicate.Replace('_', ' ').ToLowerInvariant();
        return ContainsAny(p, "status", "alive", "dead", "died", "lives", "living", "gone")
               || IsBeliefPredicate(p)
               || IsKnowPredicate(p)
               || IsRevealPredicate(p);
    }

    /// <summary>
    /// An empty BelieverName falls back to the subject name, matching how Classify makes the
    /// subject the believer.
    /// </summary>
    private static bool IsBeliefOf(CanonMemoryItem item, Guid? povId, string povName)
    {
        return item.TruthType == "belief"
               && MatchesPerson(item.BelieverEntityId, item.BelieverName.Length > 0 ? item.BelieverName : item.SubjectName, povId, povName);
    }

    private static bool IsKnowledgeOf(CanonMemoryItem item, Guid? povId, string povName) =>
        IsKnowPredicate(item.Predicate)
        && MatchesPerson(item.SubjectEntityId, item.SubjectName, povId, povName);

    /// <summary>
    /// The POV counts as involved in a fact when it is the subject, the object or the believer.
    /// </summary>
    private static bool Involves(CanonMemoryItem item, Guid? povId, string povName) =>
        MatchesPerson(item.SubjectEntityId, item.SubjectName, povId, povName)
        || MatchesPerson(item.ObjectEntityId, item.ObjectName, povId, povName)
        || MatchesPerson(item.BelieverEntityId, item.BelieverName, povId, povName);

    /// <summary>True if the lens character reveals/knows something about <paramref name="about"/> at or before <paramref name="at"/>.</summary>
    private static bool HasLearned(IReadOnlyList<CanonMemoryItem> items, Guid? povId, string povName, CanonMemoryItem about, int at) =>
        items.Any(item =>
            item.NarrativeOrder <= at
            && (item.Reveal || IsKnowPredicate(item.Predicate) || IsRevealPredicate(item.Predicate))
            && Involves(item, povId, povName)
            && SameAbout(item, about)
            && !StatusConflict(
                item.Value,
                IsWorldTruth(about) ? about.Value : OppositeStatus(about.Value)));

    /// <summary>
    /// When both ids are present they alone decide, even if the names differ; otherwise the names
    /// are compared case-insensitively, and a blank name never matches.
    /// </summary>
    private static bool MatchesPerson(Guid? id, string? name, Guid? povId, string povName)
    {
        if (povId.HasValue && id.HasValue)
            return povId.Value == id.Value;
        return !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(povName)
               && name.Equals(povName, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormaliseStatus(string? value)
    {
        var lower = (value ?? "").Trim().ToLowerInvariant();
        if (IsAlive(lower)) return "alive";
        if (IsDead(lower)) return "dead";
        return lower;
    }

    private static bool IsAlive(string value) =>
        value is "alive" or "living" or "is alive" or "still alive";

    private static bool IsDead(string value) =>
        value is "dead" or "died" or "is dead" or "deceased" or "was killed";

    /// <summary>
    /// A value that is neither alive nor dead comes back unchanged, so for a non-status belief any
    /// matching reveal or know item counts as learned.
    /// </summary>
    private static string OppositeStatus(string value)
    {
        if (IsDead(NormaliseStatus(value))) return "alive";
        return IsAlive(NormaliseStatus(value)) ? "dead" : (value ?? "");
    }

    /// <summary>
    /// Returns on the first needle found, compared case-insensitively.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
    {
        foreach (var n in needles)
            if (value.Contains(n, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
    #endregion 
}
