using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Belretor.Core.Library;

namespace Belretor.Desktop.Agents;

/// <summary>
/// Runs Continuity Pulse and Timeline outside the ViewModel. Completed work is
/// persisted one scene/chapter at a time; only one analysis is allowed.
/// </summary>
[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is a fail-closed background shell boundary; completed evidence remains intentionally and visibly preserved.")]
public sealed class ContinuityAnalysisService
{
    private ILocalLibrary _library; private ILocalContinuityLibrary _continuity; private IContinuityAnalysisAdapter _adapter;
    private AgentGuidanceSnapshot? _guidance;
    private readonly SemaphoreSlim _active = new(1, 1);

    public ContinuityAnalysisService(ILocalLibrary library, ILocalContinuityLibrary continuity,
        IContinuityAnalysisAdapter adapter, AgentGuidanceSnapshot? guidance = null)
    {
        (_library, _continuity, _adapter, _guidance) = (library, continuity, adapter, guidance);
    }

    private async Task<AgentGuidanceSnapshot> CaptureGuidanceAsync(Guid series, CancellationToken ct) =>
        _guidance ?? (_adapter is IAgentGuidanceProvider provider ? provider.Guidance :
        await SeriesGuidanceSnapshot.CaptureAsync(_library, series, "", ct));

    public bool Available => _adapter.Available;
    public string UnavailableReason => _adapter.UnavailableReason;

    public async Task<LocalPulseRun> AnalysePulseAsync(Guid bookId, IProgress<ContinuityAnalysisProgress>? progress = null,
        CancellationToken cancellationToken = default, Guid? retryRunId = null)
    {
        if (!await _active.WaitAsync(0, cancellationToken)) throw new InvalidOperationException("An analysis is active.");
        LocalPulseRun? run = null;
        try
        {
            var guidance = await CaptureGuidanceAsync(
                (await _library.ListBooksAsync(cancellationToken)).Single(x => x.Id == bookId).SeriesId, cancellationToken);
            run = retryRunId is null ? await _continuity.StartPulseRunAsync(bookId, "Pulse " + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm"),
                guidance.RevisionHash, cancellationToken) :
                (await _continuity.ListPulseRunsAsync(bookId, cancellationToken)).Single(x => x.Id == retryRunId.Value);
            if (retryRunId is not null && (run.State is not ("failed" or "cancelled" or "interrupted") ||
                run.GuidanceRevisionHash != guidance.RevisionHash)) throw new InvalidDataException(
                "Only an unchanged incomplete Pulse attempt can be retried.");
            var chapters = await ChaptersAsync(new[] { bookId }, cancellationToken);
            if (chapters.Count == 0) throw new InvalidDataException("No content is available for an initial pulse.");
            var old = (await _continuity.ListPulsePointsAsync(bookId, cancellationToken)
                .ConfigureAwait(false));
            var oldRun = retryRunId is null ? null : (await _continuity.ListPulseRunsAsync(bookId, cancellationToken))
                .Single(x => x.Id == retryRunId.Value);
            var retained = oldRun is null ? new Dictionary<Guid, LocalPulsePoint>() :
                old.Where(p => p.Source == "author").ToDictionary(p => p.ChapterId, p => p with
                {
                    SourceHash = p.SourceHash ?? oldRun.SourceHashes.GetValueOrDefault(p.ChapterId),
                });
            var hashes = chapters.ToDictionary(c => c.Id, c => c.ContentHash);
            if (oldRun is not null) EnsureRetry(oldRun.State, oldRun.SourceHashes, hashes);
            run = await _continuity.SavePulseRunAsync(run! with { State = "running", SourceHashes = hashes, Error = null }, cancellationToken);
            ContinuityToolBroker broker = new(_library, _continuity, guidance);
            int counter = 0;
            foreach (var ch in chapters)
            {
                counter++;
                var reused = retained.GetValueOrDefault(ch.Id);
                if (reused?.SourceHash is not null && reused.SourceHash == ch.ContentHash)
                {
                    progress?.Report(new(counter, chapters.Count, reused.Score, reused.Label, ch.Title + " unchanged"));
                    continue;
                }
                var session = await broker.StartAsync(run.Id, cancellationToken);
                var result = await _adapter.AnalyseChapterAsync(session, ch, cancellationToken);
                Apply(session, result);
                await broker.VerifyCompleteAsync(session, cancellationToken,
                    ContinuityAnalysisRules.IsPulseWrite, x => ContinuityAnalysisRules.IsPulseWrite(x.ToolName));
                await _continuity.SavePulsePointAsync(ch.Id, result.Score, result.Label, ch.ContentHash, CancellationToken.None);
                var unsaved = broker.DrainPendingProposals();
                if (unsaved.Count != 1) throw new InvalidDataException("The agent did not submit one point.");
                progress?.Report(new(counter, chapters.Count, result.Score, result.Label, ch.Title));
            }
            progress?.Report(new(1, 1, 0, "pending", "Finalising initial pulse"));
            var finalSession = await broker.FinalizeAsync(run.Id, cancellationToken);
            var finalResult = await _adapter.AnalyseChapterAsync(finalSession, chapters[^1], cancellationToken);
            Apply(finalSession, finalResult);
            var referenced = ContinuityToolBroker.ValidateFinalEvidence(finalResult.Evidence!,
                (await _continuity.ListContinuityEvidenceSnapshotsAsync(bookId, run.Id, cancellationToken)).ToDictionary(x => x.Id));
            await broker.VerifyCompleteAsync(finalSession, cancellationToken, ContinuityAnalysisRules.IsPulseWrite,
                x => ContinuityAnalysisRules.IsPulseWrite(x.ToolName));
            var final = await _continuity.SavePulseRunAsync(run with { State = "completed", Verdict = finalResult.Verdict!,
                EvidenceIds = referenced }, cancellationToken);
            await _continuity.ActivatePulseRunAsync(bookId, run.Id, CancellationToken.None);
            return final;
        }
        catch (Exception error)
        {
            if (run is not null)
            {
                var state = cancellationToken.IsCancellationRequested ? "cancelled" :
                    error is ContinuityHandoffException { State: not null } handoff ? (string)handoff.State! : "failed";
                await _continuity.SavePulseRunAsync(run with { State = state,
                    Error = Failure(error) }, CancellationToken.None);
            }
            throw;
        }
        finally { _active.Release(); }
    }

    public async Task<LocalTimelineRun> ExtractTimelineAsync(Guid seriesId, IReadOnlyList<Guid> bookIds,
        IProgress<ContinuityAnalysisProgress>? progress = null, CancellationToken cancellationToken = default,
        Guid? retryRunId = null)
    {
        if (!await _active.WaitAsync(0, cancellationToken)) throw new InvalidOperationException("An analysis is active.");
        LocalTimelineRun? run = null;
        try
        {
            var guidance = await CaptureGuidanceAsync(seriesId, cancellationToken);
            run = retryRunId is null ? await _continuity.StartTimelineRunAsync(seriesId, bookIds,
                "Timeline " + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm"), guidance.RevisionHash, cancellationToken) :
                (await _continuity.ListTimelineRunsAsync(seriesId, cancellationToken)).Single(x => x.Id == retryRunId.Value);
            if (retryRunId is not null && (run.State is not ("failed" or "cancelled" or "interrupted") ||
                run.GuidanceRevisionHash != guidance.RevisionHash)) throw new InvalidDataException(
                "Only an unchanged incomplete Timeline attempt can be retried.");
            var chapters = await ChaptersAsync(bookIds, cancellationToken);
            if (chapters.Count == 0) throw new InvalidDataException("No content is available for Timeline extraction.");
            var hashes = chapters.ToDictionary(c => c.Id, c => c.ContentHash);
            bool resume = retryRunId is not null && run.SourceHashes.Count == hashes.Count &&
                !run.SourceHashes.Any(p => !hashes.TryGetValue(p.Key, out var hash) || hash != p.Value);
            if (retryRunId is not null) EnsureRetry(run.State, run.SourceHashes, hashes);
            var sources = resume
                ? await _continuity.ListContinuitySourceChunksAsync(seriesId, run.Id, cancellationToken)
                : Sources(run.Id, seriesId, chapters, "timeline");
            if (resume) await EnsureOrderedPlanAsync(seriesId, run.Id, run.SourcePlanIds, chapters, cancellationToken);
            else
            {
                await _continuity.PersistContinuitySourceChunksAsync(sources, cancellationToken);
                await _continuity.AttemptAccessFor(_library)(seriesId, run.Id, seriesId, chapters.Select(c => c.Id).ToArray(),
                    guidance.RevisionHash, "initializing", cancellationToken);
            }
            run = resume ? await _continuity.SaveTimelineRunAsync(run, cancellationToken) :
                await _continuity.SaveTimelineRunAsync(run! with { State = "running", SourceHashes = hashes,
                SourcePlanIds = sources.ToDictionary(s => s.Id, s => s.ChapterId), Error = null }, cancellationToken);
            bool resumeBeforeExtraction = resume;
            var old = await _continuity.ListTimelineEventsAsync(seriesId, cancellationToken);
            int processed = 0;
            foreach (var ch in chapters)
            {
                foreach (var (off, len) in ContinuityAnalysisRules.Passages(ch.BodyMarkdown))
                {
                    if (resume && processed < sources.Count && sources[processed].ChapterId == ch.Id &&
                        sources[processed].Offset == off)
                        { processed++; continue; }
                    cancellationToken.ThrowIfCancellationRequested();
                    await EnsureCurrentAsync(ch, cancellationToken);
                    ContinuityToolBroker broker = new(_library, _continuity, guidance);
                    var session = await broker.StartAsync(run.Id, cancellationToken);
                    var chunk = new LocalContinuitySourceChunk(ContinuityToolBroker.StableId($"{run.Id}:source:{ch.Id}:{off}"),
                        run.Id, seriesId, ch.BookId, ch.Id, ch.Title, ch.ContentHash, off,
                        Regex.Matches(ch.BodyMarkdown[..off], @"\S+").Count, ch.BodyMarkdown[off..(off + len)], "timeline",
                        false, "", 0);
                    progress?.Report(new(processed, sources.Count, 0, "agent", "Analysing " + ch.Title));
                    var result = await _adapter.ExtractTimelineAsync(session, chunk, cancellationToken);
                    Apply(session, result);
                    await broker.VerifyCompleteAsync(session, cancellationToken,
                    ContinuityToolBroker.ValidateTimelineSave, x => ContinuityToolBroker.ValidateTimelineSave(x.ToolName),
                    processed == 0 && !resumeBeforeExtraction);
                    var unsaved = broker.DrainPendingProposals();
                    if (unsaved.Count != result.Events!.Count) throw new InvalidDataException(
                        "The agent result was not represented by complete saved proposals.");
                    processed++; progress?.Report(new(processed, sources.Count, 0, "agent", ch.Title));
                }
            }
            var finalProposals = await _continuity.ListContinuityProposalsAsync(seriesId, run.Id,
                LocalProposalLayers.PendingAndApproved, cancellationToken);
            var clusters = TimelineRealizer.Reconcile(old, finalProposals);
            await _continuity.ReconcileTimelineClustersAsync(seriesId, run.Id, clusters, cancellationToken);
            await _continuity.AttemptAccessFor(_library)(seriesId, run.Id, seriesId,
                chapters.Select(c => c.Id).ToArray(), guidance.RevisionHash, "finalizing", cancellationToken);
            ContinuityToolBroker final = new(_library, _continuity, guidance);
            var finalSession = await final.StartAsync(run.Id, cancellationToken);
            var finalResult = await _adapter.ReconcileTimelineAsync(finalSession, run, cancellationToken);
            Apply(finalSession, finalResult);
            await final.VerifyCompleteAsync(finalSession, cancellationToken,
                x => true, x => ContinuityToolBroker.ValidateTimelineSave(x.ToolName));
            return await _continuity.SaveTimelineRunAsync(final.TimelineRun! with { State = "completed",
                Verdict = finalResult.Verdict!, Narrative = finalResult.Narrative,
                Clusters = clusters.ToDictionary(k => k.Key, v => v.Value) }, cancellationToken);
        }
        catch (Exception error)
        {
            if (run is not null)
            {
                var state = cancellationToken.IsCancellationRequested ? "cancelled" :
                    error is ContinuityHandoffException { State: not null } handoff ? (string)handoff.State! : "failed";
                await _continuity.SaveTimelineRunAsync(run with { State = state,
                    Error = Failure(error) }, CancellationToken.None);
            }
            throw;
        }
        finally { _active.Release(); }
    }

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

    private static IReadOnlyList<LocalContinuitySourceChunk> Sources(Guid runId, Guid seriesId,
        IReadOnlyList<LocalChapter> chapters, string kind) =>
        chapters.SelectMany(ch => ContinuityAnalysisRules.Passages(ch.BodyMarkdown).Select(p =>
            new LocalContinuitySourceChunk(ContinuityToolBroker.StableId($"{runId}:source:{ch.Id}:{p.Item1}"), runId, seriesId, ch.BookId,
                ch.Id, ch.Title, ch.ContentHash, p.Item1,
                Regex.Matches(ch.BodyMarkdown[..p.Item1], @"\S+").Count, ch.BodyMarkdown.Substring(p.Item1, p.Item2), kind, false, "", 0))).ToArray();

    private async Task EnsureOrderedPlanAsync(Guid seriesId, Guid runId, IReadOnlyList<Guid> plan,
        IReadOnlyList<LocalChapter> chapters, CancellationToken ct)
    {
        if (plan.Count == 0) throw new InvalidDataException("This older incomplete analysis has no retained source plan. Start a fresh run.");
        var sources = (await _continuity.ListContinuitySourceChunksAsync(seriesId, runId, ct)).ToDictionary(c => c.Id);
        var order = plan.Select(id => sources[id].ChapterId).Distinct().ToArray();
        if (!order.SequenceEqual(chapters.Select(c => c.Id))) throw new InvalidDataException("Reading order changed. Start a fresh run.");
    }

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
        if (chapters.Count > 1000 || chapters.Sum(x => (long)x.BodyMarkdown.Length) > 100_000_000)
            throw new InvalidDataException("This analysis exceeds the manuscript limit.");
        return chapters;
    }

    private async Task EnsureCurrentAsync(LocalChapter original, CancellationToken ct)
    {
        var now = await _library.ReadChapterAsync(original.Id, ct);
        if (now.ContentHash != original.ContentHash) throw new InvalidDataException("The manuscript changed during analysis. Start a fresh run.");
    }

    private static string ChunkKey(LocalChapter chapter, int offset) => chapter.Id.ToString("N") + ":" + offset;

    private static void EnsureRetry(string state, IReadOnlyDictionary<Guid, string> oldHashes, IReadOnlyDictionary<Guid, string> hashes)
    {
        if (state is not ("failed" or "cancelled" or "interrupted") || oldHashes.Count != hashes.Count ||
            hashes.Any(p => !oldHashes.TryGetValue(p.Key, out var old) || old != p.Value))
            throw new InvalidDataException("Only an unchanged incomplete analysis can be retried. Start a fresh run for changed text.");
    }

    private static string Failure(Exception error) => error is InvalidDataException or AgentRunException ?
        error.Message : "The agent could not finish this passage. Completed output was preserved; retry is explicit.";
}
