/*
 * Maps SQLite rows for chapter revisions and saved passages into library models, applies an
 * author's edit or removal of a Pulse analysis point, and reads agent conversation turns one page
 * at a time. The point edit overlays stored decisions onto the run's points and checks both the
 * run revision and the decision revision before anything is written. It then saves the decision
 * and the updated run in one transaction. Turn pages walk backwards through a (created_at, id)
 * cursor.
 */
using Dapper;
using Belretor.Core.Cloud;
using Belretor.Core.Library;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary : ILocalAgentLibrary, ILocalBookAnalysisLibrary, ICloudSyncLibrary, ILocalContinuityLibrary, ILocalConversationLibrary, ILocalLibrary, IAsyncDisposable, ILocalDerivedChangeSource, ILocalKnowledgeLibrary, ILocalProposalQueueLibrary, ILocalAgentProposalLibrary, ILocalProposalReviewLibrary, ILocalSeriesGuidanceLibrary
{
    private sealed partial class RevisionRow
    {
        /// <summary>
        /// Throws if Id or ChapterId is not GUID text or CreatedAt cannot be parsed; the date is
        /// parsed with the invariant culture.
        /// </summary>
        public LocalChapterRevision Model()=>new(Guid.Parse(Id),Guid.Parse(ChapterId),Revision,Title,BodyMarkdown,Source,DateTimeOffset.Parse(CreatedAt,CultureInfo.InvariantCulture));
        public string Id { get; set; } = "";
        public string ChapterId { get; set; } = "";
        public string Title { get; set; } = "";
        public string BodyMarkdown { get; set; } = "";
        public string Source { get; set; } = "";
        public string CreatedAt { get; set; } = "";
    }
    private sealed class SavedPassageRow
    {
        public long SourceRevision { get; set; }
        public int StartOffset { get; set; }
        /// <summary>
        /// Arguments follow the model's constructor order, with the same GUID and invariant-culture
        /// date parsing as revisions.
        /// </summary>
        public LocalSavedPassage Model()=>new(Guid.Parse(Id),Guid.Parse(BookId),Guid.Parse(SourceChapterId),SourceChapterTitle,SourceRevision,SourceContentHash,StartOffset,BodyMarkdown,DateTimeOffset.Parse(CreatedAt,CultureInfo.InvariantCulture));
        public string Id { get; set; } = "";
        public string BookId { get; set; } = "";
        public string SourceChapterId { get; set; } = "";
        public string SourceChapterTitle { get; set; } = "";
        public string SourceContentHash { get; set; } = "";
        public string BodyMarkdown { get; set; } = "";
        public string CreatedAt { get; set; } = "";
    }
    private LocalPulseRun EditPulsePointCore(Guid runId,long expectedRunRevision,Guid pointId,LocalPulsePoint? replacement,long expectedDecisionRevision)
    {
        // The caller's expected run revision must match, and a run still in the running state
        // cannot be edited.
        var analysis=FindContinuity<LocalPulseRun>("pulse-run",runId)??throw new InvalidDataException("Unknown Pulse run.");if(analysis.Revision!=expectedRunRevision||analysis.State=="running")throw new InvalidDataException("This analysis changed. Reopen it before editing points.");
        var overlaid=LocalContinuityAnalysisRules.Overlay(analysis.Points,ReadContinuityRecords<LocalPulseDecision>("pulse-decision","book_id",analysis.BookId));
        // Removing a point that is absent after the overlay is an error, but a replacement for an
        // absent id is added as a new point.
        var previous=overlaid.SingleOrDefault(p=>p.Id==pointId);if(previous is null&&replacement is null)throw new InvalidDataException("That point was already removed.");
        // A replacement always keeps pointId and is marked as an author point.
        var point=replacement is null?previous!:replacement with{Id=pointId,Source="author"};
        // If chapter, word offset, source hash and evidence are unchanged, the anchor is not
        // rechecked against the chapter. Otherwise the hash must match the current chapter and the
        // offset may not exceed its count of non-space runs; for a body of "a b c", offset 3
        // passes and 4 fails.
        if(replacement is not null){var sameAnchor=previous is not null&&previous.ChapterId==point.ChapterId&&previous.OffsetWords==point.OffsetWords&&previous.SourceHash==point.SourceHash&&Same(previous.Evidence,point.Evidence);ValidateContinuityScope(analysis.SeriesId,analysis.BookId,sameAnchor?null:point.ChapterId);if(!sameAnchor){var chapter=ReadCurrent(point.ChapterId.ToString());if(point.SourceHash!=chapter.ContentHash)throw new InvalidDataException("The point source changed. Choose its current source position explicitly.");if(point.OffsetWords>Regex.Matches(chapter.BodyMarkdown,@"\S+").Count)throw new InvalidDataException("The point is outside its chapter.");}}
        // Reusing the linked decision's fingerprint, or else fingerprinting the previous point,
        // keeps the decision id stable across repeated edits of the same point.
        var fingerprint=(previous?.DecisionId is {} id?FindContinuity<LocalPulseDecision>("pulse-decision",id)?.Fingerprint:null)??LocalContinuityAnalysisRules.PointFingerprint(previous??point);var did=LocalBookAnalysisRules.StableId("pulse-decision:"+analysis.BookId+":"+fingerprint);var existingDecision=FindContinuity<LocalPulseDecision>("pulse-decision",did);
        // An expected revision of 0 means no decision has been stored yet.
        if((existingDecision?.Revision??0)!=expectedDecisionRevision)throw new InvalidDataException("Your interpretation changed in another view or computer. Reopen it before deciding; nothing was overwritten.");
        // Appends a "remove" or "set" history entry, and a replaced point moves to the end of the
        // list. Both records commit together, and the stored run is returned.
        point=point with{DecisionId=did};var decision=new LocalPulseDecision(did,analysis.SeriesId,analysis.BookId,fingerprint,(existingDecision?.History??[]).Append(new(replacement is null?"remove":"set",point,DateTimeOffset.UtcNow)).ToArray(),existingDecision?.Revision??0);LocalContinuityAnalysisRules.Validate(decision);var next=analysis with{Points=replacement is null?overlaid.Where(p=>p.Id!=pointId).ToArray():overlaid.Where(p=>p.Id!=pointId).Append(point).ToArray()};LocalContinuityRules.Validate(next);using var tx=db.BeginTransaction();StoreContinuity(decision,tx);var stored=StoreContinuity(next,tx);tx.Commit();return stored;
    }
    private LocalAgentTurnPage ReadAgentTurnPage(Guid conversationId,LocalAgentTurnCursor? before,int limit)
    {
        // limit must be 1 to 20, and a cursor needs a non-empty id and a non-default time.
        if(limit<1||limit>20||before is not null&&(before.Id==Guid.Empty||before.CreatedAt==default))throw new InvalidDataException("The conversation page cursor or limit is invalid.");
        if(FindContinuity<LocalAgentConversation>("chat-thread",conversationId) is null)throw new InvalidDataException("That conversation is not in this library.");
        // Selects turns strictly older than the cursor, with ties broken by id, newest first. It
        // fetches limit+1 rows and shows running turns as interrupted.
        var turns=db.Query<string>("SELECT payload FROM agent_turns WHERE conversation_id=@conversation\nAND (@timestamp IS NULL OR created_at<@timestamp OR (created_at=@timestamp AND id<@beforeId))\nORDER BY created_at DESC,id DESC LIMIT @count",new{conversation=conversationId.ToString(),timestamp=before?.CreatedAt.ToUniversalTime().ToString("O"),beforeId=before?.Id.ToString(),count=limit+1}).Select(ReadAgentTurn).Select(t=>t.State=="running"?t with{State="interrupted"}:t).ToArray();
        var page=turns.Take(limit).Reverse().ToArray();
        // With limit 20 and 21 rows, 20 are returned oldest first, and the cursor points at the
        // oldest one shown. If no extra row was fetched, the cursor is null.
        return new LocalAgentTurnPage(page,turns.Length>limit?new LocalAgentTurnCursor(page[0].CreatedAt,page[0].Id):null);
    }
}
