/*
 * Applies author decisions to a series' continuity data: it records allow or deny reconciliations
 * on approved knowledge decisions, saves knowledge entities linked to reference entries, and
 * reviews or reconsiders continuity proposals. Each public method first checks that stored state
 * still matches what the caller saw, such as hashes, series ownership or proposal state, and
 * throws InvalidDataException on any mismatch. It then writes inside a single transaction that
 * commits only after every row has been stored. A proposal moves from pending to accepted or
 * dismissed, and a dismissed one can be staged again as a new pending copy.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text.Json;
using Belretor.Core.Library;
using Belretor.Core.Cloud;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary : ILocalAgentLibrary, ILocalBookAnalysisLibrary, ICloudSyncLibrary, ILocalContinuityLibrary, ILocalConversationLibrary, ILocalLibrary, IAsyncDisposable, ILocalDerivedChangeSource, ILocalKnowledgeLibrary, ILocalProposalQueueLibrary, ILocalAgentProposalLibrary, ILocalProposalReviewLibrary, ILocalSeriesGuidanceLibrary
{
    public void RecordReferenceDecisions(Guid seriesId, string expectedDecisions, string kind, Guid recordId, string expectedRecordHash, bool allow)
    {
        RequireReferenceSeries(seriesId);
        var decisions = ReadContinuityRecords<LocalKnowledgeDecision>(
            "knowledge-decision", "series_id", seriesId);
        // The hash of the whole serialized decision list works as a concurrency check, so any
        // change to the series' decisions since the caller read them rejects the call.
        if (LocalBookAnalysisRules.Hash(JsonSerializer.Serialize(decisions)) != expectedDecisions)
            throw new InvalidDataException("Context changed. Choose your context again before sending.");
        // Only approved decisions get the reconciliation; decisions in any other state are left
        // untouched.
        var active = decisions.Where(d => d.Current.State == LocalKnowledgeApprovalState.Approved).ToArray();
        string? hash = null;
        if (kind == "reference")
        {
            // The hash is set only when the entry exists and belongs to this series, so a missing
            // or foreign record leaves it null.
            if (db.QuerySingleOrDefault<BibleRow>(
                "SELECT id Id,series_id SeriesId,entry_type EntryType,title Title,body_markdown BodyMarkdown,aliases Aliases,revision Revision FROM bible_entries WHERE id=@id",
                new { id = recordId.ToString() })?.Model() is { } entry && entry.SeriesId == seriesId)
                hash = LocalContinuityRules.PortableHash(entry);
        }
        else if (kind == "event")
        {
            if (FindContinuity<LocalTimelineEvent>("timeline-event", recordId) is { } evt && evt.SeriesId == seriesId)
                hash = LocalContinuityRules.PortableHash(evt);
        }
        // A null hash also covers any kind other than "reference" or "event". Failing when no
        // decision is approved keeps the call from succeeding without recording anything.
        if (hash is null || hash != expectedRecordHash || active.Length == 0)
            throw new InvalidDataException("The chosen reference is unavailable under this context. Change the context or edit its notes manually.");
        // The same evidence record, with one timestamp, is attached to every approved decision.
        var evidence = new LocalAuthorRecordReconciliation(kind, recordId, hash, allow, DateTimeOffset.UtcNow);
        using var dbTx = db.BeginTransaction();
        foreach (var row in active)
        {
            // Any earlier reconciliation for the same kind and record is dropped first, so each
            // pair keeps only the latest choice. A null list counts as empty.
            var current = row.Current with { Reconciliations = [.. (row.Current.Reconciliations ?? [])
                .Where(r => r.Kind != kind || r.RecordId != recordId), evidence] };
            // The new state is appended to History rather than replacing earlier entries.
            var next = row with { History = [.. row.History, current] };
            // If validation throws for any row, the transaction is disposed without Commit, so no
            // row from this call is saved.
            LocalKnowledgeRules.Validate(next);
            StoreContinuity(next, dbTx);
        }
        dbTx.Commit();
    }

    public LocalKnowledgeEntity SaveContinuityEntity(LocalKnowledgeEntity entity)
    {
        RequireReferenceSeries(entity.SeriesId);
        if (entity.ReferenceId is { } target)
        {
            var current = db.QuerySingleOrDefault<BibleRow>(
                "SELECT id Id,series_id SeriesId,entry_type EntryType,title Title,body_markdown BodyMarkdown,aliases Aliases,revision Revision FROM bible_entries WHERE id=@id",
                new { id = target.ToString() })?.Model();
            // The linked reference entry no longer exists. The save is allowed only if the stored
            // entity already pointed at the same target with an identical snapshot, which keeps
            // that old snapshot.
            if (current is null)
            {
                var old = FindContinuity<LocalKnowledgeEntity>("knowledge-entity", entity.Id);
                if (old?.ReferenceId != target || old.ReferenceSnapshot != entity.ReferenceSnapshot)
                    throw new InvalidDataException("Choose an existing saved reference from this series.");
            }
            else
            {
                // A live reference must be in the same series, and its EntryType must equal the
                // entity's Kind.
                if (current.SeriesId != entity.SeriesId || current.EntryType != entity.Kind)
                    throw new InvalidDataException("Choose a saved reference of the same type in this series.");
                // The snapshot is refreshed from the current entry, whatever the caller supplied.
                entity = entity with { ReferenceSnapshot = current };
            }
        }
        else entity = entity with { ReferenceSnapshot = null };
        LocalKnowledgeRules.Validate(entity);
        using var tx = db.BeginTransaction();
        var stored = StoreContinuity(entity, tx);
        tx.Commit();
        return stored;
    }

    public LocalContinuityProposal ReconsiderContinuityProposal(Guid proposalId)
    {
        var proposal = FindContinuity<LocalContinuityProposal>("continuity-proposal", proposalId)
            ?? throw new InvalidDataException("That proposal is not in this library.");
        if (proposal.State != "dismissed")
            throw new InvalidDataException("Only a denied proposal can be reconsidered.");
        // The reconsideration id comes from the original id, so a repeated call returns the copy
        // that was already staged instead of creating a duplicate.
        var reconsiderId = ReconsiderationId("continuity", proposalId);
        if (FindContinuity<LocalContinuityProposal>("continuity-proposal", reconsiderId) is { } existing)
            return existing;
        // Bodies that embed their own id are rewritten with a fresh id and revision 0. A timeline
        // event keeps its TargetId when it has one, so accepting the copy updates that same event.
        var body = proposal.Kind switch
        {
            "timeline-event" => JsonSerializer.Serialize(ReadContinuity<LocalTimelineEvent>(proposal.Body)
                with { Id = proposal.TargetId ?? reconsiderId, Revision = 0L }),
            "reference-source" => JsonSerializer.Serialize(ReadContinuity<LocalReferenceSource>(proposal.Body)
                with { Id = reconsiderId, Revision = 0L }),
            _ => proposal.Body
        };
        // The "N" format writes the original id as 32 hex digits without hyphens.
        var staged = proposal with
        {
            Id = reconsiderId, Body = body, State = "pending", AcceptedId = null, Revision = 0L,
            RequestId = "author-reconsider:" + proposal.Id.ToString("N")
        };
        return StageContinuityProposalCore(staged, false, false);
    }

    public LocalContinuityProposal ReviewContinuityProposal(Guid id, bool accept, LocalReferenceEdit? edit)
    {
        var proposal = FindContinuity<LocalContinuityProposal>("continuity-proposal", id)
            ?? throw new InvalidDataException("That proposal is not in this library.");
        var state = accept ? "accepted" : "dismissed";
        // Repeating the decision the proposal already has is a no-op. Switching between accepted
        // and dismissed is refused below.
        if (proposal.State == state)
            return proposal;
        if (proposal.State != "pending")
            throw new InvalidDataException("This proposal already has a different author decision.");
        // These checks run only on acceptance, because dismissing a proposal writes nothing except
        // its state.
        if (accept)
        {
            ValidateContinuityScope(proposal.SeriesId, proposal.BookId, proposal.ChapterId);
            if (proposal.ChapterId is { } chapterId)
                ValidateContinuityEvidence(chapterId, proposal.Quote, proposal.SourceHash, true);
            ValidateProposalTarget(proposal, true);
            if (proposal.Kind == "reference-source")
                ValidateSourceLinks(ReadContinuity<LocalReferenceSource>(proposal.Body), true);
            // An author edit to a character, place or lore proposal is validated in its edited
            // form.
            if (edit is not null && proposal.Kind is "character" or "place" or "lore")
                LocalContinuityRules.Validate(proposal with { Title = edit.Title, Body = edit.BodyMarkdown, Aliases = edit.Aliases });
        }
        using var tx = db.BeginTransaction();
        Guid? acceptedId = null;
        if (accept)
        {
            if (proposal.Kind == "timeline-event")
            {
                // For timeline events, an edit's BodyMarkdown holds the event JSON in place of the
                // proposal body.
                var proposed = ReadContinuity<LocalTimelineEvent>(edit?.BodyMarkdown ?? proposal.Body);
                var existing = proposal.TargetId is { } targetId
                    ? FindContinuity<LocalTimelineEvent>("timeline-event", targetId) : null;
                // Example: an existing event at SortOrder 3 with an edit giving 5 is repositioned
                // to 5. Without an edit, it stays at 3 whatever the body says.
                var reposition = existing is null || edit is not null && proposed.SortOrder != existing.SortOrder;
                // A new event takes its book and chapter from the proposal, while an existing one
                // takes them from the proposed body. The stored event's revision is kept.
                proposed = proposed with
                {
                    Id = proposal.TargetId ?? proposal.Id,
                    SeriesId = proposal.SeriesId,
                    BookId = existing is null ? proposal.BookId : proposed.BookId,
                    ChapterId = existing is null ? proposal.ChapterId : proposed.ChapterId,
                    SortOrder = existing is not null && !reposition ? existing.SortOrder : proposed.SortOrder,
                    Title = edit?.Title ?? proposed.Title,
                    Revision = existing?.Revision ?? 0L
                };
                LocalContinuityRules.Validate(proposed);
                ValidateEventLinks(proposed);
                var stored = StoreTimelineAtPosition(proposed, reposition, tx);
                acceptedId = stored.Id;
                // The proposal body is replaced with the event as actually stored, including any
                // position change.
                proposal = proposal with { Title = stored.Title, Body = JsonSerializer.Serialize(stored) };
            }
            else if (proposal.Kind == "reference-source")
            {
                // The accepted source reuses the proposal's id, so it can be found from the
                // proposal.
                var source = ReadContinuity<LocalReferenceSource>(proposal.Body) with { Id = proposal.Id, Revision = 0L };
                StoreContinuity(source, tx);
                acceptedId = source.Id;
            }
            else
            {
                // Without an edit, the proposal's own title, body and aliases are accepted
                // unchanged.
                var reference = edit ?? new LocalReferenceEdit(proposal.Title, proposal.Body, proposal.Aliases);
                var entry = AcceptContinuityReference(proposal, reference, tx);
                acceptedId = entry.Id;
                // When the proposal names a book, a source record with the proposal's id links the
                // new entry to the quoted passage.
                if (proposal.BookId is { } bookId)
                    StoreContinuity(new LocalReferenceSource(proposal.Id, proposal.SeriesId, entry.Id, bookId,
                        proposal.ChapterId, "", proposal.Quote, proposal.SourceHash, 0L), tx);
                proposal = proposal with { Title = reference.Title, Body = reference.BodyMarkdown, Aliases = reference.Aliases };
            }
        }
        // A dismissal stores a null AcceptedId. On acceptance, AcceptedId is the id of the record
        // just written.
        var result = StoreContinuity(proposal with { State = state, AcceptedId = acceptedId }, tx);
        tx.Commit();
        return result;
    }
}
