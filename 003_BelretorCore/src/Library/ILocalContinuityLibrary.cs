/*
 * Persistence contract for series continuity work: pulse and timeline analyses, the source chunks
 * behind them, reference sources, timeline events with their book links, and continuity proposals.
 * Pulse and timeline runs are created together with their source chunks. Each chunk is later
 * completed with a summary, pulse points and the ids of the proposals it produced. Runs, events,
 * links and sources are listed by series or by book and saved as whole records. Decisions and
 * deletions are addressed by id.
 */
namespace Belretor.Core.Library;

public interface ILocalContinuityLibrary
{
    Task<LocalPulseRun> CreatePulseAnalysisAsync(LocalPulseRun run,
        IReadOnlyList<LocalContinuitySourceChunk> sources, CancellationToken cancellationToken = default);
    Task<LocalTimelineRun> CreateTimelineAnalysisAsync(LocalTimelineRun run,
        IReadOnlyList<LocalContinuitySourceChunk> sources, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalContinuitySourceChunk>> ListContinuitySourceChunksAsync(
        Guid seriesId, Guid runId, CancellationToken cancellationToken = default);
    Task CompleteContinuitySourceChunkAsync(Guid seriesId, Guid runId, Guid chunkId,
        string summary, IReadOnlyList<LocalPulsePoint> points,
        IReadOnlyList<Guid> proposalIds, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalPulseDecision>> ListPulseDecisionsAsync(
        Guid bookId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes both the run revision and the decision revision the caller last saw, plus an optional
    /// replacement point, and returns the updated run.
    /// </summary>
    Task<LocalPulseRun> DecidePulsePointAsync(Guid runId, Guid pointId,
        long expectedRunRevision, long expectedDecisionRevision,
        LocalPulsePoint? replacement, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalReferenceSource>> ListReferenceSourcesAsync(
        Guid seriesId, CancellationToken cancellationToken = default);
    Task<LocalReferenceSource> SaveReferenceSourceAsync(
        LocalReferenceSource source, CancellationToken cancellationToken = default);
    /// <summary>
    /// The delete carries the revision the caller expects the record to have, as do the event and
    /// link deletes below.
    /// </summary>
    Task DeleteReferenceSourceAsync(Guid id, long expectedRevision, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalTimelineEvent>> ListTimelineEventsAsync(
        Guid seriesId, CancellationToken cancellationToken = default);
    Task<LocalTimelineEvent> SaveTimelineEventAsync(
        LocalTimelineEvent timelineEvent, CancellationToken cancellationToken = default);
    Task DeleteTimelineEventAsync(Guid id, long expectedRevision, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalTimelineBookLink>> ListTimelineBookLinksAsync(
        Guid timelineEventId, CancellationToken cancellationToken = default);
    Task<LocalTimelineBookLink> SaveTimelineBookLinkAsync(
        LocalTimelineBookLink link, CancellationToken cancellationToken = default);
    Task DeleteTimelineBookLinkAsync(Guid id, long expectedRevision, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the series' events as a full list in their new order, not as individual position
    /// changes.
    /// </summary>
    Task ReorderTimelineEventsAsync(Guid seriesId,
        IReadOnlyList<LocalTimelineEvent> orderedEvents, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalContinuityProposal>> ListContinuityProposalsAsync(
        Guid seriesId, CancellationToken cancellationToken = default);
    Task<LocalContinuityProposal> StageContinuityProposalAsync(
        LocalContinuityProposal proposal, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes an accept-or-reject flag, with an optional reference edit that uses the same edit type
    /// as accepting an agent reference.
    /// </summary>
    Task<LocalContinuityProposal> DecideContinuityProposalAsync(Guid id, bool accept,
        LocalReferenceEdit? edit = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalPulseRun>> ListPulseRunsAsync(
        Guid bookId, CancellationToken cancellationToken = default);
    Task<LocalPulseRun> SavePulseRunAsync(LocalPulseRun run, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalTimelineRun>> ListTimelineRunsAsync(
        Guid seriesId, CancellationToken cancellationToken = default);
    Task<LocalTimelineRun> SaveTimelineRunAsync(
        LocalTimelineRun run, CancellationToken cancellationToken = default);
}
