/*
 * Runs two kinds of continuity analysis over chapter text: a Pulse for one book and a Timeline
 * across several books of a series. Chapters are split into passages, and a plan of source chunks
 * is stored. Each unfinished chunk then goes to the adapter with a tool session scoped to that
 * passage. One semaphore slot covers every public operation, and an overlapping call is rejected
 * at once rather than queued. Completion is stored chunk by chunk, so retrying a failed, cancelled
 * or interrupted run skips finished chunks, provided chapter hashes, guidance and reading order
 * are unchanged. On any failure the run records a state and message, and the exception is
 * rethrown.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Belretor.AgentTools;
using Belretor.Core.Library;

namespace Belretor.Desktop.Agents;

/// <summary>
/// Runs Continuity Pulse and Timeline outside the ViewModel. Completed work is
/// persisted one scene/chapter at a time; only one analysis is allowed.
/// </summary>
[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is a fail-closed background shell boundary; completed evidence remains intentionally and visibly preserved.")]
public sealed class ContinuityAnalysisService
{
    /// <summary>
    /// These collaborators are set only in the constructor. _library supplies books and chapters,
    /// _continuity stores runs, chunks and proposals, and _adapter analyses each passage.
    /// </summary>
    private ILocalLibrary _library; private ILocalContinuityLibrary _continuity; private IContinuityAnalysisAdapter _adapter;
    /// <summary>
    /// When supplied, this fixed guidance takes precedence over both adapter guidance and a freshly
    /// captured series snapshot.
    /// </summary>
    private AgentGuidanceSnapshot? _guidance;
    /// <summary>
    /// Single-slot gate. Every public operation takes it with a zero timeout, so a concurrent
    /// second call throws instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _active = new(1, 1);

    public ContinuityAnalysisService(ILocalLibrary library, ILocalContinuityLibrary continuity,
        IContinuityAnalysisAdapter adapter, AgentGuidanceSnapshot? guidance = null)
    {
        (_library, _continuity, _adapter, _guidance) = (library, continuity, adapter, guidance);
    }

    /// <summary>
    /// Guidance precedence is the constructor value, then the adapter's guidance if the adapter
    /// provides one, then a capture from the library for the series with an empty string argument.
    /// </summary>
    private async Task<AgentGuidanceSnapshot> CaptureGuidanceAsync(Guid series, CancellationToken ct) =>
        _guidance ?? (_adapter is IAgentGuidanceProvider provider ? provider.Guidance :
        await SeriesGuidanceSnapshot.CaptureAsync(_library, series, "", ct));

    public bool Available => _adapter.Available;
    public string UnavailableReason => _adapter.UnavailableReason;

    /// <summary>
    /// Creates or resumes a Pulse run for one book and returns the run re-read from the store with
    /// state "complete".
    /// </summary>
    public async Task<LocalPulseRun> AnalysePulseAsync(Guid bookId, IProgress<ContinuityAnalysisProgress>? progress = null,
        CancellationToken cancellationToken = default, Guid? retryRunId = null)
    {
        // The failed-acquire throw sits outside the try, so the finally block never releases a
        // slot this call does not hold.
        if (!await _active.WaitAsync(0, cancellationToken)) throw new InvalidOperationException("An analysis is active.");
        // Stays null until a run is created or loaded, so a failure before that point records no
        // run state.
        LocalPulseRun? run = null;
        try
        {
            // Single throws if the book id is not listed.
            var book = (await _library.ListBooksAsync(cancellationToken)).Single(x => x.Id == bookId);
            var guidance = await CaptureGuidanceAsync(book.SeriesId, cancellationToken);
            var chapters = await ChaptersAsync(new[] { bookId }, cancellationToken);
            // Chapters with whitespace-only bodies were dropped by ChaptersAsync, so a book with
            // only blank chapters also fails here.
            if (chapters.Count == 0) throw new InvalidDataException("No content is available for an initial pulse.");
            // These per-chapter hashes are stored on a new run and compared on retry to detect
            // edits.
            var hashes = chapters.ToDictionary(c => c.Id, c => c.ContentHash);
            IReadOnlyList<LocalContinuitySourceChunk> sources;
            if (retryRunId is null)
            {
                var id = Guid.NewGuid();
                sources = Sources(id, book.SeriesId, chapters, "pulse");
                // The plan lists source ids in chapter order, then passage order. Guidance is
                // stored in portable form so a later retry can compare it.
                run = await _continuity.CreatePulseAnalysisAsync(new LocalPulseRun(id, book.SeriesId, bookId, "running", "", hashes, [], [], "",
                    DateTimeOffset.UtcNow) { WritingPreferences = SeriesGuidanceSnapshot.Portable(guidance.Overall),
                    SeriesGuidance = SeriesGuidanceSnapshot.Portable(guidance.Series), Plan = sources.Select(s => s.Id).ToArray() },
                    sources, cancellationToken);
            }
            else
            {
                run = (await _continuity.ListPulseRunsAsync(bookId, cancellationToken)).Single(x => x.Id == retryRunId.Value);
                // Retry is allowed only from failed, cancelled or interrupted runs whose stored
                // guidance equals the current guidance.
                if (run.State is not ("failed" or "cancelled" or "interrupted") || !SameGuidance(run.WritingPreferences, run.SeriesGuidance, guidance))
                    throw new InvalidDataException("Only an unchanged incomplete Pulse attempt can be retried.");
                // Throws unless the stored and current hash maps match exactly.
                EnsureRetry(run.State, run.SourceHashes, hashes);
                await EnsureOrderedPlanAsync(book.SeriesId, run.Id, run.Plan, chapters, cancellationToken);
                // Resets the run to running and clears its error before resuming.
                run = await _continuity.SavePulseRunAsync(run with { State = "running", Error = "" }, cancellationToken);
                // Chunks are reloaded from the store so their Complete flags reflect passages
                // finished by the earlier attempt.
                sources = await _continuity.ListContinuitySourceChunksAsync(book.SeriesId, run.Id, cancellationToken);
            }
            // The broker is disposed when the method exits, including when it throws.
            await using ContinuityToolBroker broker = new(_library, _continuity);
            int counter = 0;
            // Walks chunks in plan order. Single throws if a planned id has no stored chunk.
            foreach (var chunk in run.Plan.Select(id => sources.Single(s => s.Id == id)))
            {
                counter++;
                var ch = chapters.Single(c => c.Id == chunk.ChapterId);
                if (chunk.Complete)
                {
                    // Skipped chunks still advance the counter, so progress stays relative to the
                    // full source count.
                    progress?.Report(new(run.Id, "pulse", counter, sources.Count, ch.Title + " unchanged"));
                    continue;
                }
                // Re-checks the chapter hash before each passage, so an edit made mid-run aborts
                // with an error.
                await EnsureCurrentAsync(ch, cancellationToken);
                // The session grants only reading and Pulse submission, tied to this run and this
                // chunk's key.
                using var session = await broker.OpenSessionAsync(Scope(chunk, ["read_chapter_passage", "submit_pulse_analysis_chunk"])
                    with { PulseRunId = run.Id, PulseChunkKey = chunk.Key }, cancellationToken);
                var passage = Passage(chunk, guidance);
                var result = await _adapter.AnalyseAsync(passage, session, cancellationToken);
                // Runs after the adapter returns, so the check covers the reads made during this
                // session for exactly this chunk's range.
                await broker.RequirePassageReadAsync(session.Capability, chunk.ChapterId, chunk.Offset, chunk.Text.Length, cancellationToken);
                // If the agent did not submit through its tools, the service submits the adapter's
                // summary and points through the same capability.
                if (!await CompleteAsync(chunk, cancellationToken))
                    await broker.CallAsync(session.Capability, "submit_pulse_analysis_chunk", ContinuityWire.Element(new
                    {
                        chapterId = chunk.ChapterId, sourceHash = chunk.SourceHash, chunkKey = chunk.Key, passageOffset = chunk.Offset,
                        passageLength = chunk.Text.Length, summary = result.Summary, points = result.Points,
                    }), cancellationToken);
                // The second check confirms the store now marks the chunk complete; otherwise the
                // run fails here.
                if (!await CompleteAsync(chunk, cancellationToken)) throw new InvalidDataException("The agent did not submit this passage.");
                progress?.Report(new(run.Id, "pulse", counter, sources.Count, ch.Title));
            }
            // Re-read so the returned run reflects results stored during the loop rather than the
            // stale local copy.
            var final = (await _continuity.ListPulseRunsAsync(bookId, cancellationToken)).Single(x => x.Id == run.Id);
            return await _continuity.SavePulseRunAsync(final with { State = "complete" }, cancellationToken);
        }
        catch (Exception error)
        {
            if (run is not null)
            {
                // Cancellation wins. Otherwise a handoff exception carrying a state supplies it,
                // and anything else becomes "failed". For example, a handoff exception thrown
                // after the token was cancelled still yields "cancelled".
                var state = cancellationToken.IsCancellationRequested ? "cancelled" :
                    error is ContinuityHandoffException { State: not null } handoff ? handoff.State! : "failed";
                // Re-reads the run and saves with CancellationToken.None so that recording the
                // failure is not itself cancelled.
                await _continuity.SavePulseRunAsync((await _continuity.ListPulseRunsAsync(run.BookId, CancellationToken.None))
                    .Single(x => x.Id == run.Id) with { State = state, Error = Failure(error) }, CancellationToken.None);
            }
            // Rethrows the original exception after the state is recorded.
            throw;
        }
        finally { _active.Release(); }
    }

    /// <summary>
    /// Same create-or-resume flow as the Pulse, over several books of one series. Completed chunks
    /// store a summary and the ids of proposals the agent saved.
    /// </summary>
    public async Task<LocalTimelineRun> ExtractTimelineAsync(Guid seriesId, IReadOnlyList<Guid> bookIds,
        IProgress<ContinuityAnalysisProgress>? progress = null, CancellationToken cancellationToken = default,
        Guid? retryRunId = null)
    {
        if (!await _active.WaitAsync(0, cancellationToken)) throw new InvalidOperationException("An analysis is active.");
        LocalTimelineRun? run = null;
        try
        {
            var guidance = await CaptureGuidanceAsync(seriesId, cancellationToken);
            // Books are read in the given order with duplicates removed, and that order defines
            // the reading order checked on retry.
            var chapters = await ChaptersAsync(bookIds, cancellationToken);
            if (chapters.Count == 0) throw new InvalidDataException("No content is available for Timeline extraction.");
            var hashes = chapters.ToDictionary(c => c.Id, c => c.ContentHash);
            IReadOnlyList<LocalContinuitySourceChunk> sources;
            if (retryRunId is null)
            {
                var id = Guid.NewGuid();
                sources = Sources(id, seriesId, chapters, "timeline");
                // Distinct keeps a repeated book id from being stored twice.
                run = await _continuity.CreateTimelineAnalysisAsync(new LocalTimelineRun(id, seriesId, bookIds.Distinct().ToArray(), "running",
                    hashes, [], "", DateTimeOffset.UtcNow) { WritingPreferences = SeriesGuidanceSnapshot.Portable(guidance.Overall),
                    SeriesGuidance = SeriesGuidanceSnapshot.Portable(guidance.Series), Plan = sources.Select(s => s.Id).ToArray() },
                    sources, cancellationToken);
            }
            else
            {
                run = (await _continuity.ListTimelineRunsAsync(seriesId, cancellationToken)).Single(x => x.Id == retryRunId.Value);
                if (run.State is not ("failed" or "cancelled" or "interrupted") || !SameGuidance(run.WritingPreferences, run.SeriesGuidance, guidance))
                    throw new InvalidDataException("Only an unchanged incomplete Timeline attempt can be retried.");
                EnsureRetry(run.State, run.SourceHashes, hashes);
                await EnsureOrderedPlanAsync(seriesId, run.Id, run.Plan, chapters, cancellationToken);
                run = await _continuity.SaveTimelineRunAsync(run with { State = "running", Error = "" }, cancellationToken);
                sources = await _continuity.ListContinuitySourceChunksAsync(seriesId, run.Id, cancellationToken);
            }
            await using ContinuityToolBroker broker = new(_library, _continuity);
            // Counts finished chunks. It is reported before and after each analysed chunk.
            int processed = 0;
            foreach (var chunk in run.Plan.Select(id => sources.Single(s => s.Id == id)))
            {
                var ch = chapters.Single(c => c.Id == chunk.ChapterId);
                // Unlike the Pulse, skipped chunks produce no progress report.
                if (chunk.Complete) { processed++; continue; }
                // Checked explicitly before the hash re-read for each remaining chunk.
                cancellationToken.ThrowIfCancellationRequested();
                await EnsureCurrentAsync(ch, cancellationToken);
                // A wider tool set for reading and proposing timeline events. The scope also
                // requires manuscript evidence and explicit draft input.
                var scope = Scope(chunk, ["read_chapter_passage", "list_characters", "list_lore",
                    "list_timeline_events", "get_timeline_event", "propose_timeline_event_create", "propose_timeline_event_update"])
                    with { RequireManuscriptEvidence = true, ExplicitDraftInput = true };
                using var session = await broker.OpenSessionAsync(scope, cancellationToken);
                progress?.Report(new(run.Id, "timeline", processed, sources.Count, "Analysing " + ch.Title));
                var result = await _adapter.AnalyseAsync(Passage(chunk, guidance), session, cancellationToken);
                await broker.RequirePassageReadAsync(session.Capability, chunk.ChapterId, chunk.Offset, chunk.Text.Length, cancellationToken);
                // Keeps only proposals tied to this chunk whose request id starts with this
                // scope's RequestId plus a colon, so proposals from other sessions are not
                // counted.
                var unsaved = (await _continuity.ListContinuityProposalsAsync(seriesId, cancellationToken))
                    .Where(p => p.SourceChunkId == chunk.Id && p.RequestId.StartsWith(scope.RequestId + ":", StringComparison.Ordinal))
                    .Select(p => p.Id).ToArray();
                // Counts must match exactly. For example, three returned events but two saved
                // proposals throws and leaves the chunk incomplete.
                if (unsaved.Length != result.Events.Count) throw new InvalidDataException(
                    "The agent result was not represented by complete saved proposals.");
                // The summary is capped at 4000 characters, so a 5000-character summary stores its
                // first 4000. The chunk's proposal ids are recorded with it.
                await _continuity.CompleteContinuitySourceChunkAsync(seriesId, run.Id, chunk.Id, result.Summary[..Math.Min(result.Summary.Length, 4000)],
                    [], unsaved, cancellationToken);
                processed++; progress?.Report(new(run.Id, "timeline", processed, sources.Count, ch.Title));
            }
            var final = (await _continuity.ListTimelineRunsAsync(seriesId, cancellationToken)).Single(x => x.Id == run.Id);
            return await _continuity.SaveTimelineRunAsync(final with { State = "complete" }, cancellationToken);
        }
        catch (Exception error)
        {
            if (run is not null)
            {
                var state = cancellationToken.IsCancellationRequested ? "cancelled" :
                    error is ContinuityHandoffException { State: not null } handoff ? handoff.State! : "failed";
                await _continuity.SaveTimelineRunAsync((await _continuity.ListTimelineRunsAsync(run.SeriesId, CancellationToken.None))
                    .Single(x => x.Id == run.Id) with { State = state, Error = Failure(error) }, CancellationToken.None);
            }
            throw;
        }
        finally { _active.Release(); }
    }

    /// <summary>
    /// Takes the same gate, so it throws while an analysis in this instance holds it. Every stored
    /// Pulse and Timeline run still in "running" becomes "interrupted", which makes it retryable.
    /// </summary>
    public async Task MarkInterruptedAsync(CancellationToken cancellationToken = default)
    {
        if (!await _active.WaitAsync(0, cancellationToken)) throw new InvalidOperationException("An analysis is active.");
        try
        {
            foreach (var b in await _library.ListBooksAsync(cancellationToken))
            {
                var runs = await _continuity.ListPulseRunsAsync(b.Id, cancellationToken);
                foreach (var r in runs.Where(x => x.State == "running"))
                    await _continuity.SavePulseRunAsync(r with { State = "interrupted",
                        Error = "The application closed during this analysis. Retry is explicit." }, cancellationToken);
            }
            foreach (var s in await _library.ListSeriesAsync(cancellationToken))
            {
                var runs = await _continuity.ListTimelineRunsAsync(s.Id, cancellationToken);
                foreach (var r in runs.Where(x => x.State == "running"))
                    await _continuity.SaveTimelineRunAsync(r with { State = "interrupted",
                        Error = "The application closed during this analysis. Retry is explicit." }, cancellationToken);
            }
        }
        finally { _active.Release(); }
    }

    /// <summary>
    /// Passages yields pairs: Item1 is the start offset and Item2 the length. Ids are derived from
    /// run, chapter and offset. The word-index value counts non-whitespace runs before the offset;
    /// for body "a bb ccc" and offset 5, the prefix "a bb " gives 2. New chunks start incomplete.
    /// </summary>
    private static IReadOnlyList<LocalContinuitySourceChunk> Sources(Guid runId, Guid seriesId,
        IReadOnlyList<LocalChapter> chapters, string kind) =>
        chapters.SelectMany(ch => ContinuityAnalysisRules.Passages(ch.BodyMarkdown).Select(p =>
            new LocalContinuitySourceChunk(ContinuityToolBroker.StableId($"{runId}:source:{ch.Id}:{p.Item1}"), runId, seriesId, ch.BookId,
                ch.Id, ch.Title, ch.ContentHash, p.Item1,
                Regex.Matches(ch.BodyMarkdown[..p.Item1], @"\S+").Count, ch.BodyMarkdown.Substring(p.Item1, p.Item2), kind, false, "", 0))).ToArray();

    /// <summary>
    /// Rejects an empty plan. Otherwise it maps planned chunks to their chapters, collapses repeats
    /// and requires that sequence to equal the current chapter order. For example, planned chapters
    /// A, A, B give A, B, which fails against a current order of B, A.
    /// </summary>
    private async Task EnsureOrderedPlanAsync(Guid seriesId, Guid runId, IReadOnlyList<Guid> plan,
        IReadOnlyList<LocalChapter> chapters, CancellationToken ct)
    {
        // Single throws if a planned id is not among the stored chunks.
        if (plan.Count == 0) throw new InvalidDataException("This older incomplete analysis has no retained source plan. Start a fresh run.");
        var sources = (await _continuity.ListContinuitySourceChunksAsync(seriesId, runId, ct)).ToDictionary(c => c.Id);
        var order = plan.Select(id => sources[id].ChapterId).Distinct().ToArray();
        if (!order.SequenceEqual(chapters.Select(c => c.Id))) throw new InvalidDataException("Reading order changed. Start a fresh run.");
    }

    /// <summary>
    /// Books are deduplicated, chapters are ordered by SortOrder, and whitespace-only bodies are
    /// skipped.
    /// </summary>
    private async Task<List<LocalChapter>> ChaptersAsync(IReadOnlyList<Guid> books, CancellationToken ct)
    {
        List<LocalChapter> chapters = []; foreach (var book in books.Distinct())
        {
            var refs = await _library.ListChaptersAsync(book, ct);
            foreach (var summary in refs.OrderBy(x => x.SortOrder))
            {
                var ch = await _library.ReadChapterAsync(summary.Id, ct);
                if (!string.IsNullOrWhiteSpace(ch.BodyMarkdown)) chapters.Add(ch);
            }
        }
        // Limits are 1000 chapters or 100,000,000 characters in total. The sum uses long so large
        // totals cannot overflow int.
        if (chapters.Count > 1000 || chapters.Sum(x => (long)x.BodyMarkdown.Length) > 100_000_000)
            throw new InvalidDataException("This analysis exceeds the manuscript limit.");
        return chapters;
    }

    /// <summary>
    /// Throws if the stored chapter's hash differs from the hash captured when the run started or
    /// resumed.
    /// </summary>
    private async Task EnsureCurrentAsync(LocalChapter original, CancellationToken ct)
    {
        var now = await _library.ReadChapterAsync(original.Id, ct);
        if (now.ContentHash != original.ContentHash) throw new InvalidDataException("The manuscript changed during analysis. Start a fresh run.");
    }

    /// <summary>
    /// Chapter id as 32 hex digits without hyphens, a colon, then the offset; offset 120 gives
    /// "&lt;hex&gt;:120".
    /// </summary>
    private static string ChunkKey(LocalChapter chapter, int offset) => chapter.Id.ToString("N") + ":" + offset;

    /// <summary>
    /// Compares portable forms, since the runs store guidance in that form.
    /// </summary>
    private static bool SameGuidance(string? overall, string? series, AgentGuidanceSnapshot guidance) =>
        overall == SeriesGuidanceSnapshot.Portable(guidance.Overall) && series == SeriesGuidanceSnapshot.Portable(guidance.Series);

    /// <summary>A tool grant for exactly one planned passage of a run.</summary>
    private static ContinuityRequestScope Scope(LocalContinuitySourceChunk chunk, string[] tools) =>
        new(chunk.SeriesId, [chunk.BookId], [chunk.ChapterId], tools, chunk.Id.ToString("N") + ":" + Guid.NewGuid().ToString("N"),
            chunk.Kind == "pulse" ? "Pulse interpretation" : "Timeline extraction")
        {
            PassageRanges = [new(chunk.ChapterId, chunk.Offset, chunk.Text.Length)], SourceRunId = chunk.RunId, SourceChunkId = chunk.Id,
            ExpectedSourceHashes = new Dictionary<Guid, string> { [chunk.ChapterId] = chunk.SourceHash },
        };

    /// <summary>
    /// Carries the chunk's location, hash and key to the adapter along with guidance, the word
    /// index and a word count of non-whitespace runs in the passage text.
    /// </summary>
    private static ContinuityAnalysisPassage Passage(LocalContinuitySourceChunk chunk, AgentGuidanceSnapshot guidance) =>
        new(chunk.Kind, chunk.RunId, chunk.SeriesId, chunk.BookId, chunk.ChapterId, chunk.ChapterTitle, chunk.SourceHash, chunk.Offset,
            chunk.Text.Length, chunk.Key) { Guidance = guidance, FirstWord = chunk.FirstWord, WordCount = Regex.Matches(chunk.Text, @"\S+").Count };

    /// <summary>
    /// Reloads all chunks of the run to read one chunk's current Complete flag. Single throws if
    /// the chunk is missing.
    /// </summary>
    private async Task<bool> CompleteAsync(LocalContinuitySourceChunk chunk, CancellationToken ct) =>
        (await _continuity.ListContinuitySourceChunksAsync(chunk.SeriesId, chunk.RunId, ct)).Single(c => c.Id == chunk.Id).Complete;

    /// <summary>
    /// Retry needs a retryable state and identical hash maps. Adding, removing or editing any
    /// chapter changes the count or a value and throws.
    /// </summary>
    private static void EnsureRetry(string state, IReadOnlyDictionary<Guid, string> oldHashes, IReadOnlyDictionary<Guid, string> hashes)
    {
        if (state is not ("failed" or "cancelled" or "interrupted") || oldHashes.Count != hashes.Count ||
            hashes.Any(p => !oldHashes.TryGetValue(p.Key, out var old) || old != p.Value))
            throw new InvalidDataException("Only an unchanged incomplete analysis can be retried. Start a fresh run for changed text.");
    }

    /// <summary>
    /// Messages from these two exception types are stored as they are. Any other error stores a
    /// generic message.
    /// </summary>
    private static string Failure(Exception error) => error is InvalidDataException or AgentRunException ?
        error.Message : "The agent could not finish this passage. Completed output was preserved; retry is explicit.";
}
