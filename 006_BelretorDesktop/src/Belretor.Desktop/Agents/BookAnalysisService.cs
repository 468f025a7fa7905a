/*
 * Runs an agent-driven analysis of a book's chapters as a tree of checkpoints and saves each step.
 * RunAsync reads the chapters, and Plan splits them into source slices of up to 12000 characters,
 * then stacks synthesis checkpoints that each combine up to eight earlier ones. The run and its
 * chunks are stored before any agent work begins. Each checkpoint is then sent to the adapter
 * through a broker session, or copied from an earlier run when CanReuse shows its inputs are
 * unchanged. After each source checkpoint of an extraction run, StageExtractionProposalsAsync
 * turns character, place and lore items into pending continuity proposals.
 */
using Belretor.AgentTools;
using Belretor.Core.Library;
using System.Text.Json;

namespace Belretor.Desktop.Agents;

public sealed class BookAnalysisService
{
    readonly ILocalLibrary localLibrary;
    readonly ILocalBookAnalysisLibrary analysisLibrary;
    readonly Continuity.ContinuitySearchService? searchService;
    /// <summary>
    /// Allows one run at a time per instance. RunAsync takes it with a zero timeout, so a second
    /// concurrent call fails at once instead of waiting.
    /// </summary>
    readonly SemaphoreSlim active = new(1, 1);
    /// <summary>
    /// This is the state written to the run when it stops after the token was cancelled. The two
    /// setters below change it, and nothing in this class sets it back.
    /// </summary>
    string stopState = "cancelled";
    /// <summary>
    /// Called once, right after the run and its chunks are stored and before the run is set to
    /// running.
    /// </summary>
    public Func<LocalBookAnalysisRun, Task>? RunCreated { get; init; }
    public void PauseOnCancellation() => stopState = "paused";
    public void InterruptOnCancellation() => stopState = "interrupted";
    public BookAnalysisService(
        ILocalLibrary library,
        ILocalBookAnalysisLibrary analysis,
        Continuity.ContinuitySearchService? search = null)
    {
        localLibrary = library;
        analysisLibrary = analysis;
        searchService = search;
    }

    /// <summary>Runs a whole-book review or extraction: one agent checkpoint per planned chunk through the tool broker,
    /// sources first, then the synthesis levels. A retry reuses the unchanged completed checkpoints of the earlier run.
    /// Stopping keeps finished checkpoints; the run is returned with its final state.</summary>
    public async Task<LocalBookAnalysisRun> RunAsync(Guid bookId, string kind, IBookAnalysisAdapter adapter,
        IProgress<BookAnalysisProgress>? progress, Guid? retry, CancellationToken cancellationToken, string request,
        string model, string preferences, IReadOnlyDictionary<Guid, string>? sourceHashes = null, Guid? originTurnId = null,
        string? seriesGuidance = null)
    {
        if (!await active.WaitAsync(0, cancellationToken)) throw new InvalidOperationException("An analysis is active.");
        // Stays null until the run is stored, and the catch filter tests it. So failures while
        // loading or planning propagate to the caller with no saved run state.
        LocalBookAnalysisRun? run = null;
        try
        {
            var book = (await localLibrary.ListBooksAsync(cancellationToken)).Single(b => b.Id == bookId);
            IReadOnlyDictionary<Guid, LocalBookAnalysisChunk> previous = new Dictionary<Guid, LocalBookAnalysisChunk>();
            // A retry takes its kind, request, model, preferences, guidance and origin turn from
            // the earlier run, overriding the arguments.
            if (retry is { } retryId)
            {
                var earlier = (await analysisLibrary.ListBookAnalysisRunsAsync(bookId, cancellationToken)).Single(r => r.Id == retryId);
                if (earlier.State is not ("failed" or "partial" or "paused" or "cancelled" or "interrupted"))
                    throw new InvalidDataException("Only an unfinished analysis can be resumed.");
                (kind, request, model, preferences, seriesGuidance, originTurnId) = (earlier.Kind, earlier.AuthorRequest, earlier.Model,
                    earlier.WritingPreferences, earlier.SeriesGuidance, earlier.OriginTurnId);
                // Earlier chunks keyed by their own ids. They are only candidates for reuse, since
                // the new plan gets fresh ids.
                previous = (await analysisLibrary.ListBookAnalysisChunksAsync(retryId, cancellationToken)).ToDictionary(c => c.Id);
            }
            var chapters = new List<LocalChapter>();
            foreach (var summary in (await localLibrary.ListChaptersAsync(bookId, cancellationToken)).OrderBy(c => c.SortOrder))
            {
                var chapter = await localLibrary.ReadChapterAsync(summary.Id, cancellationToken);
                // Chapters absent from sourceHashes are not checked. A listed chapter whose stored
                // hash differs stops everything before a run is created.
                if (sourceHashes is not null && sourceHashes.TryGetValue(chapter.Id, out var hash) && hash != chapter.ContentHash)
                    throw new InvalidDataException("The chapter changed after the request was prepared. Send again to use the saved version.");
                // Blank chapters get no source slices, so a book with only blank chapters plans
                // nothing and its run is stored as empty.
                if (!string.IsNullOrWhiteSpace(chapter.BodyMarkdown)) chapters.Add(chapter);
            }
            var (planned, chunks) = Plan(book, kind, chapters, request, model, preferences, seriesGuidance);
            run = await analysisLibrary.CreateBookAnalysisAsync(planned with { OriginTurnId = originTurnId }, chunks, cancellationToken);
            if (RunCreated is not null) await RunCreated(run);
            // An empty run is returned as stored and is never marked running or complete.
            if (run.State == "empty") return run;
            run = await analysisLibrary.SaveBookAnalysisRunAsync(run with { State = "running" }, cancellationToken);
            // Supporting context is gathered only when the library also implements
            // ILocalKnowledgeLibrary. Otherwise every checkpoint gets an empty string.
            var contexts = localLibrary is ILocalKnowledgeLibrary ? new ContinuityContextService(localLibrary, searchService) : null;
            await using var broker = new ContinuityToolBroker(localLibrary, (ILocalContinuityLibrary)localLibrary, null, searchService);
            var all = (await analysisLibrary.ListBookAnalysisChunksAsync(run.Id, cancellationToken)).ToDictionary(c => c.Id);
            // Maps each earlier-run chunk id to the matching chunk id in this run. It is filled as
            // checkpoints are reused, so synthesis inputs and evidence references can be
            // translated.
            var mapped = new Dictionary<Guid, Guid>();
            var submit = run.Kind == "review" ? "submit_review_chunk" : "submit_extraction_chunk";
            var done = 0;
            // Plan order puts all source slices first and each synthesis level after the level it
            // reads. So every input is complete and refreshed in all before a synthesis checkpoint
            // uses it.
            foreach (var planChunk in run.Plan)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chunk = all[planChunk.Id];
                // The source slices underneath this checkpoint. For a source checkpoint, this is
                // just itself.
                var sources = SourceChunks(chunk.Plan, all);
                var inputs = chunk.Plan.Inputs.Select(id => all[id]).ToArray();
                var supporting = contexts is null ? "" :
                    (await SupportingAsync(contexts, run, chunk, sources, all, cancellationToken)).ContextJson ?? "";
                // The first earlier chunk that passes CanReuse wins, and its id is recorded in
                // mapped before its evidence is copied.
                var reused = previous.Values.FirstOrDefault(p => CanReuse(p, chunk, mapped, supporting));
                if (reused is not null)
                {
                    mapped[reused.Id] = chunk.Id;
                    // Rewrites evidence to point at this run's chunks. It needs every referenced
                    // chunk id to be in mapped, which CanReuse checks for synthesis checkpoints.
                    LocalAnalysisEvidence Map(LocalAnalysisEvidence e) => e with { ChunkId = mapped[e.ChunkId] };
                    chunk = await analysisLibrary.SaveBookAnalysisChunkAsync(chunk with
                    {
                        SupportingContextJson = supporting, State = "complete", Summary = reused.Summary, Error = "",
                        Findings = reused.Findings.Select(f => f with { Evidence = f.Evidence.Select(Map).ToArray(),
                            Edit = f.Edit is null ? null : f.Edit with { Source = Map(f.Edit.Source) } }).ToArray(),
                        Extracted = reused.Extracted.Select(e => e with { Evidence = e.Evidence.Select(Map).ToArray() }).ToArray(),
                    }, cancellationToken);
                }
                else
                {
                    chunk = await analysisLibrary.SaveBookAnalysisChunkAsync(chunk with { SupportingContextJson = supporting }, cancellationToken);
                    // The session is limited to this series and book, the chapters under this
                    // checkpoint, and the phase's tools. For a source slice it is also limited to
                    // that slice's passage range. Its key is the run and chunk ids joined.
                    using var session = await broker.OpenSessionAsync(new ContinuityRequestScope(run.SeriesId, [run.BookId],
                        sources.Select(s => s.Plan.ChapterId!.Value).Distinct().ToArray(), Tools(chunk.Plan.Phase, submit),
                        run.Id.ToString("N") + ":" + chunk.Id.ToString("N"), run.AuthorRequest)
                    {
                        AnalysisRunId = run.Id, AnalysisChunkId = chunk.Id,
                        PassageRanges = chunk.Plan.Phase == "source" ? [new(chunk.Plan.ChapterId!.Value, chunk.Plan.Offset, chunk.Plan.Length)] : [],
                    }, cancellationToken);
                    var output = await adapter.AnalyseAsync(new BookAnalysisRequest(run.Kind, run, chunk, sources, inputs)
                        { SupportingContextJson = supporting }, session, cancellationToken);
                    // The adapter may already have submitted through the session. Only when the
                    // stored chunk is still not complete is the returned output submitted here
                    // through the broker.
                    if ((await analysisLibrary.ListBookAnalysisChunksAsync(run.Id, cancellationToken)).Single(c => c.Id == chunk.Id).State != "complete")
                        await broker.CallAsync(session.Capability, submit, ContinuityWire.Element(new { runId = run.Id, chunkId = chunk.Id, output }),
                            cancellationToken);
                    chunk = (await analysisLibrary.ListBookAnalysisChunksAsync(run.Id, cancellationToken)).Single(c => c.Id == chunk.Id);
                    // Either path must leave the stored chunk complete. Otherwise the run stops as
                    // failed with this message.
                    if (chunk.State != "complete") throw new InvalidDataException("The agent did not submit this checkpoint.");
                }
                all[chunk.Id] = chunk;
                // Proposals are staged after each checkpoint, so a run that stops part way keeps
                // those already staged.
                await StageExtractionProposalsAsync(run, chunk, cancellationToken);
                progress?.Report(new(run.Id, ++done, run.Plan.Count, chunk.Plan.Phase, chunk.Plan.ChapterTitle ?? ""));
            }
            // The run is reloaded before being marked complete, so fields saved elsewhere during
            // the loop are not overwritten by the copy held here.
            return run = await analysisLibrary.SaveBookAnalysisRunAsync(await LatestAsync(run, cancellationToken) with { State = "complete" },
                cancellationToken);
        }
        catch (Exception error) when (run is not null && run.State != "complete")
        {
            // Any exception after cancellation was requested counts as a stop with the configured
            // state. Any other exception marks the run failed.
            var state = cancellationToken.IsCancellationRequested ? stopState : "failed";
            // CancellationToken.None lets the final state be saved even though the given token may
            // already be cancelled. For failures, the error text keeps InvalidDataException and
            // AgentRunException messages and uses a generic message for anything else; for stops
            // it is cleared.
            return await analysisLibrary.SaveBookAnalysisRunAsync(await LatestAsync(run, CancellationToken.None) with
            {
                State = state,
                Error = state != "failed" ? "" : error is InvalidDataException or AgentRunException ? error.Message
                    : "The agent could not finish this checkpoint. Completed output was preserved; retry is explicit.",
            }, CancellationToken.None);
        }
        finally { active.Release(); }
    }

    /// <summary>
    /// Reloads the stored copy of a run by listing all runs of its book.
    /// </summary>
    async Task<LocalBookAnalysisRun> LatestAsync(LocalBookAnalysisRun run, CancellationToken ct) =>
        (await analysisLibrary.ListBookAnalysisRunsAsync(run.BookId, ct)).Single(r => r.Id == run.Id);

    /// <summary>
    /// Stages pending proposals from one completed source checkpoint of an extraction run. It skips
    /// items that duplicate earlier ones in the run, items already staged under the same id, facts
    /// already in the matching entry, and items covered by a pending proposal for the same entry or
    /// name.
    /// </summary>
    async Task StageExtractionProposalsAsync(
        LocalBookAnalysisRun run, LocalBookAnalysisChunk chunk, CancellationToken ct)
    {
        if (run.Kind == "review" || chunk.Plan.Phase != "source" || localLibrary is not ILocalContinuityLibrary continuity) return;
        var entries = await localLibrary.ListBibleEntriesAsync(run.SeriesId, ct);
        var existing = (await continuity.ListContinuityProposalsAsync(run.SeriesId, ct)).ToList();
        // Extractions that resolve to the same reference, or share a name when
        // no single reference matches, collapse to their first occurrence.
        var candidates = (await analysisLibrary.ListBookAnalysisChunksAsync(run.Id, ct))
            .Where(c => c.State == "complete" && c.Plan.Phase == "source")
            .SelectMany(c => c.Extracted)
            .Where(e => e.Kind is "character" or "place" or "lore")
            .GroupBy(e =>
            {
                // Example: "Mara" overlapping exactly one character entry with id X gives
                // "character:X". With no match or several matches, the key falls back to
                // "character:MARA".
                var matches = entries.Where(x => x.EntryType == e.Kind && Belretor.Core.Library.LocalAgentRules.NamesOverlap(e.Name, e.Aliases, x)).ToArray();
                return matches.Length == 1 ? e.Kind + ":" + matches[0].Id : e.Kind + ":" + e.Name.Trim().ToUpperInvariant();
            })
            .Select(g => g.First())
            .ToArray();
        // Only this chunk's items that survive deduplication are handled. An item repeating one
        // from an earlier checkpoint is skipped.
        foreach (var e in candidates.Where(e => chunk.Extracted.Any(candidate => candidate.Id == e.Id)))
        {
            // Derived from the item id, so staging the same item again finds it in existing and
            // moves on.
            var id = Belretor.Core.Library.LocalBookAnalysisRules.StableId("extraction-reference:" + e.Id.ToString());
            if (existing.Any(p => p.Id == id)) continue;
            var evidence = e.Evidence.First();
            var matches = entries.Where(x => x.EntryType == e.Kind && Belretor.Core.Library.LocalAgentRules.NamesOverlap(e.Name, e.Aliases, x)).ToArray();
            // When several entries match, the run stops rather than picking a target.
            if (matches.Length > 1) throw new InvalidDataException("Several references match an extracted name. Inspect retained evidence and choose the intended reference before requesting a new proposal.");
            var target = matches.SingleOrDefault();
            // If the claim already appears, by ordinal match, in the target's body, the fact is
            // already recorded.
            if (target is not null && target.BodyMarkdown.Contains(e.Claim, StringComparison.Ordinal)) continue;
            // Skips the item when a pending proposal of the same kind already targets the same
            // entry. With no target, an overlapping name is enough to skip it.
            if (existing.Any(p => p.State == "pending" && p.Kind == e.Kind
                && (target is null ? Belretor.Core.Library.LocalAgentRules.NamesOverlap(e.Name, e.Aliases,
                        new(p.Id, p.SeriesId, p.Kind, p.Title, p.Body, p.Aliases, 0)) : p.TargetId == target.Id))) continue;
            // With a target, the proposed body is the current body, a blank line, then the claim,
            // and the target's hash and JSON snapshot are stored too. Without a target, the body
            // is the claim alone.
            var proposal = new LocalContinuityProposal(id, run.SeriesId, run.BookId, evidence.ChapterId,
                e.Kind, target?.Title ?? e.Name, target is null ? e.Claim : target.BodyMarkdown + "\n\n" + e.Claim,
                target?.Aliases ?? e.Aliases, evidence.Quote, evidence.SourceHash, target?.Id,
                target is null ? null : Belretor.Core.Library.LocalContinuityRules.PortableHash(target),
                "pending", null,
                (run.OriginTurnId ?? run.Id).ToString("N") + ":analysis:" + e.Id.ToString(), run.CreatedAt, 0L)
            { RequestText = run.AuthorRequest,
                TargetSnapshot = target is null ? "" : JsonSerializer.Serialize(target) };
            // The staged proposal is added to existing so later items in this loop see it.
            existing.Add(await continuity.StageContinuityProposalAsync(proposal, ct));
        }
    }

    /// <summary>
    /// Captures the continuity scope for the checkpoint's chapters and narrows it to this book and
    /// the exact source ranges underneath. It then prepares a writing request whose ContextJson the
    /// caller stores.
    /// </summary>
    async Task<AgentWritingRequest> SupportingAsync(
        ContinuityContextService contexts, LocalBookAnalysisRun run, LocalBookAnalysisChunk chunk,
        IReadOnlyList<LocalBookAnalysisChunk> sources, IReadOnlyDictionary<Guid, LocalBookAnalysisChunk> all, CancellationToken ct)
    {
        var chapters = sources.Select(c => c.Plan.ChapterId!.Value).Distinct().ToArray();
        var scope = await contexts.CaptureAsync(run.SeriesId, [run.BookId], chapters, new(null, null, null), ct);
        scope = scope.Intersect([run.BookId], chapters, sources.Select(c => new ContinuitySourceRange(c.Plan.ChapterId!.Value, c.Plan.Offset, c.Plan.Length)).ToArray());
        // For a source slice the query is its own text. For a synthesis checkpoint it is its
        // inputs' summaries joined by newlines.
        var text = chunk.Plan.Phase == "source" ? chunk.Text : string.Join("\n", chunk.Plan.Inputs.Select(id => all[id].Summary));
        var end = Math.Min(text.Length, 256);
        // Truncates to 256 characters without splitting a surrogate pair. If index 255 is a high
        // surrogate, the query keeps 255 characters.
        if (end < text.Length && end > 0 && char.IsHighSurrogate(text[end - 1])) end--;
        var request = text[..end];
        // An empty or whitespace query falls back to the author's request.
        if (string.IsNullOrWhiteSpace(request)) request = run.AuthorRequest;
        return await contexts.PrepareAsync(new AgentWritingRequest(null, "", "", 0, 0, request)
        {
            Scope = new(localLibrary.Info.Id, run.SeriesId, "book", run.BookId),
            AllowedBookIds = [run.BookId], AllowedChapterIds = chapters, ContextScope = scope
        }, null, null, ct);
    }

    /// <summary>
    /// Returns every read tool except get_pulse, followed by the kind's submit tool.
    /// read_chapter_passage is included only for source slices.
    /// </summary>
    internal static string[] Tools(string phase, string submit)
        => [.. ContinuityToolCatalog.ReadTools.Where(t => t != "get_pulse" && (phase == "source" || t != "read_chapter_passage")), submit];

    /// <summary>
    /// Collects the source slices under a plan chunk by recursing through synthesis inputs. It
    /// keeps first-occurrence order and drops duplicates.
    /// </summary>
    internal static IReadOnlyList<LocalBookAnalysisChunk> SourceChunks(
        LocalBookAnalysisPlanChunk plan, IReadOnlyDictionary<Guid, LocalBookAnalysisChunk> chunks)
        => plan.Phase == "source" ? [chunks[plan.Id]]
           : [.. plan.Inputs.SelectMany(id => SourceChunks(chunks[id].Plan, chunks)).DistinctBy(c => c.Id)];

    /// <summary>
    /// Both chunks must be complete, in the same phase, and carry identical supporting context
    /// JSON.
    /// </summary>
    static bool CanReuse(LocalBookAnalysisChunk previous, LocalBookAnalysisChunk current,
        IReadOnlyDictionary<Guid, Guid> mapped, string supporting)
    {
        if (previous.State is not "complete" || previous.Plan.Phase != current.Plan.Phase ||
            previous.SupportingContextJson != supporting) return false;
        // A source slice is reused only when its chapter, title, chapter hash, offset, length and
        // text all match.
        if (current.Plan.Phase == "source") return previous.Plan.ChapterId == current.Plan.ChapterId
            && previous.Plan.ChapterTitle == current.Plan.ChapterTitle
            && previous.Plan.SourceHash == current.Plan.SourceHash
            && previous.Plan.Offset == current.Plan.Offset
            && previous.Plan.Length == current.Plan.Length && previous.Text == current.Text;
        // A synthesis checkpoint is reused only when three things hold. Every earlier input must
        // have a counterpart in this run, and those counterparts must equal the current inputs in
        // order. All cited evidence chunks must also be mapped.
        return previous.Plan.Inputs.All(mapped.ContainsKey)
            && previous.Plan.Inputs.Select(id => mapped[id]).SequenceEqual(current.Plan.Inputs)
            && previous.Findings.SelectMany(f => f.Evidence)
                .Concat(previous.Extracted.SelectMany(e => e.Evidence))
                .All(e => mapped.ContainsKey(e.ChunkId));
    }

    /// <summary>
    /// Chunk ids derive from the new run id, so the same slice gets a different id in every run.
    /// </summary>
    public static (LocalBookAnalysisRun, IReadOnlyList<LocalBookAnalysisChunk>) Plan(
        LocalBook book, string kind, IReadOnlyList<LocalChapter> chapters, string request,
        string model, string preferences, string? seriesGuidance = null)
    {
        var id = Guid.NewGuid();
        var plans = new List<LocalBookAnalysisPlanChunk>();
        var chunks = new List<LocalBookAnalysisChunk>();
        void Add(LocalBookAnalysisPlanChunk p, string text)
        {
            plans.Add(p);
            chunks.Add(new(p.Id, id, book.SeriesId, book.Id, p, text, "queued", "",
                Array.Empty<LocalReviewFinding>(), Array.Empty<LocalExtractedEvidence>(), "", 0L));
        }
        foreach (var chapter in chapters)
        {
            for (var offset = 0; offset < chapter.BodyMarkdown.Length;)
            {
                // Example: for a 30000-character chapter, the first slice starts as 12000
                // characters from offset 0.
                var length = Math.Min(12000, chapter.BodyMarkdown.Length - offset);
                if (offset + length < chapter.BodyMarkdown.Length)
                {
                    // When more text follows, the slice ends just after the last newline in its
                    // final 2000 characters. In the example, a newline at index 11500 gives length
                    // 11501; with no newline there, the 12000 cut stands.
                    var boundary = chapter.BodyMarkdown.LastIndexOf('\n', offset + length - 1, Math.Min(length, 2000));
                    if (boundary > offset) length = boundary - offset + 1;
                    // The cut moves back one character if it would separate a surrogate pair.
                    if (char.IsHighSurrogate(chapter.BodyMarkdown[offset + length - 1]) && char.IsLowSurrogate(chapter.BodyMarkdown[offset + length])) length--;
                }
                var text = chapter.BodyMarkdown.Substring(offset, length);
                Add(new(LocalBookAnalysisRules.StableId(
                    id + ":source:" + chapter.Id + ":" + offset), "source", chapter.Id, chapter.Title, chapter.ContentHash,
                    offset, length, LocalBookAnalysisRules.Hash(text), Array.Empty<Guid>()), text);
                offset += length;
            }
        }
        var level = plans.Select(p => p.Id).ToArray();
        for (int n = 0; level.Length > 0; n++)
        {
            var next = new List<Guid>();
            // Example: 20 source slices give level-0 syntheses of 8, 8 and 4 inputs, then one
            // level-1 synthesis of those three. The plan has 24 chunks.
            foreach (var part in level.Chunk(8))
            {
                var syn = LocalBookAnalysisRules.StableId(id + ":synthesis:" + n + ":" + next.Count);
                Add(new(syn, "synthesis", null, "", null, 0, 0, LocalBookAnalysisRules.Hash(""), part), "");
                next.Add(syn);
            }
            // A level with one synthesis is the root. A single source slice still gets one
            // synthesis above it.
            if (next.Count == 1) break;
            level = [.. next];
        }
        // With no slices, no synthesis is added either, and the run starts as empty.
        return (new(id, book.SeriesId, book.Id, kind, plans.Count == 0 ? "empty" : "queued",
            plans, request, model, preferences, DateTimeOffset.UtcNow, "", 0L)
            { SeriesGuidance = SeriesGuidanceSnapshot.Portable(seriesGuidance) }, chunks);
    }
}
