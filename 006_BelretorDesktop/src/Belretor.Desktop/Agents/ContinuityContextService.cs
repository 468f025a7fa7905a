/*
 * Builds the author-scoped continuity context that goes with an agent writing request.
 * CaptureAsync imports a series and turns the resulting grant into a validated
 * ContinuitySearchScope. The listing methods then filter library entities, claims, bible entries,
 * timeline events, reference sources and analysis findings through that scope and through
 * projection by the eligibility and inputs services. PrepareAsync ties these together: it checks
 * the request against current chapter hashes, narrows the scope to any selection, and serializes a
 * size-capped JSON context. The listing methods call RequireCurrentAsync on entry, and all of them
 * except AllowsSummaryAsync call it again before returning, so the grant must stay current for the
 * whole operation.
 */
using Belretor.Core.Library;
using System.Text.Json.Nodes;
using System.Text.Json;
using Belretor.Desktop.Continuity;
namespace Belretor.Desktop.Agents;
/// <summary>
/// The library must also implement ILocalKnowledgeLibrary and ILocalBookAnalysisLibrary, or
/// construction fails. When search is null, PrepareAsync reports retrieval as "unavailable" and
/// sends no hits.
/// </summary>
public sealed class ContinuityContextService(ILocalLibrary library, ContinuitySearchService? search = null)
{
    /// <summary>
    /// Field initializers run in textual order, so these two checks throw InvalidDataException
    /// before the direct casts below could fail with InvalidCastException.
    /// </summary>
    private readonly ILocalKnowledgeLibrary knowledge = library as ILocalKnowledgeLibrary ?? throw new InvalidDataException("Continuity knowledge is unavailable in this library.");
    private readonly ILocalBookAnalysisLibrary analysis = library as ILocalBookAnalysisLibrary ?? throw new InvalidDataException("Continuity analysis is unavailable in this library.");
    private readonly ContinuityKnowledgeService eligibility = new(library, (ILocalKnowledgeLibrary)library, (ILocalBookAnalysisLibrary)library);
    private readonly ContinuityInputEligibility inputs = new(library, (ILocalKnowledgeLibrary)library, (ILocalBookAnalysisLibrary)library);
    /// <summary>
    /// Imports the series before capturing the grant, so the grant is taken after the import has
    /// completed. The lens, book and chapter lists are then validated against that grant.
    /// </summary>
    public async Task<ContinuitySearchScope> CaptureAsync(Guid series, IReadOnlyList<Guid>? books = null, IReadOnlyList<Guid>? chapters = null, LocalKnowledgeLens? lens = null, CancellationToken ct = default)
    {
        await eligibility.ImportAsync(series, ct);
        var grant = await eligibility.CaptureAsync(series, lens, ct);
        return await ContinuitySearchScope.ValidateAsync(library, grant, books, chapters, true, ct);
    }
    /// <summary>
    /// Uses no lens and empty book and chapter lists, and passes the extra trailing flag to
    /// ValidateAsync.
    /// </summary>
    public async Task<ContinuitySearchScope> CaptureMetadataAsync(Guid series, CancellationToken ct = default)
    {
        await eligibility.ImportAsync(series, ct);
        var grant = await eligibility.CaptureAsync(series, null, ct);
        return await ContinuitySearchScope.ValidateAsync(library, grant, [], [], true, ct, true);
    }
    /// <summary>
    /// The grant freshness check runs first, and membership validation runs only if it passes.
    /// Either failure stops the caller with an exception.
    /// </summary>
    public async Task RequireCurrentAsync(ContinuitySearchScope scope, CancellationToken ct = default)
    {
        if (!await eligibility.IsCurrentAsync(scope.Grant, ct)) throw new InvalidDataException("Context changed. Choose your context again before sending.");
        await scope.ValidateMembershipAsync(library, ct);
    }
    /// <summary>
    /// A point-of-view lens or a reading cutoff counts as narrowed. ReferenceSourcesAsync and
    /// FindingsCoreAsync then return nothing, AllowsSummaryAsync returns false, and PrepareAsync
    /// uses neutral titles and sends no history.
    /// </summary>
    public bool Narrowed(ContinuitySearchScope scope) => scope.Grant.Lens.HasPov || scope.Grant.Lens.CutoffBookId != null;
    /// <summary>
    /// A chapter passes only if it is in the scope's chapter set and the grant has a source for it
    /// whose book is also in scope. A chapter that is listed in scope but whose source sits in an
    /// excluded book is refused.
    /// </summary>
    public bool Allows(ContinuitySearchScope scope, Guid chapter) => scope.ChapterIds.Contains(chapter) && scope.Grant.Sources.Any(s => s.ChapterId == chapter && scope.BookIds.Contains(s.BookId));
    public async Task<IReadOnlyList<LocalKnowledgeProjection>> EntityEvidenceAsync(ContinuitySearchScope scope, Guid id, CancellationToken ct = default)
    {
        await RequireCurrentAsync(scope, ct);
        var entities = await knowledge.ListKnowledgeEntitiesAsync(scope.Grant.SeriesId, ct);
        // Matching either Id or ReferenceId lets a bible entry id find its knowledge entity as
        // well as an entity id.
        var matches = entities.Where(e => e.Id == id || e.ReferenceId == id).Select(e => e.Id).ToHashSet();
        if (matches.Count == 0) return [];
        var claims = await knowledge.ListKnowledgeClaimsAsync(scope.Grant.SeriesId, ct);
        // The cap of 100 applies after filtering, and projection may drop more, so the result can
        // be shorter than 100.
        var ids = claims.Where(c => matches.Contains(c.EntityId) && scope.AllowsEvidence(c.Evidence)).Select(c => c.Id).Take(100).ToArray();
        var projections = await (await inputs.CaptureAsync(scope, ct)).ProjectClaimsAsync(ids);
        await RequireCurrentAsync(scope, ct);
        return [.. projections.Values];
    }
    /// <summary>
    /// Returns an entry unchanged when an author record projects for it. Otherwise the entry is
    /// returned as a neutral source-grounded copy built from its projected claims. Entries with
    /// neither are dropped.
    /// </summary>
    public async Task<IReadOnlyList<LocalBibleEntry>> ReferencesAsync(ContinuitySearchScope scope, CancellationToken ct = default)
    {
        await RequireCurrentAsync(scope, ct);
        var result = new List<LocalBibleEntry>();
        if (!scope.IncludeSeriesReferences) return result;
        var entries = await library.ListBibleEntriesAsync(scope.Grant.SeriesId, ct);
        var authorRecords = new Dictionary<string, LocalKnowledgeProjection>();
        // Author records are projected only when no passage ranges apply, in batches of 2000 ids.
        // Under passage restrictions, only the claim-derived copies can appear.
        if (!scope.HasPassageRestrictions)
            foreach (var batch in entries.Chunk(2000))
                foreach (var pair in await eligibility.ProjectAuthorRecordsAsync(scope.Grant, [.. batch.Select(e => e.Id)], [], ct)) authorRecords[pair.Key] = pair.Value;
        // Entities without a ReferenceId are left out, so their claims never feed any entry.
        var entities = (await knowledge.ListKnowledgeEntitiesAsync(scope.Grant.SeriesId, ct)).Where(e => e.ReferenceId != null).ToDictionary(e => e.Id, e => e.ReferenceId!.Value);
        var claims = (await knowledge.ListKnowledgeClaimsAsync(scope.Grant.SeriesId, ct)).Where(c => entities.ContainsKey(c.EntityId) && scope.AllowsEvidence(c.Evidence)).ToArray();
        var projections = await (await inputs.CaptureAsync(scope, ct)).ProjectClaimsAsync([.. claims.Select(c => c.Id)]);
        var facts = new Dictionary<Guid, List<string>>();
        // Facts are grouped by the referenced bible entry id, and only claims that survived
        // projection contribute text.
        foreach (var claim in claims) if (projections.TryGetValue(claim.Id, out var projection)) { var entry = entities[claim.EntityId]; if (!facts.TryGetValue(entry, out var list)) facts[entry] = list = []; list.Add(projection.Text); }
        // Author records take precedence. A claim-derived body joins up to 16 distinct claim texts
        // with newlines and is clipped to 24000 characters; aliases are cleared and the title is
        // made generic.
        foreach (var entry in entries)
            if (authorRecords.ContainsKey("reference/" + entry.Id)) result.Add(entry);
            else if (facts.TryGetValue(entry.Id, out var values)) result.Add(entry with { Title = entry.EntryType == "character" ? "Source-grounded character" : "Source-grounded reference", Aliases = "", BodyMarkdown = Clip(string.Join("\n", values.Distinct().Take(16)), 24000) });
        await RequireCurrentAsync(scope, ct);
        return result;
    }
    public async Task<IReadOnlyList<LocalTimelineEvent>> EventsAsync(ContinuitySearchScope scope, CancellationToken ct = default)
    {
        await RequireCurrentAsync(scope, ct);
        var result = new List<LocalTimelineEvent>();
        // Returns nothing under passage restrictions or when the library has no continuity
        // support. An event with no book or chapter skips those checks but still has to project,
        // and each event is projected with its own awaited call.
        if (!scope.HasPassageRestrictions && library is ILocalContinuityLibrary continuity)
            foreach (var entry in await continuity.ListTimelineEventsAsync(scope.Grant.SeriesId, ct))
                if ((entry.BookId == null || scope.BookIds.Contains(entry.BookId.Value)) && (entry.ChapterId == null || Allows(scope, entry.ChapterId.Value)) && await eligibility.ProjectEventAsync(scope.Grant, entry.Id, ct) != null) result.Add(entry);
        await RequireCurrentAsync(scope, ct);
        return result;
    }
    public async Task<IReadOnlyList<LocalReferenceSource>> ReferenceSourcesAsync(ContinuitySearchScope scope, CancellationToken ct = default)
    {
        await RequireCurrentAsync(scope, ct);
        // Reference sources are withheld whenever the scope is narrowed or restricted to passages.
        if (Narrowed(scope) || scope.HasPassageRestrictions || library is not ILocalContinuityLibrary continuity) return [];
        var result = new List<LocalReferenceSource>();
        var links = await continuity.ListReferenceSourcesAsync(scope.Grant.SeriesId, ct);
        var permitted = new HashSet<Guid>();
        foreach (var ids in links.Select(link => link.EntryId).Distinct().Chunk(2000))
            foreach (var pair in await eligibility.ProjectAuthorRecordsAsync(scope.Grant, ids, [], ct)) permitted.Add(Guid.Parse(pair.Key["reference/".Length..]));
        // Once any author decision is rejected or corrected, links created by accepted
        // "reference-source" proposals are excluded. Their AcceptedId is treated as the link id.
        var unprovenGeneratedLinks = (await knowledge.ListKnowledgeDecisionsAsync(scope.Grant.SeriesId, ct))
            .Any(d => d.Current.Decision is "rejected" or "corrected")
            ? (await continuity.ListContinuityProposalsAsync(scope.Grant.SeriesId, ct)).Where(p => p.State == "accepted" && p.Kind == "reference-source").Select(p => p.AcceptedId!.Value).ToHashSet()
            : [];
        // A link also needs a chapter whose grant source hash equals the link's SourceHash. A link
        // recorded against older chapter text is therefore dropped.
        var candidates = links.Where(link => permitted.Contains(link.EntryId) && scope.BookIds.Contains(link.BookId) && !unprovenGeneratedLinks.Contains(link.Id) && link.ChapterId is { } chapter && Allows(scope, chapter) && scope.Grant.Sources.Any(s => s.ChapterId == chapter && s.Hash == link.SourceHash)).ToArray();
        var sourceBodies = new Dictionary<Guid, LocalChapter>();
        // Each distinct chapter body is read once and shared by every link that quotes it.
        foreach (var chapter in candidates.Select(c => c.ChapterId!.Value).Distinct()) sourceBodies[chapter] = await library.ReadChapterAsync(chapter, ct);
        foreach (var batch in candidates.Chunk(2000))
        {
            // The evidence offset is the first ordinal match of the quote in the current body. If
            // the quote is not found, IndexOf returns -1 and Max turns it into 0.
            var batchResult = await eligibility.ProjectBatchAsync(scope.Grant, [], [.. batch.Select(link => new LocalKnowledgeCandidate("reference", link.Note, new[] { new LocalAnalysisEvidence(Guid.Empty, link.ChapterId!.Value, link.SourceHash, Math.Max(0, sourceBodies[link.ChapterId!.Value].BodyMarkdown.IndexOf(link.Quote, StringComparison.Ordinal)), link.Quote) }, []))], ct);
            // Relies on batchResult.Candidates lining up index by index with the batch. A null
            // entry means that link did not project.
            for (var i = 0; i < batch.Length; i++) if (batchResult.Candidates[i] != null) result.Add(batch[i]);
        }
        await RequireCurrentAsync(scope, ct);
        return result;
    }
    /// <summary>
    /// Each dependency maps a chapter id to the hash the summary was built from, and every one must
    /// be allowed and match the grant's hash. An empty dependency map passes that test. Any
    /// rejected or corrected author decision still blocks the summary.
    /// </summary>
    public async Task<bool> AllowsSummaryAsync(ContinuitySearchScope scope, IReadOnlyDictionary<Guid, string> dependencies, CancellationToken ct = default)
    {
        await RequireCurrentAsync(scope, ct);
        return !Narrowed(scope) && !scope.HasPassageRestrictions && dependencies.All(d => Allows(scope, d.Key) && scope.Grant.Sources.Any(s => s.ChapterId == d.Key && s.Hash == d.Value))
            && !(await knowledge.ListKnowledgeDecisionsAsync(scope.Grant.SeriesId, ct)).Any(d => d.Current.Decision is "rejected" or "corrected");
    }
    // Callers may narrow display, but never bypass grant, source, or current-hash validation.
    public Task<IReadOnlyList<ContinuityFindingProjection>> FindingsAsync(ContinuitySearchScope scope, CancellationToken ct = default) => FindingsCoreAsync(scope, null, ct);
    /// <summary>
    /// With selected null, this returns up to 100 findings. With selected set, only that finding id
    /// is considered and at most one is returned. The walk goes book, then analysis run, then
    /// complete chunk.
    /// </summary>
    private async Task<IReadOnlyList<ContinuityFindingProjection>> FindingsCoreAsync(ContinuitySearchScope scope, Guid? selected, CancellationToken ct)
    {
        await RequireCurrentAsync(scope, ct);
        var result = new List<ContinuityFindingProjection>();
        if (Narrowed(scope)) return result;
        var inputScope = await inputs.CaptureAsync(scope, ct);
        foreach (var book in scope.BookIds)
        {
            var decisions = (await analysis.ListReviewDecisionsAsync(book, ct)).ToDictionary(d => d.Fingerprint);
            foreach (var run in await analysis.ListBookAnalysisRunsAsync(book, ct))
            {
                // The chunk map for the whole run is passed to AllowsChunkAsync along with the
                // chunk being checked.
                var chunks = (await analysis.ListBookAnalysisChunksAsync(run.Id, ct)).ToDictionary(c => c.Id);
                foreach (var chunk in chunks.Values.Where(c => c.State == "complete"))
                {
                    var findings = chunk.Findings.Where(f => selected == null || f.Id == selected).ToArray();
                    // A chunk with no matching finding is skipped before the chunk check and
                    // projection are attempted.
                    if (findings.Length == 0 || !await inputScope.AllowsChunkAsync(chunk, chunks)) continue;
                    // Each candidate is the finding's title and explanation joined by a newline,
                    // grounded in the finding's own evidence.
                    var candidates = findings.Select(f => new LocalKnowledgeCandidate("summary", f.Title + "\n" + f.Explanation, f.Evidence, [])).ToArray();
                    var projections = await eligibility.ProjectBatchAsync(scope.Grant, [], candidates, ct);
                    for (var i = 0; i < findings.Length; i++)
                    {
                        var projection = projections.Candidates[i];
                        // A finding needs a non-null projection and must also pass the scope's own
                        // check on that projection.
                        if (projection == null || !scope.Allows(projection)) continue;
                        // The review decision is looked up by fingerprint. A finding without one
                        // is reported as "open" with an empty note and no decision id.
                        var finding = findings[i]; var fp = LocalBookAnalysisRules.FindingFingerprint(book, finding); var decision = decisions.GetValueOrDefault(fp);
                        result.Add(new ContinuityFindingProjection(finding.Id, finding.Category, finding.Title, finding.Explanation, finding.Evidence, finding.EntityIds, decision?.Decision ?? "open", decision?.Note ?? "", decision?.Id, fp));
                    }
                }
            }
        }
        await RequireCurrentAsync(scope, ct);
        // DistinctBy keeps the first occurrence of a finding id across runs, and the cap is
        // applied after deduplication.
        return [.. result.DistinctBy(f => f.Id).Take(selected == null ? 100 : 1)];
    }
    /// <summary>
    /// Revalidates a request, possibly one this method returned earlier, and then, unless
    /// ContextPrepared is set, builds its context JSON. A scope carried on the request is reused
    /// instead of being captured again.
    /// </summary>
    public async Task<AgentWritingRequest> PrepareAsync(AgentWritingRequest request, IReadOnlyList<LocalAgentTurn>? history = null, Guid? targetId = null, CancellationToken ct = default)
    {
        var declared = request.Scope ?? throw new InvalidDataException("Choose an author context before sending.");
        // SourceHashes written by an earlier call (see the final with-expression) must still name
        // allowed chapters whose content hash has not changed.
        foreach (var (id, hash) in request.SourceHashes)
        {
            if (!request.AllowedChapterIds.Contains(id)) throw new InvalidDataException("The chapter changed after the request was prepared. Send a fresh request.");
            var current = await library.ReadChapterAsync(id, ct);
            if (current.ContentHash != hash) throw new InvalidDataException("The chapter changed after the request was prepared. Send a fresh request.");
        }
        // For books, AllowedBookIds is used when it is non-empty, then the declared BookId, and
        // otherwise null is passed. Chapters follow the same fallback, with ChapterId in place of
        // BookId.
        var scope = request.ContextScope ?? await CaptureAsync(declared.SeriesId, !request.AllowedBookIds.Any() ? declared.BookId is { } book ? [book] : null : request.AllowedBookIds, !request.AllowedChapterIds.Any() ? request.ChapterId is { } chapter ? [chapter] : null : request.AllowedChapterIds, null, ct);
        // Because && binds tighter than ||, the book membership test applies only when the
        // declared scope names a book.
        if (declared.LibraryId != library.Info.Id || declared.SeriesId != scope.Grant.SeriesId || declared.BookId is { } scopedBook && !scope.BookIds.Contains(scopedBook)) throw new InvalidDataException("Context differs from the author scope.");
        await RequireCurrentAsync(scope, ct);
        // A non-empty selection narrows the scope to that chapter and one range of SelectionStart
        // and SelectionLength. A zero-length selection leaves the scope unchanged.
        if (request.ChapterId is { } chapterFilter && request.SelectionLength > 0)
            scope = scope.Intersect(scope.BookIds, [chapterFilter], [new(chapterFilter, request.SelectionStart, request.SelectionLength)]);
        if (request.ChapterId is { } sourceId)
        {
            if (!Allows(scope, sourceId)) throw new InvalidDataException("This draft lies outside your context cutoff. Choose a permitted passage or change the context.");
            var current = await library.ReadChapterAsync(sourceId, ct);
            // Allows has already guaranteed that the grant has a source for this chapter.
            if (scope.Grant.Sources.Single(s => s.ChapterId == sourceId).Hash != current.ContentHash)
                throw new InvalidDataException("The source changed. Choose your context again.");
            // An unsaved draft, whose body differs from the stored chapter, is refused under a
            // point of view or cutoff.
            if (request.Body != current.BodyMarkdown && Narrowed(scope)) throw new InvalidDataException("Save this draft before using a point of view or reading cutoff.");
            // A source that merely exists within a character's horizon is not necessarily that
            // character's head.
            if (scope.Grant.Lens.HasPov && !request.ExplicitDraftInput)
            {
                // Under a point of view without explicit draft input, the draft is either
                // rejected, when a replacement is required, or stripped. Stripping clears the
                // chapter, body and selection, disables continuation, and widens the declared
                // scope to the chapter's book.
                if (request.RequireReplacement) throw new InvalidDataException("Choose a passage explicitly to inspect a draft under character point of view.");
                request = request with { ChapterId = null, ChapterTitle = "", Body = "", SelectionStart = 0, SelectionLength = 0, AllowContinuation = false, Scope = new(declared.LibraryId, declared.SeriesId, "book", current.BookId) };
            }
        }
        // An already prepared request returns here after revalidation and keeps its existing
        // context.
        if (request.ContextPrepared) return request;
        var references = await ReferencesAsync(scope, ct);
        LocalBibleEntry? referenceContext = null;
        if (request.ReferenceContextId is { } referenceId)
        {
            referenceContext = references.SingleOrDefault(r => r.Id == referenceId) ?? throw new InvalidDataException("This reference is unavailable under the selected context.");
            // Ordering by a boolean puts the chosen reference first, because true sorts after
            // false and the order is descending.
            references = references.OrderByDescending(r => r.Id == referenceId).ToArray();
        }
        ContinuityFindingProjection? findingContext = null;
        if (request.FindingContextId is { } findingId)
            findingContext = (await FindingsCoreAsync(scope, findingId, ct)).SingleOrDefault(f => f.Id == findingId) ?? throw new InvalidDataException("This finding is unavailable under the selected context.");
        LocalBibleEntry? target = null;
        if (targetId is { } selected)
        {
            // The target must both project under the grant and exist as a bible entry in the
            // series.
            var targetProjection = await eligibility.ProjectReferenceAsync(scope.Grant, selected, ct);
            target = (await library.ListBibleEntriesAsync(scope.Grant.SeriesId, ct)).SingleOrDefault(e => e.Id == selected);
            if (targetProjection == null || target == null) throw new InvalidDataException("The chosen reference is unavailable under this context. Change the context or edit its notes manually.");
        }
        var claims = (await knowledge.ListKnowledgeClaimsAsync(scope.Grant.SeriesId, ct)).Where(c => scope.AllowsEvidence(c.Evidence)).Select(c => c.Id).Take(100).ToArray();
        var projections = await (await inputs.CaptureAsync(scope, ct)).ProjectClaimsAsync(claims);
        // With a selection, every evidence quote must lie in the selected chapter and inside the
        // range. For start 100 and length 50, a 30-character quote at offset 120 ends at 150 and
        // is kept; a 31-character quote is excluded. Using long avoids int overflow in the sums.
        bool IncludedProjection(LocalKnowledgeProjection p) => !request.ChapterId.HasValue || request.SelectionLength == 0 || p.Evidence.All(e => e.ChapterId == request.ChapterId && e.Offset >= request.SelectionStart && (long)e.Offset + e.Quote.Length <= (long)request.SelectionStart + request.SelectionLength);
        var visible = projections.Values.Where(IncludedProjection).Take(16).ToArray();
        ContinuitySearchResult? searchResult = search == null ? null : await search.SearchAsync(scope, request.Question, 5, ct);
        var books = (await library.ListBooksAsync(ct)).Where(b => scope.BookIds.Contains(b.Id)).ToArray();
        var chapters = new List<LocalChapterSummary>();
        // Only chapters that pass Allows and have a grant source are listed, and these become
        // AllowedChapterIds.
        foreach (var b in books) chapters.AddRange((await library.ListChaptersAsync(b.Id, ct)).Where(c => Allows(scope, c.Id) && scope.Grant.Sources.Any(s => s.ChapterId == c.Id)));
        // Bounded anchors are replaced by author-selected source titles under a cutoff.
        var narrowed = Narrowed(scope);
        // The identity hash covers the scope, grant sources, titles, selection and a hash of the
        // draft body. It is null when the scope is narrowed, so no history reply can match it.
        var turnIdentityHash = narrowed ? null : LocalBookAnalysisRules.Hash(JsonSerializer.Serialize(new { series = scope.Grant.SeriesId, grant = scope.Grant.ContextFingerprint, sources = scope.Grant.Sources, books = scope.BookIds.Order(), chapters = scope.ChapterIds.Order(), includeSeriesReferences = scope.IncludeSeriesReferences, ranges = scope.PassageRanges, bookTitles = books.Select(b => new { id = b.Id, title = b.Title }), chapterTitles = chapters.Select(c => new { id = c.Id, title = c.Title }), chapter = request.ChapterId, body = request.ChapterId.HasValue ? LocalBookAnalysisRules.Hash(request.Body) : null, selectionStart = request.SelectionStart, selectionLength = request.SelectionLength }));
        // A reference attachment takes precedence over a finding. The body is clipped to 1200
        // characters and the whole serialized object is hashed.
        var supplemental = referenceContext != null
            ? new LocalAgentContextAttachment("reference", referenceContext.Id, referenceContext.Title, Clip(referenceContext.BodyMarkdown, 1200), LocalBookAnalysisRules.Hash(JsonSerializer.Serialize(referenceContext)))
            : findingContext != null ? new LocalAgentContextAttachment("finding", findingContext.Id, findingContext.Title, Clip(findingContext.Explanation, 1200), LocalBookAnalysisRules.Hash(JsonSerializer.Serialize(findingContext))) : null;
        // Folding the attachment into the identity means a reply prepared with a different
        // attachment no longer matches.
        if (supplemental != null)
            turnIdentityHash = LocalBookAnalysisRules.Hash(JsonSerializer.Serialize(new { turn = turnIdentityHash, context = scope.Grant.ContextFingerprint, attachment = supplemental }));
        var decisions = await knowledge.ListKnowledgeDecisionsAsync(scope.Grant.SeriesId, ct);
        var authorEdited = decisions.Any(d => d.Current.Decision is "rejected" or "corrected");
        var historyItems = new List<object>();
        if (!narrowed)
            foreach (var reply in (history ?? Array.Empty<LocalAgentTurn>()).Where(t => t.State == "complete" && t.EffectiveScope.SeriesId == declared.SeriesId).TakeLast(6))
            {
                // A body attachment is meaningful only within its complete prior input identity.
                if (reply.AttachedContext != null && reply.InputFingerprint != turnIdentityHash) continue;
                // A reply with no passage context is reused only on an exact identity match in the
                // same conversation, library and declared effective scope.
                if (reply.Context == null)
                {
                    if (turnIdentityHash != null && reply.InputFingerprint == turnIdentityHash && request.ConversationId is { } conversation && reply.ConversationId == conversation && reply.EffectiveScope.LibraryId == library.Info.Id && reply.EffectiveScope == declared)
                        historyItems.Add(new { question = Clip(reply.Question, 1000), answer = Clip(reply.Reply, 2000) });
                    continue;
                }
                // Once the author has rejected or corrected anything, replies that have passage
                // context also need the same identity and conversation.
                if (authorEdited && (reply.InputFingerprint != turnIdentityHash || request.ConversationId == null || reply.ConversationId != request.ConversationId)) continue;
                if (reply.Context.LibraryId != library.Info.Id || !Allows(scope, reply.Context.ChapterId)) continue;
                // When the request names a chapter, the reply must concern the same chapter and
                // body. With a selection, the reply's passage must also fall within it.
                if (request.ChapterId is { } requestedChapter && (reply.Context.ChapterId != requestedChapter || reply.Context.Body != request.Body || request.SelectionLength > 0 && (reply.Context.Start < request.SelectionStart || (long)reply.Context.Start + reply.Context.Length > (long)request.SelectionStart + request.SelectionLength))) continue;
                var current = await library.ReadChapterAsync(reply.Context.ChapterId, ct);
                // The stored body must equal the current chapter, and the passage must be at most
                // 2000 characters.
                if (current.BodyMarkdown != reply.Context.Body || reply.Context.Passage.Length > 2000) continue;
                // The reply is re-grounded on the current content hash and projected as a
                // "history" candidate, so it is kept only if it still passes.
                var ev = new LocalAnalysisEvidence(Guid.Empty, reply.Context.ChapterId, current.ContentHash, reply.Context.Start, reply.Context.Passage);
                if ((await eligibility.ProjectAsync(scope.Grant, new LocalKnowledgeCandidate("history", reply.Reply, new[] { ev }, []), ct)) != null)
                    historyItems.Add(new { question = Clip(reply.Question, 1000), answer = Clip(reply.Reply, 2000) });
            }
        var existing = new { schema = "effective-source-boundary-v1", titles = narrowed ? "neutral" : "author-scope-titles", books = scope.BookIds, chapters = scope.ChapterIds, ranges = scope.PassageRanges.Select(r => new { r.ChapterId, r.Offset, r.Length }) };
        var pov = new { hasPov = scope.Grant.Lens.HasPov, hasCutoff = scope.Grant.Lens.CutoffBookId != null };
        // Lists are capped at 100, and titles become generic placeholders when narrowed.
        var scopedBooks = books.Take(100).Select(b => new { id = b.Id, title = narrowed ? "Book" : b.Title });
        var scopedChapters = chapters.Take(100).Select(c => new { id = c.Id, bookId = c.BookId, title = narrowed ? "Chapter" : c.Title });
        var targetPayload = target == null ? null : new { id = target.Id, type = target.EntryType, title = target.Title, aliases = target.Aliases, body = target.BodyMarkdown };
        // Up to 8 references other than the target are sent, with bodies clipped to 1200
        // characters.
        var projectedRecords = references.Where(r => targetId == null || r.Id != targetId).Take(8).Select(r => new { id = r.Id, type = r.EntryType, title = r.Title, aliases = r.Aliases, body = Clip(r.BodyMarkdown, 1200) });
        var resultStatus = searchResult?.Status ?? "unavailable";
        var resultMode = searchResult?.Mode ?? "unavailable";
        var projectedHits = searchResult == null ? Array.Empty<object>() : searchResult.Hits.Where(h => IncludedProjection(h.Projection)).Select(h => ModelProjection(scope, h.Projection));
        // Each list is trimmed by serialized length: claims and retrieval results to 8000 each,
        // history to 9000.
        var contextJson = JsonSerializer.Serialize(new { source = existing, pov, books = scopedBooks, chapters = scopedChapters, selectedTarget = targetPayload, supplementalReferences = projectedRecords, claims = Budget(visible.Select(p => ModelProjection(scope, p)), 8000), retrieval = new { mode = resultMode, state = resultStatus, results = Budget(projectedHits, 8000), notBookCoverage = "Supporting evidence only; never complete book coverage." }, history = Budget(historyItems, 9000) });
        if (referenceContext != null || findingContext != null)
        {
            // The selected reference id and finding are added by re-parsing the JSON, because the
            // anonymous payload has a fixed shape.
            var root = JsonNode.Parse(contextJson)!;
            if (referenceContext != null) root["selectedReferenceId"] = referenceContext.Id;
            if (findingContext != null) root["selectedFinding"] = JsonSerializer.SerializeToNode(findingContext);
            contextJson = root.ToJsonString();
        }
        // The limit counts characters of the final JSON string.
        if (contextJson.Length > 48000) throw new InvalidDataException("Supporting context is too large. Choose a smaller context.");
        // Never send stale source text.
        await RequireCurrentAsync(scope, ct);
        // The returned request carries the scope, the identity, the attachment and a
        // ValidateContext closure bound to this scope. Its SourceHashes are limited to the listed
        // chapters, which is what the next call checks.
        return request with { ContextScope = scope, ContextPrepared = true, InputFingerprint = turnIdentityHash, CapturedAttachment = supplemental, ValidateContext = token => RequireCurrentAsync(scope, token), ContextJson = contextJson, ChapterTitle = narrowed ? "Author-selected draft" : request.ChapterTitle, AllowedBookIds = Array.AsReadOnly(scope.BookIds.ToArray()), AllowedChapterIds = Array.AsReadOnly(chapters.Select(c => c.Id).ToArray()), SourceHashes = scope.Grant.Sources.Where(s => chapters.Any(c => c.Id == s.ChapterId)).ToDictionary(s => s.ChapterId, s => s.Hash) };
    }
    /// <summary>
    /// Without a point of view, the projection is returned as it is. With one, each evidence item
    /// keeps its location and quote length but not the quoted text.
    /// </summary>
    public static object ModelProjection(ContinuitySearchScope scope, LocalKnowledgeProjection p)
    {
        if (!scope.Grant.Lens.HasPov) return p;
        return new { text = p.Text, truth = p.Truth, claimIds = p.ClaimIds, authorCorrected = p.AuthorCorrected, authorDecision = p.AuthorDecision, evidence = p.Evidence.Select(e => new { chunkId = e.ChunkId, chapterId = e.ChapterId, sourceHash = e.SourceHash, offset = e.Offset, length = e.Quote.Length }) };
    }
    /// <summary>
    /// Items that do not fit are skipped, but later smaller items can still be added, and order is
    /// preserved. For a maximum of 100 and sizes 60, 50 and 30, the 60 is kept, the 50 is skipped
    /// (total 110), and the 30 is kept (total 90).
    /// </summary>
    static object[] Budget(IEnumerable<object> values, int maximum)
    {
        var result = new List<object>(); var used = 0;
        foreach (var value in values) { var bytes = JsonSerializer.Serialize(value).Length; if (used + bytes > maximum) continue; used += bytes; result.Add(value); }
        return result.ToArray();
    }
    /// <summary>
    /// Cuts to at most max UTF-16 units, stepping back one unit so a surrogate pair is not split.
    /// "a😀" has length 3; with max 2, s[1] is a high surrogate, so the result is "a".
    /// </summary>
    static string Clip(string s, int max)
    {
        var n = Math.Min(max, s.Length);
        if (n < s.Length && n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
        return s[..n];
    }
}
