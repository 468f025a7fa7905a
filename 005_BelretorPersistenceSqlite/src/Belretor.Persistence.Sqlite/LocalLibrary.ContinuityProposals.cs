/*
 * Stores Pulse and Timeline analysis runs, stages and checks continuity proposals, deletes
 * reference sources and timeline events, reorders timeline events and turns accepted references
 * into bible entries. The run saves share one pattern. They validate scope, compare the incoming
 * record with the stored one so that identity and retained output stay fixed, require every source
 * chunk to be complete before a run with a plan can be marked complete, then store inside a
 * transaction and record the run state after commit. Proposal staging first fills any missing
 * target snapshot, then checks evidence and target. It returns an identical stored or previously
 * dismissed proposal instead of writing a new one.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dapper;
using Belretor.Core.Cloud;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using Belretor.Core.Library;
using Microsoft.Data.Sqlite;
using System.Data;
namespace Belretor.Persistence.Sqlite;
public sealed partial class LocalLibrary : ILocalAgentLibrary, ILocalBookAnalysisLibrary, ICloudSyncLibrary, ILocalContinuityLibrary, ILocalConversationLibrary, ILocalLibrary, IAsyncDisposable, ILocalDerivedChangeSource, ILocalKnowledgeLibrary, ILocalProposalQueueLibrary, ILocalAgentProposalLibrary, ILocalProposalReviewLibrary, ILocalSeriesGuidanceLibrary
{
    /// <summary>Creates immutable pre-work evidence without exposing technical identities to the agent.</summary>
    public Task<LocalPulseRun> SavePulseRunAsync(LocalPulseRun run, CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            LocalContinuityRules.Validate(run);
            ValidateContinuityScope(run.SeriesId, run.BookId);
            // With an empty plan every source key is scope-checked. Once a plan exists, only keys
            // that still exist as chapter rows are checked, so a run whose planned chapter was
            // later deleted can still be saved.
            foreach (var id in run.SourceHashes.Keys)
                if (run.Plan.Count == 0 || db.ExecuteScalar<int>("SELECT count(*) FROM chapters WHERE id=@id", new { id = id.ToString() }) > 0)
                    ValidateContinuityScope(run.SeriesId, run.BookId, id);
            var existing = FindContinuity<LocalPulseRun>("pulse-run", run.Id);
            // Book, creation time and plan can never change. Source hashes become fixed only once
            // the stored plan is non-empty, so a run without a plan can still update its hashes.
            if (existing != null && (existing.BookId != run.BookId || existing.CreatedAt != run.CreatedAt
                || !Same(existing.Plan, run.Plan) || existing.Plan.Count > 0 && !Same(existing.SourceHashes, run.SourceHashes)))
                throw new InvalidDataException("A Pulse run's book and request identity cannot change.");
            // Together with the plan-equality check above, this means no save here can move a plan
            // from empty to non-empty. A new run must arrive with an empty plan, and a stored plan
            // must match exactly.
            if (existing == null && run.Plan.Count > 0) throw new InvalidDataException("Create the complete source plan before starting analysis.");
            if (existing?.Plan is { Count: > 0 })
            {
                // Copying State, Error and Revision from the incoming run onto the stored record
                // means any remaining difference found by Same is a forbidden change to another
                // field, such as CompletedChunks or output.
                var core = existing with { State = run.State, Error = run.Error, Revision = run.Revision };
                if (!Same(core, run)) throw new InvalidDataException("Retained output and source coverage change only through their checkpoint or author decision.");
            }
            if (run.State == "complete" && run.Plan.Count > 0)
            {
                // Chunks are read by series and then filtered to this run, so chunks belonging to
                // other runs in the same series never count toward completion.
                var chunks = ReadContinuityRecords<LocalContinuitySourceChunk>("continuity-source-chunk", "series_id", run.SeriesId)
                    .Where(c => c.RunId == run.Id).ToArray();
                LocalContinuityAnalysisRules.ValidatePlan(run.Id, run.SeriesId, run.SourceHashes, run.Plan, chunks,
                    "pulse", run.CompletedChunks);
                if (chunks.Any(c => !c.Complete)) throw new InvalidDataException("Unread passages cannot complete an analysis.");
            }
            // MarkContinuityRun runs only after Commit, so an exception during storage leaves the
            // run marker unchanged.
            using var transaction = db.BeginTransaction();
            var saved = StoreContinuity(run, transaction);
            transaction.Commit();
            MarkContinuityRun(ContinuityIdentity(run).Item2, run.Id, run.State);
            return saved;
        }, cancellationToken);

    public Task<IReadOnlyList<LocalTimelineRun>> ListTimelineRunsAsync(Guid seriesId, CancellationToken cancellationToken = default) => Within<IReadOnlyList<LocalTimelineRun>>(() =>
    {
        RequireReferenceSeries(seriesId);
        // Stored "running" runs that this instance does not report as active are shown as
        // "interrupted". Only the returned copy changes; nothing is written back. Results are
        // newest first, with Id breaking ties.
        return ReadContinuityRecords<LocalTimelineRun>("timeline-run", "series_id", seriesId)
            .Select(r => r.State is "running" && !IsActiveContinuityRun("timeline-run", r.Id)
                ? r with { State = "interrupted" } : r)
            .OrderByDescending(r => r.CreatedAt).ThenBy(r => r.Id).ToArray();
    }, cancellationToken);

    /// <summary>Persists Timeline evidence only; semantic rows remain proposals until accepted.</summary>
    public Task<LocalTimelineRun> SaveTimelineRunAsync(LocalTimelineRun run, CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            LocalContinuityRules.Validate(run);
            RequireReferenceSeries(run.SeriesId);
            foreach (var book in run.BookIds)
                ValidateContinuityScope(run.SeriesId, book);
            foreach (var id in run.SourceHashes.Keys)
            {
                // Once a plan exists, chapters missing from the chapters table are skipped rather
                // than rejected, mirroring the Pulse rule. Every other source must sit in this
                // series and in one of the selected books.
                if (run.Plan.Count > 0 && db.ExecuteScalar<int>("SELECT count(*) FROM chapters WHERE id=@id", new { id = id.ToString() }) == 0) continue;
                var chapter = FindChapter(id.ToString());
                if (chapter.SeriesId != run.SeriesId.ToString() || !run.BookIds.Contains(Guid.Parse(chapter.BookId)))
                    throw new InvalidDataException("Timeline analysis sources must belong to the selected books in this series.");
            }
            var existing = FindContinuity<LocalTimelineRun>("timeline-run", run.Id);
            // BookIds are compared after sorting, so reordering the same books, for example {A,B}
            // versus {B,A}, is not treated as a change.
            if (existing != null && (existing.CreatedAt != run.CreatedAt || !Same(existing.Plan, run.Plan)
                || existing.Plan.Count > 0 && !Same(existing.SourceHashes, run.SourceHashes)
                || !existing.BookIds.Order().SequenceEqual(run.BookIds.Order())))
                throw new InvalidDataException("A Timeline run's selected books and request identity cannot change.");
            if (existing == null && run.Plan.Count > 0) throw new InvalidDataException("Create the complete source plan before starting analysis.");
            if (existing?.Plan is { Count: > 0 }
                && !Same(existing with { State = run.State, Error = run.Error, Revision = run.Revision }, run))
                throw new InvalidDataException("Retained output and source coverage change only through their checkpoint or author decision.");
            if (run.State == "complete" && run.Plan.Count > 0)
            {
                var chunks = ReadContinuityRecords<LocalContinuitySourceChunk>("continuity-source-chunk", "series_id", run.SeriesId)
                    .Where(c => c.RunId == run.Id).ToArray();
                LocalContinuityAnalysisRules.ValidatePlan(run.Id, run.SeriesId, run.SourceHashes, run.Plan, chunks,
                    "timeline", run.CompletedChunks);
                if (chunks.Any(c => !c.Complete)) throw new InvalidDataException("Unread passages cannot complete an analysis.");
            }
            using var transaction = db.BeginTransaction();
            var saved = StoreContinuity(run, transaction);
            transaction.Commit();
            MarkContinuityRun(ContinuityIdentity(run).Item2, run.Id, run.State);
            return saved;
        }, cancellationToken);

    public Task DeleteReferenceSourceAsync(Guid id, long expectedRevision, CancellationToken cancellationToken = default) =>
        Within(() => { DeleteContinuity("reference-source", id, expectedRevision); return true; }, cancellationToken);

    public Task DeleteTimelineEventAsync(Guid id, long expectedRevision, CancellationToken cancellationToken = default) =>
        Within(() => { DeleteContinuity("timeline-event", id, expectedRevision); foreach (var link in TimelineBookLinks(id)) DeleteContinuity("timeline-book-link", link.Id, link.Revision); return true; }, cancellationToken);

    /// <summary>Stages a reviewable change only when its server-built evidence, target, and version still agree.</summary>
    public Task<LocalContinuityProposal> StageContinuityProposalAsync(LocalContinuityProposal proposal, CancellationToken cancellationToken = default) =>
        Within(() => StageContinuityProposalCore(proposal, suppressDismissed: true), cancellationToken);

    /// <summary>Accepts or dismisses a proposal after preserving enough author context to recover an earlier decision.</summary>
    public Task<LocalContinuityProposal> DecideContinuityProposalAsync(Guid id, bool accept, LocalReferenceEdit? edit = null,
        CancellationToken cancellationToken = default) =>
        Within(() => ReviewContinuityProposal(id, accept, edit), cancellationToken);

    /// <summary>
    /// suppressDismissed makes a new proposal that matches a dismissed one return that dismissal
    /// instead of being stored. requireCurrentSource is passed through only to chapter-evidence
    /// validation.
    /// </summary>
    private LocalContinuityProposal StageContinuityProposalCore(LocalContinuityProposal proposal, bool suppressDismissed,
        bool requireCurrentSource = false)
    {
        // A missing snapshot is reused from the stored proposal with the same Id. Otherwise the
        // current event or bible entry is captured, but only when its portable hash equals
        // TargetHash. On a mismatch the snapshot stays empty.
        if (proposal.TargetId is { } targetId && proposal.TargetSnapshot.Length == 0)
        {
            if (FindContinuity<LocalContinuityProposal>("continuity-proposal", proposal.Id) is { } earlier)
                proposal = proposal with { TargetSnapshot = earlier.TargetSnapshot };
            else if (proposal.Kind == "timeline-event")
            {
                if (FindContinuity<LocalTimelineEvent>("timeline-event", targetId) is { } evidence
                    && LocalContinuityRules.PortableHash(evidence) == proposal.TargetHash)
                    proposal = proposal with { TargetSnapshot = JsonSerializer.Serialize(evidence) };
            }
            else if (db.QuerySingleOrDefault<BibleRow>("SELECT id Id,series_id SeriesId,entry_type EntryType,title Title,body_markdown BodyMarkdown,aliases Aliases,revision Revision FROM bible_entries WHERE id=@id", new { id = targetId.ToString() })?.Model() is { } entry
                && LocalContinuityRules.PortableHash(entry) == proposal.TargetHash)
                proposal = proposal with { TargetSnapshot = JsonSerializer.Serialize(entry) };
        }
        LocalContinuityRules.Validate(proposal);
        // Staging can only create or refresh pending proposals; an accepted or dismissed state
        // arriving here is rejected.
        if (proposal.State != "pending" || proposal.AcceptedId is not null) throw new InvalidDataException("Only the author decision action can accept or dismiss a proposal.");
        ValidateContinuityScope(proposal.SeriesId, proposal.BookId, proposal.ChapterId);
        if (proposal.SourceChunkId is { } chunkId)
        {
            var chunk = FindContinuity<LocalContinuitySourceChunk>("continuity-source-chunk", chunkId)
                ?? throw new InvalidDataException("Missing proposal source passage.");
            // The quote must lie entirely inside the retained chunk. For example, with chunk
            // Offset 100, Text length 50 and Quote length 10, offsets 100 to 140 pass, and offset
            // 120 compares Text characters 20 to 29 with the quote.
            if (chunk.SeriesId != proposal.SeriesId || chunk.BookId != proposal.BookId || chunk.ChapterId != proposal.ChapterId
                || chunk.SourceHash != proposal.SourceHash
                || proposal.SourceOffset is not { } offset || offset < chunk.Offset || offset > chunk.Offset + chunk.Text.Length - proposal.Quote.Length
                || !chunk.Text.AsSpan(offset - chunk.Offset, proposal.Quote.Length).SequenceEqual(proposal.Quote))
                throw new InvalidDataException("Proposal evidence differs from its retained passage.");
        }
        else if (proposal.ChapterId is { } chapter)
        {
            // Without a retained chunk, the quote and hash are checked against the chapter itself.
            ValidateContinuityEvidence(chapter, proposal.Quote, proposal.SourceHash, requireCurrentSource);
        }
        // Passing false tolerates a removed target and skips the hash comparison; only series and
        // entry type are enforced at this stage.
        ValidateProposalTarget(proposal, false);
        // The body is deserialized as the kind's model so that its links can be checked before
        // storing.
        if (proposal.Kind == "timeline-event") ValidateEventLinks(ReadContinuity<LocalTimelineEvent>(proposal.Body)!);
        if (proposal.Kind == "reference-source") ValidateSourceLinks(ReadContinuity<LocalReferenceSource>(proposal.Body)!, false);
        if (FindContinuity<LocalContinuityProposal>("continuity-proposal", proposal.Id) is { } existing)
        {
            // Re-staging a known Id is allowed only while it is pending, and never with a changed
            // origin, evidence or target field.
            if (existing.State != "pending") throw new InvalidDataException("This proposal already has an author decision.");
            if (existing.SeriesId != proposal.SeriesId || existing.BookId != proposal.BookId || existing.ChapterId != proposal.ChapterId
                || existing.Kind != proposal.Kind || existing.CreatedAt != proposal.CreatedAt || existing.RequestId != proposal.RequestId
                || existing.RequestText != proposal.RequestText
                || existing.SourceOffset != proposal.SourceOffset || existing.SourceChunkId != proposal.SourceChunkId
                || existing.SourceHash != proposal.SourceHash || existing.Quote != proposal.Quote
                || existing.TargetId != proposal.TargetId || existing.TargetHash != proposal.TargetHash
                || existing.TargetSnapshot != proposal.TargetSnapshot)
                throw new InvalidDataException("A proposal's originating request and scope cannot change.");
            // Revision is zeroed on both sides, so a resubmission that differs only by revision
            // returns the stored copy without a write.
            if (JsonSerializer.Serialize(existing with { Revision = 0 }) == JsonSerializer.Serialize(proposal with { Revision = 0 }))
                return existing;
        }
        else if (suppressDismissed)
        {
            // A fingerprint match against any dismissed proposal in the series returns that
            // dismissal, so a suggestion the author already rejected is not queued again.
            var fingerprint = LocalContinuityRules.ProposalFingerprint(proposal);
            if (ReadContinuityRecords<LocalContinuityProposal>("continuity-proposal", "series_id", proposal.SeriesId)
                .FirstOrDefault(p => p.State == "dismissed" && LocalContinuityRules.ProposalFingerprint(p) == fingerprint)
                is { } dismissed)
                return dismissed;
            // A further dismissal match found by FindDismissedAgentReference also takes precedence
            // over storing.
            if (FindDismissedAgentReference(proposal) is { } adaptedDismissal)
                return adaptedDismissal;
        }
        using var transaction = db.BeginTransaction();
        var stored = StoreContinuity(proposal, transaction);
        transaction.Commit();
        return stored;
    }

    private LocalTimelineEvent? StoreTimelineAtPosition(LocalTimelineEvent value, bool reposition,
        SqliteTransaction transaction)
    {
        // Without repositioning, SortOrder is stored as given, and other events are not
        // renumbered.
        if (!reposition) return StoreContinuity(value, transaction);
        var existing = ReadContinuityRecords<LocalTimelineEvent>("timeline-event", "series_id", value.SeriesId)
            .Where(e => e.Id != value.Id).OrderBy(e => e.SortOrder).ThenBy(e => e.Id).ToList();
        // Other events are sorted by SortOrder then Id, the value is inserted at its SortOrder
        // clamped to the list bounds, and all positions are renumbered densely from 0. For
        // example, orders [0,1,5] plus a value at 10 clamp to index 3: the event at 5 is rewritten
        // as 2 and the value is stored as 3.
        var target = Math.Clamp(value.SortOrder, 0, existing.Count);
        existing.Insert(target, value);
        LocalTimelineEvent? saved = null;
        for (var i = 0; i < existing.Count; i++)
        {
            var row = existing[i];
            if (row.Id == value.Id) saved = StoreContinuity(value with { SortOrder = i }, transaction);
            else if (row.SortOrder != i) StoreContinuity(row with { SortOrder = i }, transaction);
        }
        return saved;
    }

    private LocalBibleEntry AcceptContinuityReference(LocalContinuityProposal proposal, LocalReferenceEdit edit,
        SqliteTransaction transaction)
    {
        if (proposal.TargetId is { } targetId)
        {
            var existing = FindBible(targetId);
            // An update passes the entry's current revision as the expected revision, so the edit
            // is applied over whatever revision is stored now.
            return SaveBibleEntryCore(new LocalBibleDraft(targetId, proposal.SeriesId, proposal.Kind, edit.Title,
                edit.BodyMarkdown, edit.Aliases, existing.Revision), transaction);
        }
        // For a new reference, any existing entry of the same kind in the series whose names or
        // aliases overlap the edit blocks creation, and the author is pointed toward an update
        // instead.
        if (db.Query<BibleRow>("SELECT id Id,series_id SeriesId,entry_type EntryType,title Title,body_markdown BodyMarkdown,aliases Aliases,revision Revision FROM bible_entries WHERE series_id=@series",
                new { series = proposal.SeriesId.ToString() }, transaction).Select(r => r.Model())
            .Any(e => e.EntryType == proposal.Kind && LocalAgentRules.NamesOverlap(edit.Title, edit.Aliases, e)))
            throw new InvalidDataException("A reference with that name or alias already exists. Request an update to it.");
        ValidateTitle(edit.Title);
        // Limits are 240 characters for the title, 32000 for the body and 4000 for aliases; a null
        // body or null aliases is rejected.
        if (edit.Title.Length > 240 || edit.BodyMarkdown is null || edit.BodyMarkdown.Length > 32000
            || edit.Aliases is null || edit.Aliases.Length > 4000)
            throw new InvalidDataException("The reference edit is invalid.");
        // The new entry takes the proposal's Id and starts at revision 1, with the title trimmed.
        var entry = new LocalBibleEntry(proposal.Id, proposal.SeriesId, proposal.Kind, edit.Title.Trim(),
            edit.BodyMarkdown, edit.Aliases, 1);
        db.Execute("INSERT INTO bible_entries(id,series_id,entry_type,title,body_markdown,aliases,revision) VALUES(@id,@series,@kind,@title,@body,@aliases,1)",
            new { id = entry.Id.ToString(), series = entry.SeriesId.ToString(), kind = entry.EntryType, title = entry.Title,
                body = entry.BodyMarkdown, aliases = entry.Aliases }, transaction);
        // The outbox record uses the same transaction, so it commits or rolls back together with
        // the insert.
        ContinuityOutbox(entry.Id, 1, "bible-saved", transaction);
        return entry;
    }

    /// <summary>
    /// requireFresh false is used during staging, where a removed target is tolerated and hashes
    /// are not compared. True demands that the target still exists and that its portable hash still
    /// equals TargetHash.
    /// </summary>
    private void ValidateProposalTarget(LocalContinuityProposal proposal, bool requireFresh)
    {
        if (proposal.TargetId is not { } targetId) return;
        if (proposal.Kind == "timeline-event")
        {
            var saved = FindContinuity<LocalTimelineEvent>("timeline-event", targetId);
            if (saved == null)
            {
                if (requireFresh) throw new InvalidDataException("That event was removed. Request a fresh proposal.");
                return;
            }
            if (saved.SeriesId != proposal.SeriesId || (requireFresh && LocalContinuityRules.PortableHash(saved) != proposal.TargetHash))
                throw new InvalidDataException("That event changed or belongs to another series. Request a fresh proposal.");
            return;
        }
        var row = db.QuerySingleOrDefault<BibleRow>("SELECT id Id,series_id SeriesId,entry_type EntryType,title Title,body_markdown BodyMarkdown,aliases Aliases,revision Revision FROM bible_entries WHERE id=@id",
            new { id = targetId.ToString() });
        if (row == null)
        {
            if (requireFresh) throw new InvalidDataException("That reference was removed. Request a fresh proposal.");
            return;
        }
        var entry = row.Model();
        // A "reference-source" proposal may target a bible entry of any type; other kinds must
        // match the entry's type.
        if (entry.SeriesId != proposal.SeriesId || (proposal.Kind != "reference-source" && entry.EntryType != proposal.Kind)
            || (requireFresh && LocalContinuityRules.PortableHash(entry) != proposal.TargetHash))
            throw new InvalidDataException("That reference changed or belongs to another series. Request a fresh proposal.");
    }
}
