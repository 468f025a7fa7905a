/*
 * Checks continuity records before they sync. Each record kind maps to one local payload type, and
 * a record is accepted only when its key, content hash, decoded payload and canonical
 * re-serialization agree. Validate checks one record on its own. Dependencies lists the keys of
 * the other records a payload points to. ValidateGraph walks a whole map of live records: it
 * requires those keys to exist, then cross-checks series, book, chapter, bible, quote and plan
 * links between the records. ValidateAnalysisGraph checks a book analysis run against its chunks
 * and is reused by ValidateGraph.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belretor.Core.Library;

namespace Belretor.Core.Cloud;

public static class ContinuityRecords
{
    /// <summary>
    /// Lists the sixteen continuity kinds, the same set the Decode switch handles. Validate rejects
    /// any kind outside this list before decoding. ValidateGraph uses it to skip other kinds, such
    /// as book, chapter or bible records, which it only reads as link targets.
    /// </summary>
    public static bool IsKind(string kind) => kind is "series-guidance" or "knowledge-entity" or "knowledge-claim" or "knowledge-decision" or "book-analysis-run" or "book-analysis-chunk" or "review-decision" or "chat-thread" or "reference-source" or "timeline-event" or "pulse-run" or "pulse-decision" or "timeline-run" or "continuity-source-chunk" or "continuity-proposal" or "timeline-book-link";

    /// <summary>
    /// Turns a payload into the typed record for its kind and applies
    /// LocalContinuityRules.Validate. Parser and argument errors are rewrapped as
    /// InvalidDataException, so callers only need to handle that one exception type for bad input.
    /// </summary>
    public static object Decode(string kind, string payload)
    {
        // The catch filter covers only serializer, argument and null-reference errors. The
        // InvalidDataExceptions thrown here for an unknown kind or a null result fall outside the
        // filter and keep their own messages.
        try
        {
            // Casting the first arm to object? makes the whole switch nullable. That lets the ??
            // catch a payload of literal JSON null, which deserializes to null rather than
            // throwing.
            object value = kind switch
            {
                "series-guidance" => (object?)JsonSerializer.Deserialize<LocalSeriesGuidance>(payload),
                "knowledge-entity" => JsonSerializer.Deserialize<LocalKnowledgeEntity>(payload),
                "knowledge-claim" => JsonSerializer.Deserialize<LocalKnowledgeClaim>(payload),
                "knowledge-decision" => JsonSerializer.Deserialize<LocalKnowledgeDecision>(payload),
                "book-analysis-run" => JsonSerializer.Deserialize<LocalBookAnalysisRun>(payload),
                "book-analysis-chunk" => JsonSerializer.Deserialize<LocalBookAnalysisChunk>(payload),
                "review-decision" => JsonSerializer.Deserialize<LocalReviewDecision>(payload),
                "chat-thread" => JsonSerializer.Deserialize<LocalAgentConversation>(payload),
                "reference-source" => JsonSerializer.Deserialize<LocalReferenceSource>(payload),
                "timeline-event" => JsonSerializer.Deserialize<LocalTimelineEvent>(payload),
                "pulse-run" => JsonSerializer.Deserialize<LocalPulseRun>(payload),
                "timeline-run" => JsonSerializer.Deserialize<LocalTimelineRun>(payload),
                "continuity-source-chunk" => JsonSerializer.Deserialize<LocalContinuitySourceChunk>(payload),
                "pulse-decision" => JsonSerializer.Deserialize<LocalPulseDecision>(payload),
                "continuity-proposal" => JsonSerializer.Deserialize<LocalContinuityProposal>(payload),
                "timeline-book-link" => JsonSerializer.Deserialize<LocalTimelineBookLink>(payload),
                _ => throw new InvalidDataException("This continuity format is unsupported. Update Belretor before syncing.")
            } ?? throw new InvalidDataException("A continuity record is missing.");
            // Domain rules run only after a non-null value exists, so a malformed payload fails in
            // the serializer first and never reaches them.
            LocalContinuityRules.Validate(value);
            return value;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException or NullReferenceException)
        { throw new InvalidDataException("The continuity record is invalid.", exception); }
    }

    /// <summary>
    /// Reduces any decoded continuity value to the id, series, optional book and revision used for
    /// key and ownership checks. Guidance, knowledge entities, knowledge decisions and timeline
    /// runs report no book. A chat thread reads its series and book from its Scope. Any other type
    /// throws.
    /// </summary>
    public static (Guid Id, Guid SeriesId, Guid? BookId, long Revision) Identity(object value) => value switch
    {
        LocalSeriesGuidance g => (g.Id, g.SeriesId, null, g.Revision),
        LocalContinuitySourceChunk c => (c.Id, c.SeriesId, c.BookId, c.Revision),
        LocalPulseDecision p => (p.Id, p.SeriesId, p.BookId, p.Revision),
        LocalKnowledgeEntity e => (e.Id, e.SeriesId, null, e.Revision),
        LocalKnowledgeClaim c => (c.Id, c.SeriesId, c.BookId, c.Revision),
        LocalKnowledgeDecision d => (d.Id, d.SeriesId, null, d.Revision),
        LocalBookAnalysisRun r => (r.Id, r.SeriesId, r.BookId, r.Revision),
        LocalBookAnalysisChunk k => (k.Id, k.SeriesId, k.BookId, k.Revision),
        LocalReviewDecision d => (d.Id, d.SeriesId, d.BookId, d.Revision),
        LocalAgentConversation c => (c.Id, c.Scope.SeriesId, c.Scope.BookId, c.Revision),
        LocalReferenceSource r => (r.Id, r.SeriesId, r.BookId, r.Revision),
        LocalTimelineEvent e => (e.Id, e.SeriesId, e.BookId, e.Revision),
        LocalPulseRun r => (r.Id, r.SeriesId, r.BookId, r.Revision),
        LocalTimelineRun r => (r.Id, r.SeriesId, null, r.Revision),
        LocalContinuityProposal p => (p.Id, p.SeriesId, p.BookId, p.Revision),
        LocalTimelineBookLink l => (l.Id, l.SeriesId, l.BookId, l.Revision),
        _ => throw new InvalidDataException("Unsupported continuity identity.")
    };

    /// <summary>
    /// Checks a single record in isolation. Its key, hash, deletion form and payload must all
    /// agree, without looking at any other record.
    /// </summary>
    public static void Validate(CloudSyncRecord record)
    {
        // The key must be the kind, a slash, then a non-empty GUID in "D" form. The final string
        // comparison requires the exact text Guid produces, so a key with uppercase hex fails here
        // even if the GUID itself parses. The hash must also equal ContentHash of the payload.
        if (!IsKind(record.Kind) || record.Key is null ||
            !record.Key.StartsWith(record.Kind + "/", StringComparison.Ordinal) ||
            record.Payload is null || record.Hash != CloudSyncRecord.ContentHash(record.Payload) ||
            !Guid.TryParseExact(record.Key[(record.Kind.Length + 1)..], "D", out var expected) ||
            expected == Guid.Empty || record.Key != record.Kind + "/" + expected)
            throw new InvalidDataException("A continuity record has an invalid identity or checksum.");
        // A deletion is a tombstone: it must carry an empty payload. It is accepted without
        // decoding.
        if (record.Deleted)
        {
            if (record.Payload.Length != 0) throw new InvalidDataException("A continuity deletion must be empty.");
            return;
        }
        var value = Decode(record.Kind, record.Payload);
        var identity = Identity(value);
        // The decoded id must equal the GUID in the key, and revisions start at 1. Re-serializing
        // with the runtime type must reproduce the payload exactly, which rejects extra
        // properties, other whitespace or a different property order. Pulse, timeline and analysis
        // runs still in the "running" state are refused.
        if (identity.Id != expected || identity.Revision < 1 ||
            JsonSerializer.Serialize(value, value.GetType()) != record.Payload ||
            value is LocalPulseRun { State: "running" } or LocalTimelineRun { State: "running" } or LocalBookAnalysisRun { State: "running" })
            throw new InvalidDataException("This continuity payload is unsupported or contains executable work.");
    }

    /// <summary>
    /// Lazily yields the keys of the records this payload points to, beginning with its series and,
    /// when present, its book. Example: a knowledge claim yields series/S, book/B,
    /// knowledge-entity/E, book-analysis-run/R, then one key per entity in its assertion. Keys may
    /// repeat. The payload is taken as non-null, so this suits only records that are not deletions.
    /// </summary>
    public static IEnumerable<string> Dependencies(CloudSyncRecord record)
    {
        var value = Decode(record.Kind, record.Payload!);
        var id = Identity(value);
        yield return "series/" + id.SeriesId;
        if (id.BookId is { } book) yield return "book/" + book;
        switch (value)
        {
            case LocalContinuitySourceChunk x:
                // A source chunk whose Kind is "pulse" belongs to a pulse run. Any other Kind
                // value is treated as a timeline run, matching the lookup ValidateGraph makes.
                yield return (x.Kind == "pulse" ? "pulse-run/" : "timeline-run/") + x.RunId;
                foreach (var proposal in x.ProposalIds) yield return "continuity-proposal/" + proposal;
                break;
            case LocalPulseDecision p:
                // Only history entries that carry evidence contribute. OfType<Guid> drops the null
                // ChunkIds, and Distinct yields each chunk once.
                foreach (var chunk in p.History.Select(h => h.Point.Evidence?.ChunkId).OfType<Guid>().Distinct())
                    yield return "continuity-source-chunk/" + chunk;
                break;
            case LocalKnowledgeClaim c:
                yield return "knowledge-entity/" + c.EntityId;
                yield return "book-analysis-run/" + c.RunId;
                // Entities named inside the claim's assertion must also exist, alongside the
                // claim's own EntityId.
                foreach (var target in LocalKnowledgeRules.Entities(c.Assertion)) yield return "knowledge-entity/" + target;
                break;
            case LocalKnowledgeDecision d:
                yield return "knowledge-claim/" + d.ClaimId;
                // Corrections can supersede other claims and name further entities, so both are
                // required to exist as well.
                foreach (var supersedes in d.History.Select(h => h.Correction?.SupersedesClaimId).OfType<Guid>().Distinct())
                    yield return "knowledge-claim/" + supersedes;
                foreach (var target in d.History.Where(h => h.Correction is not null).SelectMany(h => LocalKnowledgeRules.Entities(h.Correction!)).Distinct())
                    yield return "knowledge-entity/" + target;
                break;
            case LocalBookAnalysisRun r:
                // An analysis run depends on every chunk in its plan. Each chunk depends back on
                // its run, so both sides of the link must be live together.
                foreach (var chunk in r.Plan) yield return "book-analysis-chunk/" + chunk.Id;
                break;
            case LocalBookAnalysisChunk k: yield return "book-analysis-run/" + k.RunId; break;
            case LocalTimelineBookLink l: yield return "timeline-event/" + l.TimelineEventId; break;
            case LocalReviewDecision d: yield return "book-analysis-run/" + d.RunId; break;
            case LocalAgentConversation c:
                if (c.Scope.ChapterId is { } chat) yield return "chapter/" + chat;
                break;
            case LocalReferenceSource s:
                yield return "bible/" + s.EntryId;
                if (s.ChapterId is { } referenceChapter) yield return "chapter/" + referenceChapter;
                break;
            case LocalTimelineEvent e:
                if (e.ChapterId is { } timelineChapter) yield return "chapter/" + timelineChapter;
                foreach (var reference in e.CharacterIds.Concat(e.LoreIds)) yield return "bible/" + reference;
                break;
            case LocalContinuityProposal p:
                // A proposal that quotes a source chunk depends on that chunk. Its chapter is
                // required only when there is no source chunk.
                if (p.SourceChunkId is { } source) yield return "continuity-source-chunk/" + source;
                else if (p.ChapterId is { } chapter) yield return "chapter/" + chapter;
                if (p.Kind == "timeline-event")
                {
                    var @event = JsonSerializer.Deserialize<LocalTimelineEvent>(p.Body)!;
                    if (@event.BookId is { } eventBook) yield return "book/" + eventBook;
                    // A chapter from the embedded event body is skipped when the proposal has a
                    // source chunk and the same chapter. ValidateGraph lets that chapter be absent
                    // in exactly this case.
                    if (@event.ChapterId is { } eventChapter && (p.SourceChunkId is null || eventChapter != p.ChapterId)) yield return "chapter/" + eventChapter;
                    foreach (var reference in @event.CharacterIds.Concat(@event.LoreIds)) yield return "bible/" + reference;
                }
                if (p.Kind == "reference-source")
                    yield return "bible/" + JsonSerializer.Deserialize<LocalReferenceSource>(p.Body)!.EntryId;
                break;
            case LocalPulseRun r:
                // With an empty plan, a pulse run points at chapters directly. Once it has a plan,
                // it reaches text through source chunks instead.
                if (r.Plan.Count == 0)
                    foreach (var chapter in r.SourceHashes.Keys.Concat(r.Points.Select(p => p.ChapterId)).Distinct())
                        yield return "chapter/" + chapter;
                foreach (var chunk in r.Plan.Concat(r.Points.Select(p => p.Evidence?.ChunkId).OfType<Guid>()).Distinct())
                    yield return "continuity-source-chunk/" + chunk;
                foreach (var decision in r.Points.Select(p => p.DecisionId).OfType<Guid>().Distinct())
                    yield return "pulse-decision/" + decision;
                break;
            case LocalTimelineRun r:
                foreach (var runBook in r.BookIds) yield return "book/" + runBook;
                if (r.Plan.Count == 0)
                    foreach (var chapter in r.SourceHashes.Keys)
                        yield return "chapter/" + chapter;
                foreach (var chunk in r.Plan) yield return "continuity-source-chunk/" + chunk;
                break;
        }
    }

    /// <summary>
    /// Validates every continuity record in a map of live records keyed by record key. libraryId,
    /// when given, restricts chat threads to that library. Non-continuity records in the map serve
    /// only as targets.
    /// </summary>
    public static void ValidateGraph(IReadOnlyDictionary<string, CloudSyncRecord> live, Guid? libraryId = null)
    {
        foreach (var record in live.Values.Where(r => IsKind(r.Kind)))
        {
            Validate(record);
            var value = Decode(record.Kind, record.Payload!);
            var id = Identity(value);
            // Dependencies are checked first so the live[...] lookups later in this pass find
            // those keys. The book, when present, must belong to the record's own series.
            foreach (var dependency in Dependencies(record)) Need(live.ContainsKey(dependency));
            if (id.BookId is { } book) Need(PayloadGuid("book/" + book, "SeriesId") == id.SeriesId);
            switch (value)
            {
                case LocalContinuitySourceChunk source:
                {
                    var runKind = source.Kind == "pulse" ? "pulse-run" : "timeline-run";
                    // The run is found through the same pulse/timeline choice used in
                    // Dependencies. It must share the chunk's series, list the chunk in its plan,
                    // and own the chunk's book: a pulse run through BookId, a timeline run through
                    // BookIds.
                    var run = Decode(runKind, live[(source.Kind == "pulse" ? "pulse-run/" : "timeline-run/") + source.RunId].Payload!);
                    Need(Identity(run).SeriesId == id.SeriesId && (run is LocalPulseRun pulse
                        ? pulse.Plan.Contains(source.Id) && pulse.BookId == source.BookId
                        : ((LocalTimelineRun)run).Plan.Contains(source.Id) && ((LocalTimelineRun)run).BookIds.Contains(source.BookId)));
                    foreach (var proposal in source.ProposalIds)
                    {
                        // Each listed proposal must point back at this chunk and agree on series,
                        // book, chapter and source hash.
                        var p = (LocalContinuityProposal)Decode("continuity-proposal", live["continuity-proposal/" + proposal].Payload!);
                        Need(p.SourceChunkId == source.Id && p.SeriesId == source.SeriesId && p.BookId == source.BookId &&
                            p.ChapterId == source.ChapterId && p.SourceHash == source.SourceHash);
                    }
                    // A chapter that is not live is tolerated here. When it is live, it must
                    // belong to the chunk's book.
                    if (live.ContainsKey("chapter/" + source.ChapterId)) Need(PayloadGuid("chapter/" + source.ChapterId, "BookId") == source.BookId);
                    break;
                }
                case LocalPulseDecision decision:
                    foreach (var evidence in decision.History.Select(h => h.Point.Evidence).OfType<LocalAnalysisEvidence>())
                    {
                        var chunk = (LocalContinuitySourceChunk)Decode("continuity-source-chunk",
                            live["continuity-source-chunk/" + evidence.ChunkId].Payload!);
                        // Each quote must lie fully inside the chunk's text and match it character
                        // for character. Example: with chunk Offset 100, text length 50 and quote
                        // length 10, evidence Offset may range from 100 to 140, and the compared
                        // span starts at evidence Offset minus 100.
                        Need(chunk.SeriesId == id.SeriesId && chunk.BookId == decision.BookId && chunk.ChapterId == evidence.ChapterId &&
                             chunk.SourceHash == evidence.SourceHash && evidence.Offset >= chunk.Offset &&
                             evidence.Offset <= chunk.Offset + chunk.Text.Length - evidence.Quote.Length &&
                             chunk.Text.AsSpan(evidence.Offset - chunk.Offset, evidence.Quote.Length)
                                .SequenceEqual(evidence.Quote.AsSpan()));
                    }
                    break;
                case LocalKnowledgeEntity entity:
                    // The bible reference is only checked when it is live. If it is, it must be in
                    // the same series and have the entity's Kind as its entry type.
                    if (entity.ReferenceId is { } referenceId && live.ContainsKey("bible/" + referenceId)) ValidReferenceTarget(referenceId, entity.Kind, id);
                    break;
                case LocalKnowledgeClaim claim:
                    // The claim's proof is checked against its run and every chunk in that run's
                    // plan. Then all entities it mentions, including its own, must share its
                    // series.
                    var finalRun = (LocalBookAnalysisRun)Decode("book-analysis-run",
                        live["book-analysis-run/" + claim.RunId].Payload!);
                    var finalChunks = finalRun.Plan.Select(p => (LocalBookAnalysisChunk)Decode("book-analysis-chunk",
                        live["book-analysis-chunk/" + p.Id].Payload!)).ToArray();
                    LocalKnowledgeRules.ValidateProof(claim, finalRun, finalChunks);
                    foreach (var entityId in LocalKnowledgeRules.Entities(claim.Assertion).Append(claim.EntityId))
                        Need(Identity(Decode("knowledge-entity", live["knowledge-entity/" + entityId].Payload!)).SeriesId == id.SeriesId);
                    break;
                case LocalKnowledgeDecision decision:
                    var claimRecord = (LocalKnowledgeClaim)Decode("knowledge-claim", live["knowledge-claim/" + decision.ClaimId].Payload!);
                    // The fingerprint must match the claim's current fingerprint, so a decision
                    // made about an earlier form of the claim fails.
                    Need(claimRecord.SeriesId == id.SeriesId && claimRecord.Fingerprint == decision.Fingerprint);
                    foreach (var reconciliation in decision.History.SelectMany(h => h.Reconciliations ?? []))
                    {
                        // A reconciliation of Kind "reference" points at a bible entry. Any other
                        // Kind points at a timeline event. Each is checked only when its record is
                        // live.
                        var referenced = (reconciliation.Kind == "reference" ? "bible/" : "timeline-event/") + reconciliation.RecordId;
                        if (live.ContainsKey(referenced)) Need(PayloadGuid(referenced, "SeriesId") == id.SeriesId);
                    }
                    // A correction may not supersede the very claim being decided, and any
                    // superseded claim must be in the same series.
                    foreach (var supersedes in decision.History.Select(h => h.Correction?.SupersedesClaimId).OfType<Guid>())
                        Need(supersedes != decision.ClaimId && Identity(Decode("knowledge-claim",
                            live["knowledge-claim/" + supersedes].Payload!)).SeriesId == id.SeriesId);
                    foreach (var entityId in decision.History.Where(h => h.Correction is not null)
                        .SelectMany(h => LocalKnowledgeRules.Entities(h.Correction!)))
                        Need(Identity(Decode("knowledge-entity", live["knowledge-entity/" + entityId].Payload!)).SeriesId == id.SeriesId);
                    break;
                case LocalBookAnalysisRun analysis:
                    var chunks = analysis.Plan.Select(p => (LocalBookAnalysisChunk)Decode("book-analysis-chunk",
                        live["book-analysis-chunk/" + p.Id].Payload!)).ToArray();
                    // The run and all its chunks are checked as one graph. Bible entries named by
                    // findings, and chapters named by plan entries, are checked only when live.
                    ValidateAnalysisGraph(analysis, chunks);
                    foreach (var reference in chunks.SelectMany(c => c.Findings).SelectMany(f => f.EntityIds).Distinct())
                        if (live.ContainsKey("bible/" + reference)) Need(PayloadGuid("bible/" + reference, "SeriesId") == id.SeriesId);
                    foreach (var chunk in analysis.Plan.Where(p => p.ChapterId is not null))
                        if (live.ContainsKey("chapter/" + chunk.ChapterId)) Need(PayloadGuid("chapter/" + chunk.ChapterId!, "BookId") == analysis.BookId);
                    break;
                case LocalBookAnalysisChunk k:
                    var chunkRun = (LocalBookAnalysisRun)Decode("book-analysis-run", live["book-analysis-run/" + k.RunId].Payload!);
                    // The chunk's plan entry is matched against the run's plan by comparing
                    // serialized JSON, so every field must be equal, not just the id.
                    Need(chunkRun.SeriesId == k.SeriesId && chunkRun.BookId == k.BookId &&
                        chunkRun.Plan.Any(p => JsonSerializer.Serialize(p) == JsonSerializer.Serialize(k.Plan)));
                    break;
                case LocalReviewDecision decision:
                    var review = (LocalBookAnalysisRun)Decode("book-analysis-run", live["book-analysis-run/" + decision.RunId].Payload!);
                    Need(review.BookId == decision.BookId && review.SeriesId == decision.SeriesId);
                    // The finding is searched across all chunks of the run. It must exist, and its
                    // fingerprint, recomputed for the decision's book, must equal the stored one.
                    var finding = review.Plan.Select(p => (LocalBookAnalysisChunk)Decode("book-analysis-chunk", live["book-analysis-chunk/" + p.Id].Payload!))
                        .SelectMany(c => c.Findings).FirstOrDefault(f => f.Id == decision.FindingId);
                    Need(finding is not null && LocalBookAnalysisRules.FindingFingerprint(decision.BookId, finding) == decision.Fingerprint);
                    break;
                case LocalAgentConversation conversation:
                    // The chat thread's chapter, when set, must belong to the thread's book.
                    Need(libraryId is null || conversation.Scope.LibraryId == libraryId);
                    ValidChapterTarget(conversation.Scope.ChapterId, id);
                    break;
                case LocalReferenceSource source:
                    ValidChapterTarget(source.ChapterId, id);
                    ValidReferenceTarget(source.EntryId, null, id);
                    break;
                case LocalTimelineEvent timelineEvent:
                    ValidChapterTarget(timelineEvent.ChapterId, id);
                    foreach (var character in timelineEvent.CharacterIds) ValidReferenceTarget(character, "character", id);
                    foreach (var lore in timelineEvent.LoreIds) ValidReferenceTarget(lore, "lore", id);
                    break;
                case LocalContinuityProposal proposal:
                    // For a quoted proposal, the quote is bounds-checked and compared against the
                    // source chunk text in the same way as pulse decision evidence. SourceOffset
                    // must be set for this check to pass.
                    if (proposal.SourceChunkId is { } sourceId)
                    {
                        var sourceChunk = (LocalContinuitySourceChunk)Decode("continuity-source-chunk", live["continuity-source-chunk/" + sourceId].Payload!);
                        Need(sourceChunk.SeriesId == id.SeriesId && sourceChunk.BookId == proposal.BookId &&
                            sourceChunk.ChapterId == proposal.ChapterId && sourceChunk.SourceHash == proposal.SourceHash &&
                            proposal.SourceOffset is { } o && o >= sourceChunk.Offset && o <= sourceChunk.Offset + sourceChunk.Text.Length - proposal.Quote.Length &&
                            sourceChunk.Text.AsSpan(o - sourceChunk.Offset, proposal.Quote.Length).SequenceEqual(proposal.Quote.AsSpan()));
                        // With a source chunk, the proposal's chapter may be absent. Without one,
                        // the chapter, when set, must exist and belong to the proposal's book.
                        if (proposal.ChapterId is { } chapter && live.ContainsKey("chapter/" + chapter)) ValidChapterTarget(chapter, id);
                    }
                    else ValidChapterTarget(proposal.ChapterId, id);
                    if (proposal.Kind == "timeline-event")
                    {
                        var e = JsonSerializer.Deserialize<LocalTimelineEvent>(proposal.Body)!;
                        if (e.BookId is { } eventBook) Need(PayloadGuid("book/" + eventBook, "SeriesId") == id.SeriesId);
                        if (e.ChapterId is { } eventChapter)
                        {
                            // An event chapter that is not live is accepted only for a
                            // chunk-backed proposal naming that same chapter, mirroring the skip
                            // in Dependencies.
                            if (live.ContainsKey("chapter/" + eventChapter))
                                Need(PayloadGuid("chapter/" + eventChapter, "BookId") == e.BookId);
                            else Need(proposal.SourceChunkId is not null && eventChapter == proposal.ChapterId);
                        }
                        // Characters must be bible entries of type "character". Lore ids may be
                        // "lore" or "place" entries, as ValidReferenceTarget allows.
                        foreach (var character in e.CharacterIds) ValidReferenceTarget(character, "character", id);
                        foreach (var lore in e.LoreIds) ValidReferenceTarget(lore, "lore", id);
                    }
                    if (proposal.Kind == "reference-source")
                        ValidReferenceTarget(JsonSerializer.Deserialize<LocalReferenceSource>(proposal.Body)!.EntryId, null, id);
                    // A proposal's target is only checked when live. This allows proposals that
                    // would create a new record under that id.
                    if (proposal.TargetId is { } target)
                    {
                        switch (proposal.Kind)
                        {
                            case "character":
                            case "place":
                            case "lore":
                                if (live.ContainsKey("bible/" + target)) ValidReferenceTarget(target, proposal.Kind, id);
                                break;
                            case "timeline-event":
                                if (live.TryGetValue("timeline-event/" + target, out var targetRecord))
                                    Need(Identity(Decode(targetRecord.Kind, targetRecord.Payload!)).SeriesId == id.SeriesId);
                                break;
                        }
                    }
                    break;
                case LocalPulseRun pulse:
                    foreach (var decision in pulse.Points.Select(p => p.DecisionId).OfType<Guid>().Distinct())
                    {
                        var stored = (LocalPulseDecision)Decode("pulse-decision", live["pulse-decision/" + decision].Payload!);
                        Need(stored.BookId == pulse.BookId && stored.SeriesId == pulse.SeriesId);
                    }
                    // A plan-less pulse run must have every chapter in its source hashes and
                    // points inside the run's own book.
                    if (pulse.Plan.Count == 0)
                    {
                        foreach (var chapter in pulse.SourceHashes.Keys.Concat(pulse.Points.Select(p => p.ChapterId)).Distinct())
                            ValidChapterTarget(chapter, id);
                        break;
                    }
                    // Once a plan exists, point chapters are checked only when live. Chapter text
                    // is instead reached through the plan's source chunks.
                    foreach (var point in pulse.Points) if (live.ContainsKey("chapter/" + point.ChapterId)) ValidChapterTarget(point.ChapterId, id);
                    var pulseChunks = pulse.Plan.Select(chunk => (LocalContinuitySourceChunk)Decode("continuity-source-chunk",
                        live["continuity-source-chunk/" + chunk].Payload!)).ToArray();
                    // Checks that the plan chunks form this run's plan over its source hashes and
                    // completed chunks, under the "pulse" kind.
                    LocalContinuityAnalysisRules.ValidatePlan(pulse.Id, id.SeriesId, pulse.SourceHashes, pulse.Plan, pulseChunks,
                        "pulse", pulse.CompletedChunks);
                    Need(pulseChunks.All(c => c.BookId == pulse.BookId));
                    // A run marked complete requires every one of its chunks to be complete.
                    Need(pulse.State != "complete" || pulseChunks.All(c => c.Complete));
                    break;
                case LocalTimelineRun timeline:
                    // A timeline run can span several books. Each must be in the run's series, and
                    // every plan-less source chapter must belong to one of them.
                    foreach (var timelineBook in timeline.BookIds) Need(PayloadGuid("book/" + timelineBook, "SeriesId") == id.SeriesId);
                    if (timeline.Plan.Count == 0)
                    {
                        foreach (var chapter in timeline.SourceHashes.Keys)
                            Need(timeline.BookIds.Contains(PayloadGuid("chapter/" + chapter, "BookId")));
                        break;
                    }
                    var timelineChunks = timeline.Plan.Select(chunk => (LocalContinuitySourceChunk)Decode("continuity-source-chunk", live["continuity-source-chunk/" + chunk].Payload!)).ToArray();
                    LocalContinuityAnalysisRules.ValidatePlan(timeline.Id, id.SeriesId, timeline.SourceHashes,
                        timeline.Plan, timelineChunks, "timeline", timeline.CompletedChunks);
                    Need(timelineChunks.All(c => timeline.BookIds.Contains(c.BookId)));
                    Need(timeline.State != "complete" || timelineChunks.All(c => c.Complete));
                    break;
            }
        }

        // Reads one GUID field from another record's payload. The key is assumed to be in the map,
        // and the field must be present and hold a GUID string.
        Guid PayloadGuid(string key, string field)
        { using var document = JsonDocument.Parse(live[key].Payload!); return document.RootElement.GetProperty(field).GetGuid(); }
        // Every cross-record mismatch raises the same message, whichever link failed.
        static void Need(bool valid) { if (!valid) throw new InvalidDataException("Continuity contains a missing or mismatched series, book, chapter or reference."); }
        // A null chapter passes. A chapter set on a record with no book always fails, because the
        // chapter's BookId has nothing to match.
        void ValidChapterTarget(Guid? id, (Guid Id, Guid SeriesId, Guid? BookId, long Revision) value)
        {
            if (id is null) return;
            Need(value.BookId is { } book && PayloadGuid("chapter/" + id, "BookId") == book);
        }
        // The bible entry must be in the record's series. When type is given, its EntryType must
        // equal it, except that "lore" also accepts "place".
        void ValidReferenceTarget(Guid id, string? type, (Guid Id, Guid SeriesId, Guid? BookId, long Revision) value)
        {
            Need(PayloadGuid("bible/" + id, "SeriesId") == value.SeriesId);
            if (type is null) return;
            var json = live["bible/" + id].Payload!;
            using var document = JsonDocument.Parse(json);
            Need(type == "lore"
                ? document.RootElement.GetProperty("EntryType").GetString() is "lore" or "place"
                : document.RootElement.GetProperty("EntryType").GetString() == type);
        }
    }

    /// <summary>
    /// Checks a book analysis run together with the chunks for its plan, independent of the live
    /// map, so it can also run on a run and chunks held in memory.
    /// </summary>
    public static void ValidateAnalysisGraph(LocalBookAnalysisRun run, IReadOnlyList<LocalBookAnalysisChunk> chunks, bool requirePortable = true)
    {
        LocalBookAnalysisRules.Validate(run);
        // Exactly one chunk per plan entry with no repeated ids. This also keeps the ToDictionary
        // call that follows from seeing duplicate keys.
        Need(chunks.Count == run.Plan.Count && chunks.Select(c => c.Id).Distinct().Count() == chunks.Count);
        var map = chunks.ToDictionary(c => c.Id);
        foreach (var chunk in chunks)
        {
            LocalBookAnalysisRules.Validate(chunk);
            Need(chunk.RunId == run.Id && chunk.SeriesId == run.SeriesId && chunk.BookId == run.BookId &&
                 run.Plan.Any(p => JsonSerializer.Serialize(p) == JsonSerializer.Serialize(chunk.Plan)));
            // Review runs may carry findings but no extracted items. All other run kinds may carry
            // extracted items but no findings.
            if (run.Kind != "review") Need(chunk.Findings.Count == 0);
            else Need(chunk.Extracted.Count == 0);
        }
        // Source chunks of each chapter must tile its text without gaps or overlap and share one
        // source hash. Example: lengths 400, 400 and 120 need offsets 0, 400 and 800, and the 920
        // joined characters must hash to that shared hash.
        foreach (var group in chunks.Where(c => c.Plan.Phase == "source").GroupBy(c => c.Plan.ChapterId))
        {
            int expected = 0;
            var text = new StringBuilder();
            var hashes = group.Select(c => c.Plan.SourceHash).Distinct().ToArray();
            Need(hashes.Length == 1);
            foreach (var chunk in group.OrderBy(c => c.Plan.Offset)) { Need(chunk.Plan.Offset == expected); text.Append(chunk.Text); expected += chunk.Text.Length; }
            Need(LocalBookAnalysisRules.Hash(text.ToString()) == hashes[0]);
        }
        // Finds which source chunks a plan entry may cite. A source entry covers itself. Any other
        // entry covers the union of what its inputs cover, resolved recursively through the chunk
        // map.
        static HashSet<Guid> Evidence(LocalBookAnalysisPlanChunk p, Dictionary<Guid, LocalBookAnalysisChunk> map) =>
            p.Phase == "source" ? [p.Id] : p.Inputs.SelectMany(id => Evidence(map[id].Plan, map)).ToHashSet();
        foreach (var chunk in chunks)
        {
            var bounds = Evidence(chunk.Plan, map);
            // A synthesis chunk marked complete requires all of its direct inputs to be complete.
            if (chunk.Plan.Phase == "synthesis" && chunk.State == "complete")
                Need(chunk.Plan.Inputs.All(id => map[id].State == "complete"));
            foreach (var evidence in chunk.Findings.SelectMany(f => f.Evidence).Concat(chunk.Extracted.SelectMany(e => e.Evidence)))
            {
                // Evidence may only cite source chunks reachable from this chunk's inputs. The
                // quote is checked against that chunk's text after shifting the offset from
                // chapter position to chunk position.
                Need(bounds.Contains(evidence.ChunkId));
                var source = map[evidence.ChunkId];
                Need(source.Plan.ChapterId == evidence.ChapterId && source.Plan.SourceHash == evidence.SourceHash &&
                     evidence.Offset >= source.Plan.Offset && LocalBookAnalysisRules.Exact(source.Text,
                        evidence with { Offset = evidence.Offset - source.Plan.Offset }));
            }
            foreach (var edit in chunk.Findings.Select(f => f.Edit).OfType<LocalReviewEdit>())
            {
                // An edit's quote must be shorter than the total source length of its chapter,
                // summed over that chapter's source chunks.
                var length = chunks.Where(s => s.Plan.Phase == "source" && s.Plan.ChapterId == edit.Source.ChapterId)
                    .Sum(s => s.Plan.Length);
                Need(edit.Source.Quote.Length < length);
            }
        }
        // The last plan entry must reach every source chunk exactly, so the final synthesis covers
        // the whole book with no stray evidence.
        if (run.Plan.Count > 0) Need(Evidence(run.Plan.Last(), map).SetEquals(run.Plan.Where(p => p.Phase == "source").Select(p => p.Id)));
        if (run.State == "complete") Need(chunks.All(c => c.State == "complete"));

        // Has its own message, separate from the link errors raised in ValidateGraph.
        static void Need(bool valid) { if (!valid) throw new InvalidDataException("Incomplete or mismatched historical analysis graph."); }
    }
}
