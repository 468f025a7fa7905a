/*
 * Stores agent turns as JSON payloads in the agent_turns table and records the author's decisions
 * on the proposals inside them. Each public method runs its work through Within, and every write
 * goes through StoreAgentTurn inside a transaction that commits only after all checks pass. Saving
 * validates the turn and its scope, freezes the request fields once a turn exists, checks that
 * linked reports and proposal targets belong to the same book or series, and drops proposals that
 * match earlier dismissals. The decision methods move a single pending item to accepted or
 * dismissed, and repeating the same decision writes nothing. Accepting a reference also checks
 * that the source passage is unchanged, then creates or updates a bible entry and records where it
 * came from.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Belretor.Core.Library;
using Belretor.Core.Cloud;
using Microsoft.Data.Sqlite;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary : ILocalAgentLibrary, ILocalBookAnalysisLibrary, ICloudSyncLibrary,
    ILocalContinuityLibrary, ILocalConversationLibrary, ILocalLibrary, IAsyncDisposable,
    ILocalDerivedChangeSource, ILocalKnowledgeLibrary, ILocalProposalQueueLibrary,
    ILocalAgentProposalLibrary, ILocalProposalReviewLibrary, ILocalSeriesGuidanceLibrary
{
    /// <summary>
    /// The cover limit is 15 × 1024 × 1024 = 15,728,640 bytes.
    /// </summary>
    public const int MaximumCoverBytes = 15 * 1024 * 1024;
    private const string CloudJournal = "cloud-apply.json";
    private readonly LibraryFiles files;
    private readonly SqliteConnection db;
    private readonly FileStream writerLock;
    private bool disposed;
    /// <summary>
    /// The column aliases match property names so Dapper can map each row by name, and the join to
    /// books supplies the series id, which chapters do not hold.
    /// </summary>
    private const string ChapterSelect =
        "SELECT c.id Id,c.book_id BookId,b.series_id SeriesId,c.title Title,c.sort_order SortOrder,\n" +
        "       c.revision Revision,c.content_hash ContentHash,c.word_count WordCount\n" +
        "FROM chapters c JOIN books b ON b.id=c.book_id";
    private const int PublishingVersion = 1;
    /// <summary>
    /// These limits are 20,971,520 bytes for a font and 104,857,600 bytes for an asset.
    /// </summary>
    public const int MaximumPublishingFontBytes = 20 * 1024 * 1024;
    public const int MaximumPublishingAssetBytes = 100 * 1024 * 1024;

    /// <summary>
    /// Only a complete turn's pending manuscript proposal can be decided. Sending the same decision
    /// again returns without writing. Switching an already accepted proposal to dismissed throws,
    /// because it is no longer pending.
    /// </summary>
    public Task DecideManuscriptProposalAsync(
        Guid turnId,
        bool accepted,
        CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            var turn = FindAgentTurn(turnId);
            var proposal = turn.ManuscriptProposal;
            var state = accepted ? "accepted" : "dismissed";
            if (turn.State != "complete" || proposal is null)
                throw new InvalidDataException("This manuscript proposal is not available.");
            if (proposal.State == state)
                return true;
            if (proposal.State != "pending")
                throw new InvalidDataException("This manuscript proposal is no longer pending.");
            // If StoreAgentTurn throws, the transaction is disposed without Commit, so the stored
            // payload stays as it was.
            using var transaction = db.BeginTransaction();
            StoreAgentTurn(
                turn with { ManuscriptProposal = proposal with { State = state } },
                transaction);
            transaction.Commit();
            return true;
        }, cancellationToken);

    /// <summary>
    /// The edit is looked up before the turn state is checked. A turn with no ChapterEdits gets the
    /// same "not available" error as a missing id, and SingleOrDefault throws if two edits share
    /// the id.
    /// </summary>
    public Task DecideChapterEditAsync(
        Guid turnId,
        Guid proposalId,
        bool accepted,
        CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            var turn = FindAgentTurn(turnId);
            var edit = turn.ChapterEdits?.SingleOrDefault(edit => edit.Id == proposalId)
                ?? throw new InvalidDataException("This chapter preview is not available.");
            var state = accepted ? "accepted" : "dismissed";
            if (turn.State != "complete") throw new InvalidDataException("This chapter preview is not available.");
            if (edit.State == state) return true;
            if (edit.State != "pending") throw new InvalidDataException("This chapter preview is no longer pending.");
            using var transaction = db.BeginTransaction();
            // Only the edit with the matching id gets the new state. The other edits keep their
            // own states, including pending ones.
            StoreAgentTurn(
                turn with
                {
                    ChapterEdits = turn.ChapterEdits.Select(edit =>
                        edit.Id == proposalId ? edit with { State = state } : edit).ToArray()
                },
                transaction);
            transaction.Commit();
            return true;
        }, cancellationToken);

    /// <summary>
    /// Turns come back ordered by created_at, with id breaking ties. A turn stored as running is
    /// reported as interrupted, but its stored payload is not rewritten. One unreadable row makes
    /// ReadAgentTurn throw, so the whole list fails.
    /// </summary>
    public Task<IReadOnlyList<LocalAgentTurn>> ListAgentTurnsAsync(
        Guid bookId,
        CancellationToken cancellationToken = default) =>
        Within<IReadOnlyList<LocalAgentTurn>>(() => db.Query<string>(
            "SELECT payload FROM agent_turns WHERE book_id=@book ORDER BY created_at,id",
            new { book = bookId.ToString() }).Select(ReadAgentTurn)
            .Select(t => t.State == "running" ? t with { State = "interrupted" } : t).ToArray(),
            cancellationToken);

    public Task SaveAgentTurnAsync(
        LocalAgentTurn turn,
        CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            LocalAgentRules.Validate(turn);
            var scope = turn.EffectiveScope;
            ValidateConversationScope(scope);
            // The library and series must match the conversation exactly. The book is compared
            // only when the conversation has one, so a series-wide conversation accepts a turn for
            // any book in that series.
            if (turn.ConversationId is { } conversationId)
            {
                var conversation = FindContinuity<LocalAgentConversation>(
                    "chat-thread", conversationId)
                    ?? throw new InvalidDataException("That conversation is not in this library.");
                if (conversation.Scope.LibraryId != scope.LibraryId ||
                    conversation.Scope.SeriesId != scope.SeriesId ||
                    (conversation.Scope.BookId is { } conversationBook &&
                     scope.BookId != conversationBook))
                    throw new InvalidDataException(
                        "The request belongs to another conversation scope.");
            }
            // Re-saving an existing id is allowed only while the stored turn is still running, and
            // only if the request fields and CreatedAt are unchanged. This keeps the question and
            // source of a stored response fixed.
            var existing = db.ExecuteScalar<string>(
                "SELECT payload FROM agent_turns WHERE id=@id", new { id = turn.Id.ToString() });
            if (existing is not null)
            {
                var previous = ReadAgentTurn(existing);
                if (previous.InputFingerprint != turn.InputFingerprint ||
                    previous.AttachedContext != turn.AttachedContext ||
                    previous.Context != turn.Context || previous.Scope != turn.Scope ||
                    previous.ConversationId != turn.ConversationId ||
                    previous.Action != turn.Action ||
                    previous.Question != turn.Question ||
                    previous.CreatedAt != turn.CreatedAt)
                    throw new InvalidDataException(
                        "A request's source and question cannot change after sending.");
                if (previous.State != "running")
                    throw new InvalidDataException(
                        "This response has already been stored. Start a new request to retry.");
                // Except keeps the previous links that are missing from the new turn. Any such
                // link fails the save, but new links may be added.
                if ((previous.ReportLinks ?? Array.Empty<LocalAgentReportLink>()).Except(
                    turn.ReportLinks ?? Array.Empty<LocalAgentReportLink>()).Any())
                    throw new InvalidDataException(
                        "A saved report link cannot disappear from its response.");
            }
            // Links without a RunId are skipped. A review link must point at a review run of the
            // same book and series. A pulse link must point at a pulse run of the same book and
            // series. If the run is not found, or the kind is neither review nor pulse, both
            // lookups stay null and the link passes.
            foreach (var link in turn.ReportLinks ?? Array.Empty<LocalAgentReportLink>())
            {
                if (link.RunId is not { } runId)
                    continue;
                var review = link.Kind == "review"
                    ? FindContinuity<LocalBookAnalysisRun>("book-analysis-run", runId)
                    : null;
                var pulse = link.Kind == "pulse"
                    ? FindContinuity<LocalPulseRun>("pulse-run", runId)
                    : null;
                if (review is not null &&
                    (review.BookId != scope.BookId || review.SeriesId != scope.SeriesId ||
                     review.Kind != "review") ||
                    pulse is not null &&
                    (pulse.BookId != scope.BookId || pulse.SeriesId != scope.SeriesId))
                    throw new InvalidDataException(
                        "The report belongs to another book or analysis kind.");
            }
            // Incoming proposals must all be pending and have no accepted entry. State changes
            // happen only through the accept, dismiss and decide methods, which check the stored
            // state first.
            if (turn.Proposals.Any(p => p.State != "pending" || p.AcceptedEntryId is not null))
                throw new InvalidDataException(
                    "Reference acceptance must use the explicit acceptance action.");
            var manuscriptProposal = turn.ManuscriptProposal;
            if (manuscriptProposal is not null && manuscriptProposal.State != "pending")
                throw new InvalidDataException(
                    "Manuscript decisions must use the explicit decision action.");
            if (turn.ChapterEdits?.Any(edit => edit.State != "pending") == true)
                throw new InvalidDataException(
                    "Chapter edit decisions must use the explicit decision action.");
            // Only proposals with a target are checked. If the target is not found, the save
            // passes. If it is found, it must be in the turn's series and have the proposal's
            // entry type.
            foreach (var proposal in turn.Proposals.Where(p => p.TargetId is not null))
            {
                var target = db.QuerySingleOrDefault<BibleRow>(
                    "SELECT id Id,series_id SeriesId,entry_type EntryType,title Title,body_markdown BodyMarkdown,aliases Aliases,revision Revision FROM bible_entries WHERE id=@id",
                    new { id = proposal.TargetId!.Value.ToString() })?.Model();
                if (target is not null &&
                    (target.SeriesId != turn.EffectiveScope.SeriesId ||
                     target.EntryType != proposal.EntryType))
                    throw new InvalidDataException(
                        "The proposed reference target belongs to another series or kind.");
            }
            // Proposals that match a denial are dropped silently rather than rejected. For
            // example, suppose an earlier turn on the same chapter, series and exact body text
            // dismissed a proposal, and SameReferenceProposal finds the new one equal to it; the
            // new one is then filtered out. A passage that differs by even one character is not
            // matched.
            var context = turn.Context;
            if (context is not null && turn.Proposals.Count > 0)
            {
                // A denial only matches this exact passage.
                var deniedRows = db.Query<string>(
                    """
                    SELECT p.value FROM agent_turns t JOIN json_each(t.payload,'$.Proposals') p
                    WHERE t.chapter_id=@chapter AND json_extract(t.payload,'$.Context.SeriesId')=@series
                        AND json_extract(t.payload,'$.Context.Body')=@body AND json_extract(p.value,'$.State')='dismissed'
                    """, new { chapter = context.ChapterId.ToString(), series = context.SeriesId.ToString(), body = context.Body });
                var denied = deniedRows.Select(
                    json => JsonSerializer.Deserialize<LocalReferenceProposal>(json)!).ToArray();
                // Dismissed continuity proposals for the series are reduced to ordinal
                // fingerprints. An agent proposal is also dropped when its continuity view has one
                // of those fingerprints. Proposals with no continuity view skip this check.
                var canonicalDenials = ReadContinuityRecords<LocalContinuityProposal>(
                        "continuity-proposal", "series_id", context.SeriesId)
                    .Where(proposal => proposal.State == "dismissed")
                    .Select(LocalContinuityRules.ProposalFingerprint)
                    .ToHashSet(StringComparer.Ordinal);
                // The filter lambda reads this copy, so it always sees the turn as received, not
                // the variable being reassigned.
                var referenceTurn = turn;
                turn = turn with
                {
                    Proposals = turn.Proposals.Where(
                        p => !denied.Any(d => SameReferenceProposal(d, p)) &&
                            (AgentReferenceView(referenceTurn, p) is not { } continuity ||
                            !canonicalDenials.Contains(
                                LocalContinuityRules.ProposalFingerprint(continuity))))
                        .ToArray()
                };
            }
            // The filtered turn is what gets stored. Dropped proposals leave no trace in the
            // payload.
            using var transaction = db.BeginTransaction();
            StoreAgentTurn(turn, transaction);
            transaction.Commit();
            return true;
        }, cancellationToken);

    /// <summary>
    /// Accepting again returns the entry already linked to the proposal. If the proposal id is
    /// missing, Single throws InvalidOperationException rather than InvalidDataException.
    /// </summary>
    public Task<LocalBibleEntry> AcceptAgentReferenceAsync(
        Guid turnId,
        Guid proposalId,
        LocalReferenceEdit edit,
        CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            var turn = FindAgentTurn(turnId);
            var proposal = turn.Proposals.Single(p => p.Id == proposalId);
            if (proposal.State == "accepted")
                return FindBible(proposal.AcceptedEntryId!.Value);
            if (turn.State != "complete" || proposal.State != "pending")
                throw new InvalidDataException("This proposal is no longer pending.");
            var source = turn.Context ??
                throw new InvalidDataException("This proposal needs a passage source.");
            // The chapter's current body, series and book must still equal what the turn captured
            // as its context. Otherwise the quote and content hash below would describe a passage
            // that no longer exists.
            var current = ReadCurrent(source.ChapterId.ToString());
            if (current.BodyMarkdown != turn.Context.Body ||
                current.SeriesId != turn.Context.SeriesId ||
                current.BookId != turn.Context.BookId)
                throw new InvalidDataException(
                    "The source draft changed. Select the passage again and request a fresh proposal.");
            var current_entries = db.Query<BibleRow>(
                "SELECT id Id,series_id SeriesId,entry_type EntryType,title Title,body_markdown BodyMarkdown,aliases Aliases,revision Revision FROM bible_entries WHERE series_id=@series",
                new { series = turn.Context.SeriesId.ToString() }).Select(x => x.Model()).ToArray();
            // A new reference is refused when any entry of the same type in the series overlaps
            // the author's edited title or aliases, as NamesOverlap decides.
            if (proposal.TargetId is null && current_entries.Any(e =>
                    e.EntryType == proposal.EntryType &&
                    LocalAgentRules.NamesOverlap(edit.Title, edit.Aliases, e)))
                throw new InvalidDataException(
                    "A reference with that name or alias already exists. Choose Update and select the existing reference.");
            // If the proposal has a snapshot, the target is checked by content; otherwise it is
            // checked by revision. On success the target's current revision is used. For example,
            // with expected revision 3, a target now at 5 whose content still equals the snapshot
            // is accepted and saved against revision 5.
            long revision = proposal.ExpectedRevision;
            if (proposal.TargetId is { } targetId)
            {
                var target = FindBible(targetId);
                var unchanged = proposal.TargetSnapshot is { } snapshot
                    ? LocalAgentRules.SameReferenceContent(target, snapshot)
                    : target.Revision == proposal.ExpectedRevision;
                if (target.SeriesId != turn.EffectiveScope.SeriesId || !unchanged ||
                    target.EntryType != proposal.EntryType)
                    throw new InvalidDataException(
                        "This reference changed. Request a fresh update before accepting.");
                revision = target.Revision;
            }
            using var transaction = db.BeginTransaction();
            // A new reference goes through AcceptContinuityReference, using a pending continuity
            // proposal built from this turn that reuses the proposal id and the current content
            // hash. An update goes through SaveBibleEntryCore with the target id. Both use the
            // author's edit.
            var entry = proposal.TargetId is null
                ? AcceptContinuityReference(new LocalContinuityProposal(
                    proposal.Id, turn.Context.SeriesId, turn.Context.BookId,
                    turn.Context.ChapterId, proposal.EntryType, proposal.Title,
                    proposal.BodyMarkdown, proposal.Aliases, proposal.Quote,
                    current.ContentHash, null, null, "pending", null,
                    turn.Id.ToString(), turn.CreatedAt, 0), edit, transaction)
                : SaveBibleEntryCore(new LocalBibleDraft(proposal.TargetId, turn.Context.SeriesId,
                    proposal.EntryType, edit.Title, edit.BodyMarkdown, edit.Aliases, revision), transaction);
            // The source record ties the proposal id to the saved entry, the chapter and the
            // content hash that was just verified. It is written in the same transaction as the
            // entry.
            StoreContinuity(new LocalReferenceSource(proposal.Id, turn.Context.SeriesId,
                entry.Id, turn.Context.BookId, turn.Context.ChapterId, "",
                proposal.Quote, current.ContentHash, 0), transaction);
            // The stored proposal takes the author's edited title, body and aliases, not the
            // agent's wording, together with the accepted state and the entry id.
            StoreAgentTurn(turn with
            {
                Proposals = turn.Proposals.Select(p => p.Id == proposalId
                    ? p with
                    {
                        Title = edit.Title, BodyMarkdown = edit.BodyMarkdown, Aliases = edit.Aliases,
                        State = "accepted", AcceptedEntryId = entry.Id
                    } : p).ToArray()
            }, transaction);
            transaction.Commit();
            return entry;
        }, cancellationToken);

    /// <summary>
    /// Dismissing again returns without writing. A proposal that is already accepted cannot be
    /// dismissed. Unlike accepting, this does not check the turn's state.
    /// </summary>
    public Task DismissAgentReferenceAsync(
        Guid turnId,
        Guid proposalId,
        CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            var turn = FindAgentTurn(turnId);
            var proposal = turn.Proposals.SingleOrDefault(p => p.Id == proposalId)
                ?? throw new InvalidDataException("That proposal is not in this conversation.");
            if (proposal.State == "dismissed")
                return true;
            if (proposal.State != "pending")
                throw new InvalidDataException(
                    "This proposal already has a different author decision.");
            using var transaction = db.BeginTransaction();
            StoreAgentTurn(turn with
            {
                Proposals = turn.Proposals.Select(p =>
                    p.Id == proposalId ? p with { State = "dismissed" } : p).ToArray()
            }, transaction);
            transaction.Commit();
            return true;
        }, cancellationToken);

    /// <summary>
    /// A missing row and a deleted entry both surface as InvalidDataException. Model converts the
    /// raw row into the entry record.
    /// </summary>
    private LocalBibleEntry FindBible(Guid id) =>
        db.QuerySingleOrDefault<BibleRow>(
            "SELECT id Id,series_id SeriesId,entry_type EntryType,title Title,body_markdown BodyMarkdown,aliases Aliases,revision Revision FROM bible_entries WHERE id=@id",
            new { id = id.ToString() })?.Model() ??
        throw new InvalidDataException("That reference no longer exists.");

    /// <summary>
    /// A turn id with no row throws before any deserialization happens.
    /// </summary>
    private LocalAgentTurn FindAgentTurn(Guid id) =>
        ReadAgentTurn(db.ExecuteScalar<string>(
            "SELECT payload FROM agent_turns WHERE id=@id", new { id = id.ToString() }) ??
            throw new InvalidDataException("That conversation is not in this library."));

    /// <summary>
    /// A null result from deserialization is turned into a JsonException, so both a null payload
    /// and malformed JSON surface as the same InvalidDataException, with the cause kept as the
    /// inner exception.
    /// </summary>
    private static LocalAgentTurn ReadAgentTurn(string payload)
    {
        try
        {
            var turn = JsonSerializer.Deserialize<LocalAgentTurn>(payload) ??
                throw new JsonException();
            LocalAgentRules.Validate(turn);
            return turn;
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("The stored conversation is unreadable.", e);
        }
    }
}
