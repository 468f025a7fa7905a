using Belretor.Domain.Contracts;

namespace Belretor.Domain;

// Merged Canon presentation contract: the UI consumes these rows and never knows
// how a visible row came to represent one or many evidence facts. The reader-facing
// fallback sentence, deterministic ordering, and source labels are settled here so
// the page contains no parallel Canon logic.
public sealed record FactLibraryRow(string Statement, IReadOnlyList<FactDto> Sources) 
{
    public Guid Id => Sources[0].Id;
    public Guid SubjectId => Sources[0].SubjectEntityId;
    public string Subject => Sources[0].SubjectName;
}

public static class CanonFactLibrary
{
    // Review-only merged groups cannot be actioned as ordinary atoms: confirming
    // one member, or editing it into a different topic, silently detaches the
    // others. Confirmed, stale or edited members therefore exclude the whole group
    // so every member remains independently actioned.
    public static IReadOnlyList<FactLibraryRow> Rows(IReadOnlyList<FactDto> facts, FactReviewDto? review) {
        var visible = facts.Where(f => f.Status != "rejected").ToDictionary(f => f.Id);
        var used = new HashSet<Guid>();
        var rows = new List<FactLibraryRow>();
        foreach (var group in review?.Groups ?? Array.Empty<CanonReviewGroup>())
            if (group.FactIds.Count >= 2 && !group.FactIds.Any(id => !visible.TryGetValue(id, out var f)
                || f.AuthorEdited || f.SourceStale || f.Status == "confirmed" || used.Contains(id))) {
                rows.Add(new(group.Statement, group.FactIds.Select(id => visible[id]).ToList()));
                used.UnionWith(group.FactIds);
            }
        rows.AddRange(visible.Values.Where(f => !used.Contains(f.Id))
            .Select(f => new FactLibraryRow(CanonFactDisplay.Sentence(f.Statement, f.SubjectName, f.Predicate, f.ObjectName, f.Value), [f])));
        return rows.OrderBy(r => r.Subject, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Sources[0].NarrativeOrder).ToList();
    }
    public static string Label(FactDto fact) => fact.AuthorEdited ? "Edited by you"
        : fact.Status == "confirmed" ? "Confirmed by you" : fact.Inferred ? "Inferred" : fact.TruthType == "belief" ? "Character belief" : "Found in manuscript";
}

public sealed record CanonReviewGroup(string Statement, IReadOnlyList<Guid> FactIds, decimal Confidence);
public sealed record CanonReviewNote(Guid FactId, string Reason);
public sealed record CanonReviewResult(IReadOnlyList<CanonReviewGroup> Groups, IReadOnlyList<CanonReviewNote> Uncertain);
public sealed record CanonReviewBatch(string Fingerprint, IReadOnlyList<Belretor.Domain.Entities.CanonAssertion> Facts, string Input);
