/*
 * Works out which extra sync records must travel with a conflict decision when the source version
 * of a conversation turn or continuity proposal is chosen over the destination version. Expand
 * reads both versions of the selected record. For each proposal that differs between them,
 * ExpandArtifacts gathers the artifacts those proposals accepted and adds their source records to
 * the decisions. Before adding them, it checks two things: each live destination artifact must
 * still hold what acceptance or the pre-proposal snapshot wrote, and the merged record graph must
 * still validate.
 */
using System.Text.Json;
using Belretor.Core.Cloud;
using Belretor.Core.Library;

namespace Belretor.Desktop.Cloud;

static class ContinuityDecisionResolution
{
    /// <summary>
    /// Source versions count as chosen and destination versions as rejected; a key with neither
    /// prefix returns decisions unchanged.
    /// </summary>
    internal static IReadOnlyList<CloudSyncRecord> Expand(
        string selected,
        IReadOnlyList<CloudSyncRecord> decisions,
        IReadOnlyDictionary<string, CloudSyncRecord> source,
        IReadOnlyDictionary<string, CloudSyncRecord> destination)
    {
        if (selected.StartsWith("conversation/", StringComparison.Ordinal))
        {
            var chosen = Turn(source, selected);
            var rejected = Turn(destination, selected);
            // The union covers proposals present in only one version; on the missing side Proposal
            // returns null.
            var ids = (chosen?.Proposals ?? Array.Empty<LocalReferenceProposal>()).Select(p => p.Id)
                .Union((rejected?.Proposals ?? Array.Empty<LocalReferenceProposal>()).Select(p => p.Id));
            foreach (var id in ids)
            {
                var chosenVersion = Proposal(chosen, id); var rejectedVersion = Proposal(rejected, id);
                // Comparing serialized JSON skips proposals identical on both sides, so only
                // proposals whose state or content differs pull in artifacts.
                if (JsonSerializer.Serialize(chosenVersion) != JsonSerializer.Serialize(rejectedVersion)) decisions = ExpandArtifacts(chosenVersion, rejectedVersion, decisions, source, destination);
            }
            return decisions;
        }
        if (!selected.StartsWith("continuity-proposal/", StringComparison.Ordinal)) return decisions;
        var chosenProposal = Proposal(source, selected); var rejectedProposal = Proposal(destination, selected);
        return ExpandArtifacts(chosenProposal, rejectedProposal, decisions, source, destination);
    }

    private static IReadOnlyList<CloudSyncRecord> ExpandArtifacts(
        LocalContinuityProposal? chosen, LocalContinuityProposal? rejected,
        IReadOnlyList<CloudSyncRecord> decisions,
        IReadOnlyDictionary<string, CloudSyncRecord> source,
        IReadOnlyDictionary<string, CloudSyncRecord> destination)
    {
        // Example: an accepted "place" proposal with a book yields "bible/<accepted id>" and
        // "reference-source/<proposal id>"; the set keeps one copy of any key both versions share.
        var keys = Artifacts(chosen).Concat(Artifacts(rejected)).ToHashSet(StringComparer.Ordinal);
        if (keys.Count == 0) return decisions;
        // Records already in decisions stay unless an artifact key replaces them; duplicate keys
        // in decisions make ToDictionary throw.
        var supplied = decisions.ToDictionary(r => r.Key, StringComparer.Ordinal);
        foreach (var key in keys)
        {
            // An artifact absent from the source gets a new record whose kind is the key's prefix
            // before '/' and whose payload is empty.
            var record = source.GetValueOrDefault(key) ??
                CloudSyncRecord.Create(key, key[..key.IndexOf('/')], "", true);
            var current = destination.GetValueOrDefault(key);
            // A live destination copy whose hash already matches the source needs no check.
            // Otherwise it must equal what the rejected version's acceptance wrote, or failing
            // that the chosen version's pre-edit snapshot; any other content means it was edited
            // since, and overwriting it would lose that edit.
            if (current is { Deleted: false } && current.Hash != record.Hash)
            {
                var expected = AcceptedPayload(rejected, key) ?? OriginalPayload(chosen, key);
                if (expected is null || !SameContent(current, expected))
                    throw new InvalidOperationException("The linked continuity changed after this decision. Review its conflict before choosing this proposal version; no work was removed.");
            }
            supplied[key] = record;
        }
        // Overlays the supplied records onto the destination so validation sees the state that
        // applying these decisions would produce; deleted records are left out before validating.
        var graph = destination.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        foreach (var record in supplied.Values) graph[record.Key] = record;
        try
        {
            ContinuityRecords.ValidateGraph(graph.Where(p => !p.Value.Deleted).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
        }
        catch (InvalidDataException e)
        {
            throw new InvalidOperationException("This decision has linked continuity changes. " +
                "Resolve those links together before removing an accepted creation.", e);
        }
        // Ordinal key order keeps the result stable between calls.
        return supplied.Values.OrderBy(r => r.Key, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Only accepted proposals that carry an accepted id produce artifact keys; character, place
    /// and lore map to bible entries.
    /// </summary>
    private static IEnumerable<string> Artifacts(LocalContinuityProposal? p)
    {
        if (p is not { State: "accepted", AcceptedId: { } id }) yield break;
        yield return (p.Kind is "character" or "place" or "lore" ? "bible" : p.Kind) + "/" + id;
        if (p.Kind is "character" or "place" or "lore" && p.BookId is not null) yield return "reference-source/" + p.Id;
    }
    /// <summary>
    /// Rebuilds the payload that accepting p would have written for this key, with revision 0, so
    /// it can be compared with the destination copy; null when p does not produce that key.
    /// </summary>
    private static string? AcceptedPayload(LocalContinuityProposal? p, string key)
    {
        if (p is not { State: "accepted", AcceptedId: { } id }) return null;
        if (p.Kind is "character" or "place" or "lore" && key == "bible/" + id)
            return JsonSerializer.Serialize(new { id, seriesId = p.SeriesId, kind = p.Kind, title = p.Title, body = p.Body, aliases = p.Aliases });
        if (p.Kind == "timeline-event" && key == "timeline-event/" + id)
            return JsonSerializer.Serialize(JsonSerializer.Deserialize<LocalTimelineEvent>(p.Body)! with { Id = id, SeriesId = p.SeriesId, Revision = 0 });
        if (p.Kind == "reference-source" && key == "reference-source/" + id)
            return JsonSerializer.Serialize(JsonSerializer.Deserialize<LocalReferenceSource>(p.Body)! with { Id = id, Revision = 0 });
        if (p.Kind is "character" or "place" or "lore" && p.BookId is { } book && key == "reference-source/" + p.Id)
            return JsonSerializer.Serialize(new LocalReferenceSource(p.Id, p.SeriesId, id, book, p.ChapterId, "", p.Quote, p.SourceHash, 0));
        return null;
    }

    /// <summary>
    /// Returns the target's content from before the proposal; bible snapshots are reshaped into the
    /// same anonymous shape AcceptedPayload serializes so both compare as plain strings. Null
    /// without a target or snapshot.
    /// </summary>
    private static string? OriginalPayload(LocalContinuityProposal? p, string key)
    {
        if (p?.TargetId is not { } target || p.TargetSnapshot.Length == 0) return null;
        if (p.Kind == "timeline-event" && key == "timeline-event/" + target) return p.TargetSnapshot;
        if (p.Kind is "character" or "place" or "lore" && key == "bible/" + target)
        {
            var entry = JsonSerializer.Deserialize<LocalBibleEntry>(p.TargetSnapshot)!;
            return JsonSerializer.Serialize(new { id = entry.Id, seriesId = entry.SeriesId, kind = entry.EntryType, title = entry.Title, body = entry.BodyMarkdown, aliases = entry.Aliases });
        }
        return null;
    }

    /// <summary>
    /// Timeline events compare by portable hash and reference sources with revision zeroed, so a
    /// revision bump alone is not a change; other kinds need identical payload text.
    /// </summary>
    private static bool SameContent(CloudSyncRecord record, string expected)
    {
        if (record.Kind == "timeline-event")
            return LocalContinuityRules.PortableHash(JsonSerializer.Deserialize<LocalTimelineEvent>(record.Payload)!) ==
                LocalContinuityRules.PortableHash(JsonSerializer.Deserialize<LocalTimelineEvent>(expected)!);
        if (record.Kind == "reference-source")
        {
            var current = JsonSerializer.Serialize(JsonSerializer.Deserialize<LocalReferenceSource>(record.Payload)! with { Revision = 0 });
            return current == JsonSerializer.Serialize(JsonSerializer.Deserialize<LocalReferenceSource>(expected)! with { Revision = 0 });
        }
        return record.Payload == expected;
    }

    /// <summary>
    /// A missing or deleted record reads as no turn.
    /// </summary>
    private static LocalAgentTurn? Turn(IReadOnlyDictionary<string, CloudSyncRecord> records, string selected)
    {
        var record = records.GetValueOrDefault(selected);
        return record is null || record.Deleted ? null : JsonSerializer.Deserialize<LocalAgentTurn>(record.Payload);
    }

    /// <summary>
    /// Builds the continuity proposal that a turn's proposal corresponds to, taking series, book
    /// and chapter from the turn context and the source hash from the context body; null if the
    /// turn, the proposal or the context is absent.
    /// </summary>
    internal static LocalContinuityProposal? Proposal(LocalAgentTurn? turn, Guid id)
    {
        var p = turn?.Proposals.FirstOrDefault(p => p.Id == id);
        var c = turn?.Context; if (p is null || c is null) return null;
        // A null snapshot becomes an empty string, which OriginalPayload treats as having no
        // snapshot.
        return new(p.Id, c.SeriesId, c.BookId, c.ChapterId, p.EntryType, p.Title, p.BodyMarkdown, p.Aliases, p.Quote,
            LocalBookAnalysisRules.Hash(c.Body), p.TargetId, p.TargetSnapshot is null ? null : LocalContinuityRules.PortableHash(p.TargetSnapshot), p.State, p.AcceptedEntryId, turn!.Id.ToString(), turn.CreatedAt)
        { TargetSnapshot = p.TargetSnapshot is null ? "" : JsonSerializer.Serialize(p.TargetSnapshot) };
    }

    /// <summary>
    /// A missing or deleted record reads as no proposal.
    /// </summary>
    private static LocalContinuityProposal? Proposal(IReadOnlyDictionary<string, CloudSyncRecord> records, string selected)
    {
        var record = records.GetValueOrDefault(selected);
        return record is null || record.Deleted ? null : JsonSerializer.Deserialize<LocalContinuityProposal>(record.Payload);
    }
}
