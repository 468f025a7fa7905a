/*
 * Partial LocalLibrary members that store author-reviewed knowledge claims and decisions, page
 * through and reconsider proposals made in agent conversations, and read and write per-book
 * publishing settings, fonts and images. Each public method runs its body through Within with the
 * caller's cancellation token, and each write happens in a SQLite transaction that is committed
 * only after all checks pass. Claims, decisions, entities and continuity proposals are typed
 * records looked up by kind strings such as "knowledge-claim". Agent proposals are read straight
 * from the JSON payload of agent_turns with SQLite json functions. Ids derived from content, such
 * as a decision id from the claim fingerprint or a reconsideration id from a SHA-256 hash, make a
 * repeated call find the earlier record instead of creating a second one.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belretor.Core.Cloud;
using Belretor.Core.Library;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary
    : ILocalLibrary, ILocalAgentLibrary, ILocalKnowledgeLibrary, ILocalProposalQueueLibrary,
      ILocalBookAnalysisLibrary, ICloudSyncLibrary, ILocalContinuityLibrary, ILocalConversationLibrary,
      IAsyncDisposable, ILocalDerivedChangeSource, ILocalAgentProposalLibrary, ILocalProposalReviewLibrary,
      ILocalSeriesGuidanceLibrary
{
    /// <summary>
    /// Saving is idempotent by id: saving again with the same id and fingerprint returns the stored
    /// claim, and a different fingerprint is refused, so stored evidence never changes. A claim is
    /// accepted only if its extraction run exists, its proof checks out against that run's chunks,
    /// and its entity belongs to the claim's series.
    /// </summary>
    public Task<LocalKnowledgeClaim> SaveKnowledgeClaimAsync(LocalKnowledgeClaim claim,
        CancellationToken ct = default) => Within(() =>
    {
        LocalKnowledgeRules.Validate(claim);
        var run = FindContinuity<LocalBookAnalysisRun>("book-analysis-run", claim.RunId)
            ?? throw new InvalidDataException("Missing historical extraction.");
        // Chunks are read for the whole book and then narrowed to this run, so chunks from other
        // analysis runs of the same book cannot serve as proof.
        var chunks = ReadContinuityRecords<LocalBookAnalysisChunk>(
            "book-analysis-chunk", "book_id", run.BookId).Where(c => c.RunId == run.Id).ToArray();
        LocalKnowledgeRules.ValidateProof(claim, run, chunks);
        KnowledgeEntity(claim.EntityId, claim.SeriesId);
        var existing = FindContinuity<LocalKnowledgeClaim>("knowledge-claim", claim.Id);
        if (existing is not null)
        {
            if (existing.Fingerprint != claim.Fingerprint)
                throw new InvalidDataException("Historical knowledge evidence is immutable.");
            return existing;
        }
        // A claim that is not yet stored must arrive at revision 0; any other revision means the
        // caller holds a record this library does not have.
        if (claim.Revision != 0) throw new InvalidDataException("Unknown knowledge revision.");
        using var tx = db.BeginTransaction();
        var stored = StoreContinuity(claim, tx);
        tx.Commit();
        return stored;
    }, ct);
    /// <summary>
    /// Records an author decision with optimistic concurrency. expectedRevision must equal the
    /// stored decision's revision, or 0 when no decision exists yet; otherwise the call fails and
    /// the caller must reload before deciding.
    /// </summary>
    public Task<LocalKnowledgeDecision> DecideKnowledgeAsync(Guid claimId, string decision,
        LocalKnowledgeAssertion? correction, string? note, long expectedRevision,
        CancellationToken ct = default) => Within(() =>
    {
        var claim = FindContinuity<LocalKnowledgeClaim>("knowledge-claim", claimId)
            ?? throw new InvalidDataException("Unknown extracted fact.");
        // The decision id is derived from the claim fingerprint, so all claims with the same
        // fingerprint share one decision record and one history.
        var id = LocalKnowledgeRules.DecisionId(claim.Fingerprint);
        var current = FindContinuity<LocalKnowledgeDecision>("knowledge-decision", id);
        if ((current?.Revision ?? 0) != expectedRevision)
            throw new InvalidDataException(
                "This author decision changed. Reopen the evidence before deciding.");
        // Each decision appends an entry with a UTC timestamp to the earlier history instead of
        // replacing it, and expectedRevision is passed through as the record's revision. For
        // example, a first decision with expectedRevision 0 yields a one-entry history.
        var next = new LocalKnowledgeDecision(id, claim.SeriesId, claimId,
            claim.Fingerprint, ((current?.History ?? [])
                .Append(new LocalKnowledgeDecisionEntry(decision, correction,
                    note, DateTimeOffset.UtcNow))).ToArray(), expectedRevision);
        LocalKnowledgeRules.Validate(next);
        // A superseded claim must be a different claim in the same series. A claim that cannot be
        // found also fails here, because its null series id never equals the claim's series.
        if (correction?.SupersedesClaimId is { } old
            && (old == claimId || FindContinuity<LocalKnowledgeClaim>("knowledge-claim", old)?.SeriesId
                != claim.SeriesId))
            throw new InvalidDataException("Choose an earlier claim from this series.");
        // Each entity named by the correction is checked against the claim's series before
        // anything is written.
        if (correction is not null)
            foreach (var entity in LocalKnowledgeRules.Entities(correction))
                KnowledgeEntity(entity, claim.SeriesId);
        using var tx = db.BeginTransaction();
        var stored = StoreContinuity(next, tx);
        tx.Commit();
        return stored;
    }, ct);
    /// <summary>
    /// Throws when the entity is unknown or belongs to another series; otherwise it returns
    /// nothing.
    /// </summary>
    private void KnowledgeEntity(Guid id, Guid series)
    {
        var entity = FindContinuity<LocalKnowledgeEntity>("knowledge-entity", id);
        if (entity is null || entity.SeriesId != series)
            throw new InvalidDataException("Knowledge identity belongs to another series or is unresolved.");
    }
    public Task<LocalAgentTurn> ReadAgentTurnAsync(Guid turnId,CancellationToken cancellationToken=default)
        =>Within(()=>FindAgentTurn(turnId),cancellationToken);
    /// <summary>
    /// Pages through the proposals stored inside agent turns of one series, with one row per
    /// element of each turn's Proposals JSON array. offset must be 0 or more and limit 1 to 50, and
    /// state and kind must come from fixed lists; the kind "lore-area" matches both place and lore
    /// entries.
    /// </summary>
    public Task<LocalAgentReferencePage> ListAgentReferenceProposalsPageAsync(Guid seriesId,
        int offset=0,int limit=20,string? state=null,Guid? bookId=null,CancellationToken cancellationToken
        =default,string? kind=null)=>Within(()=>{RequireReferenceSeries(seriesId);if(offset<0|| limit is <1 or
        >50 || state is not null and not("accepted" or"dismissed"or"pending") || kind is not null and not
        ("character"or"lore"or"lore-area"or"place"or"reference-source" or"timeline-event"))throw new
        InvalidDataException("Invalid proposal page.");if(bookId is {} seriesBook)ValidateContinuityScope(seriesId,seriesBook,null);
        // One extra row is fetched (take = limit + 1) only to learn whether a further page exists.
        // Ordering by creation time, then turn id, then proposal id keeps pages stable when
        // timestamps tie.
        var rows=db.Query<AgentProposalRow>("SELECT t.id TurnId,t.book_id BookId,t.chapter_id ChapterId,t.created_at CreatedAt,\n" +
            "    json_extract(t.payload,'$.Context.ChapterTitle') ChapterTitle,p.value Proposal\n"+
            "FROM agent_turns t JOIN books b ON b.id=t.book_id JOIN json_each(t.payload,'$.Proposals') p\n"+
            "WHERE b.series_id=@series AND (@book IS NULL OR t.book_id=@book)\n"+
            "    AND (@state IS NULL OR json_extract(p.value,'$.State')=@state)\n"+
            "    AND (@kind IS NULL OR json_extract(p.value,'$.EntryType')=@kind\n"+
            "        OR @kind='lore-area' AND json_extract(p.value,'$.EntryType') IN ('place','lore'))\n"+
                "ORDER BY t.created_at DESC,t.id,json_extract(p.value,'$.Id') LIMIT @take OFFSET @offset",
            new{series=seriesId.ToString(),book=bookId?.ToString(),state,kind,take=limit+1,offset}).ToArray();
        var items=rows.Take(limit).Select(row=>new LocalAgentReferenceSummary(Guid.Parse(row.TurnId),seriesId,
            Guid.Parse(row.BookId),Guid.Parse(row.ChapterId),row.ChapterTitle,DateTimeOffset.Parse(row.CreatedAt),
            JsonSerializer.Deserialize<LocalReferenceProposal>(row.Proposal)??throw new
            InvalidDataException("The stored proposal is unreadable."))).ToArray();
        // The next offset is offset + limit only when the extra row came back. For example, offset
        // 20 and limit 20 with 21 rows returned gives 20 items and a next offset of 40; 15 rows
        // gives null.
        return new LocalAgentReferencePage(items,rows.Length>limit?offset+limit:null);},cancellationToken);
    /// <summary>
    /// Uses the same paging contract as the agent proposal list, but over stored
    /// continuity-proposal records filtered by the JSON State and Kind fields, newest CreatedAt
    /// first; "lore-area" is rejected here.
    /// </summary>
    public Task<LocalContinuityProposalPage>ListContinuityProposalsPageAsync(Guid seriesId,int offset=0,int
        limit=20,string? state=null,Guid? bookId=null,string? kind=null,CancellationToken cancellationToken=default)
    =>Within(()=>{RequireReferenceSeries(seriesId);if(offset<0||limit is <1 or>50||state is not null and not
        ("accepted" or"dismissed" or"pending")||kind is not null and not
        ("character" or"lore" or"place" or "reference-source" or"timeline-event"))throw new InvalidDataException
        ("Invalid proposal page.");if(bookId is {} seriesBook)ValidateContinuityScope(seriesId,seriesBook,null);
        var rows=db.Query<string>("SELECT payload FROM continuity_records WHERE kind='continuity-proposal' AND series_id=@series\n"+
            "  AND (@state IS NULL OR json_extract(payload,'$.State')=@state)\n"+
            "  AND (@book IS NULL OR book_id=@book)\n"+
            "  AND (@type IS NULL OR json_extract(payload,'$.Kind')=@type)\n"+
            "ORDER BY json_extract(payload,'$.CreatedAt') DESC,id LIMIT @take OFFSET @offset",
            new{series=seriesId.ToString(),state,book=bookId?.ToString(),type=kind,take=limit+1,offset}).ToArray();
        var items=rows.Take(limit).Select(ReadContinuity<LocalContinuityProposal>).ToArray();
        return new LocalContinuityProposalPage(items,rows.Length>limit?offset+limit:null);},cancellationToken);
    /// <summary>
    /// Returns the continuity proposals raised by up to 100 agent turns, oldest first. Guid.Empty
    /// is rejected, and an empty list returns an empty result without querying.
    /// </summary>
    public Task<IReadOnlyList<LocalContinuityProposal>>ListRequestContinuityProposalsAsync(Guid seriesId,
        IReadOnlyList<Guid>turnIds,CancellationToken cancellationToken=default)=>Within(()=>{RequireReferenceSeries(seriesId);
        if(turnIds.Count>100||turnIds.Any(id=>id==Guid.Empty))throw new InvalidDataException("Invalid proposal requests.");
        if(turnIds.Count==0)return Array.Empty<LocalContinuityProposal>()as IReadOnlyList<LocalContinuityProposal>;
        // A proposal matches when its RequestId starts with a turn id in 32-digit "N" form and has
        // ':' at position 33. RequestIds of other shapes, such as those starting "legacy:" or
        // "author-reconsider:", never match.
        return db.Query<string>("SELECT payload FROM continuity_records WHERE kind='continuity-proposal' AND series_id=@series\n"+
            "  AND substr(json_extract(payload,'$.RequestId'),1,32) IN @requests\n"+
            "  AND substr(json_extract(payload,'$.RequestId'),33,1)=':'\nORDER BY json_extract(payload,'$.CreatedAt'),id",
            new{series=seriesId.ToString(),requests=turnIds.Select(id=>id.ToString("N")).ToArray()
            }).Select(ReadContinuity<LocalContinuityProposal>).ToArray();},cancellationToken);
    /// <summary>
    /// Turns a proposal the author dismissed in an agent conversation back into a pending
    /// continuity proposal. It needs the turn's original passage context and, for a proposal that
    /// targeted an existing entry, the saved target snapshot.
    /// </summary>
    public Task<LocalContinuityProposal>ReconsiderAgentReferenceAsync(Guid turnId,Guid proposalId,CancellationToken
        cancellationToken=default)=>Within(()=>{var turn=FindAgentTurn(turnId);var proposal=turn.Proposals.SingleOrDefault
        (p=>p.Id==proposalId)??throw new InvalidDataException("That proposal is not in this conversation.");
        if(proposal.State!="dismissed")throw new InvalidDataException("Only a denied proposal can be reconsidered.");
        var context=turn.Context??throw new InvalidDataException("This proposal needs its original passage source.");
        var candidate=AgentReferenceView(turn,proposal)?? throw new InvalidDataException(
        "This older proposal has no original reference snapshot. Request a fresh proposal before reconsidering.");
        // The id is a hash of the turn and proposal ids, so reconsidering the same proposal twice
        // returns the first staged record instead of a duplicate.
        var id=ReconsiderationId("legacy:"+turnId.ToString("N"),proposalId);
        var existing=FindContinuity<LocalContinuityProposal>("continuity-proposal",id);if(existing is not null)return existing;
        // The chapter's saved body, book and series must equal the context the proposal was made
        // from, so any edit to the chapter since then blocks reconsideration.
        var current=ReadCurrent(context.ChapterId.ToString());if(current.BodyMarkdown!=context.Body||current.BookId!=
        context.BookId||current.SeriesId!=context.SeriesId)throw new InvalidDataException(
        "The original source does not match the saved chapter. Save that exact source or request a fresh proposal before reconsidering.");
        // The copy restarts at revision 0 as pending with no accepted entry, and its RequestId
        // marks it as raised by the author rather than by a turn.
        var next=candidate with{Id=id,State="pending",AcceptedId=null,Revision=0,RequestId="author-reconsider:"+proposalId.ToString("N")};
        return StageContinuityProposalCore(next,false,true);},cancellationToken);
    /// <summary>
    /// Returns null when the turn has no passage context; otherwise the source hash is the hash of
    /// the context body.
    /// </summary>
    LocalContinuityProposal?AgentReferenceView(LocalAgentTurn turn,LocalReferenceProposal proposal)
    {var context=turn.Context;return context is null?null:ReferenceView(proposal,context.SeriesId,context.BookId,
        context.ChapterId,LibraryFiles.Hash(context.Body),turn.Id,turn.CreatedAt,turn.Question);}
    /// <summary>
    /// Builds a continuity-proposal view of an agent proposal with a "legacy:" request id from the
    /// turn id and revision 0. It returns null when the proposal targets an entry but has no
    /// snapshot; with no target, the target hash is null and the snapshot is an empty string.
    /// </summary>
    LocalContinuityProposal?ReferenceView(LocalReferenceProposal proposal,Guid series,Guid book,Guid chapter,
    string sourceHash,Guid turnId,DateTimeOffset createdAt,string question)
    {var target=proposal.TargetSnapshot;if(proposal.TargetId.HasValue&&target is null)return null;
    return new LocalContinuityProposal(proposal.Id,series,
    book,chapter,proposal.EntryType,
    proposal.Title,proposal.BodyMarkdown,proposal.Aliases,proposal.Quote,sourceHash,proposal.TargetId,
    target is null?null:LocalContinuityRules.PortableHash(target),proposal.State,proposal.AcceptedEntryId,
    "legacy:"+turnId.ToString("N"),createdAt,0){RequestText=question,TargetSnapshot=target is null?"":
    JsonSerializer.Serialize(target)};}
    /// <summary>
    /// Looks for an earlier dismissed agent proposal equal to the candidate, only for character,
    /// place and lore candidates that have a chapter and book. It first recovers the exact passage
    /// text: the saved body when its content hash equals the candidate's source hash, else the
    /// first stored revision whose text hashes to it; with no match it returns null.
    /// </summary>
    LocalContinuityProposal?FindDismissedAgentReference(LocalContinuityProposal candidate)
    {if(candidate.Kind is not ("character"or"place"or"lore")||candidate.ChapterId is not {}
        chapter||candidate.BookId is not {} sourceBook)return null;var saved=ReadCurrent(chapter.ToString());var current=saved.ContentHash
        ==candidate.SourceHash?saved.BodyMarkdown:db.Query<string>("SELECT body_markdown FROM chapter_revisions WHERE chapter_id=@chapter",
        new{chapter=chapter.ToString()}).FirstOrDefault(text=>LibraryFiles.Hash(text)==candidate.SourceHash);if(current is null)return null;
        // Dismissed proposals are matched on chapter and on the series, book and full body stored
        // in the turn context, oldest first. Views that come back null are skipped, and the first
        // view whose fingerprint equals the candidate's is returned; a stored proposal that cannot
        // be deserialized throws.
        var targetFingerprint=LocalContinuityRules.ProposalFingerprint(candidate);var denials=
        db.Query<AgentDenialRow>("SELECT t.id TurnId,t.created_at CreatedAt,json_extract(t.payload,'$.Question') Question,p.value Proposal\n"+
        "FROM agent_turns t JOIN json_each(t.payload,'$.Proposals') p\n"+
        "WHERE t.chapter_id=@chapter AND json_extract(t.payload,'$.Context.SeriesId')=@series\n"+
        "    AND json_extract(t.payload,'$.Context.BookId')=@book AND json_extract(t.payload,'$.Context.Body')=@body\n"+
        "    AND json_extract(p.value,'$.State')='dismissed' ORDER BY t.created_at,t.id",new{chapter=chapter.ToString(),
        series=candidate.SeriesId.ToString(),book=sourceBook.ToString(),body=current}).Select(row=>new{turn=row,
        view=ReferenceView(JsonSerializer.Deserialize<LocalReferenceProposal>(row.Proposal)
        ??throw new InvalidDataException("The stored proposal is unreadable."),candidate.SeriesId,
        sourceBook,chapter,candidate.SourceHash!,Guid.Parse(row.TurnId),DateTimeOffset.Parse(row.CreatedAt),row.Question)});
        return denials.Where(x=>x.view is not null)
        .FirstOrDefault(x=>LocalContinuityRules.ProposalFingerprint(x.view!)==targetFingerprint)?.view;}
    /// <summary>
    /// The Guid is the first 16 bytes of a SHA-256 over a fixed prefix, the kind and the proposal
    /// id, so the same inputs always give the same id.
    /// </summary>
    static Guid ReconsiderationId(string kind,Guid proposalId)=>new(SHA256.HashData(Encoding.UTF8.GetBytes(
        "belretor-author-reconsider:"+kind+":"+proposalId.ToString("N"))).AsSpan(0,16));
    /// <summary>
    /// Each publishing call looks up the book with FindPublishingBook before it touches settings,
    /// fonts or images.
    /// </summary>
    public Task<LocalPublishingSettings>ReadPublishingSettingsAsync(Guid bookId,CancellationToken cancellationToken=default)
        =>Within(()=>{FindPublishingBook(bookId);return ReadPublishingSettings(bookId);},cancellationToken);
    /// <summary>
    /// Settings are validated before Within is called, so an exception from validation reaches the
    /// caller straight from this call and not through the returned task.
    /// </summary>
    public Task SavePublishingSettingsAsync(Guid bookId,LocalPublishingSettings settings,CancellationToken cancellationToken=default)
    {ValidatePublishingSettings(settings);return Within(()=>{FindPublishingBook(bookId);
        using var tx=db.BeginTransaction();StorePublishingSettings(bookId,settings,tx);tx.Commit();return true;},cancellationToken);}
    public Task<IReadOnlyList<LocalPublishingFont>>ReadPublishingFontsAsync(Guid bookId,CancellationToken cancellationToken=default)
        =>Within(()=>{FindPublishingBook(bookId);return ReadPublishingFonts(bookId);},cancellationToken);
    /// <summary>
    /// The font returned by validation is what gets checked against the asset limits and stored.
    /// The font and its "publishing_font_saved" outbox entry share one transaction, so either both
    /// are written or neither is.
    /// </summary>
    public Task SavePublishingFontAsync(Guid bookId,LocalPublishingFont font,CancellationToken cancellationToken=default)
    {var captured=ValidatePublishingFont(font);return Within(()=>{FindPublishingBook(bookId);
        CheckPublishingAssetLimits(bookId,captured.FileName,captured.Bytes.Length,true);
        using var tx=db.BeginTransaction();StorePublishingFont(bookId,captured,tx);
        PublishingOutbox(bookId,"publishing_font_saved",tx,1);tx.Commit();return true;},cancellationToken);}
    public Task<IReadOnlyList<LocalPublishingImage>>ReadPublishingImagesAsync(Guid bookId,CancellationToken cancellationToken=default)
        =>Within(()=>{FindPublishingBook(bookId);return ReadPublishingImages(bookId);},cancellationToken);
    /// <summary>
    /// Removing a font that is not stored commits an empty transaction and writes no outbox entry.
    /// When the row exists, its format version must pass RequirePublishingVersion before the row is
    /// deleted and a "publishing_font_removed" outbox entry is added in the same transaction.
    /// </summary>
    public Task RemovePublishingFontAsync(Guid bookId,string fileName,CancellationToken cancellationToken=default)
    {ArgumentException.ThrowIfNullOrWhiteSpace(fileName);return Within(()=>{FindPublishingBook(bookId);
        using var tx=db.BeginTransaction();var key=new{id=bookId.ToString(),fileName};
        // The version is read inside the transaction, so the check and the delete see the same
        // row.
        var version=db.ExecuteScalar<int?>("SELECT format_version FROM publishing_fonts WHERE book_id=@id AND file_name=@fileName",
            key,transaction:tx);
        if(version.HasValue){RequirePublishingVersion(version.Value);
            db.Execute("DELETE FROM publishing_fonts WHERE book_id=@id AND file_name=@fileName",key,transaction:tx);
            PublishingOutbox(bookId,"publishing_font_removed",tx,1);}
        tx.Commit();return true;},cancellationToken);}
}
