/*
 * Stores book analysis runs, their chunks, and review decisions on findings. A run is created
 * together with its full chunk list, and afterwards the run and each chunk can be saved
 * separately. A decision is addressed by run id and finding id, and it carries a decision string
 * and an optional note. Decisions are listed per book.
 */
namespace Belretor.Core.Library;

public interface ILocalBookAnalysisLibrary
{
    Task<IReadOnlyList<LocalBookAnalysisRun>> ListBookAnalysisRunsAsync(
        Guid bookId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LocalBookAnalysisChunk>> ListBookAnalysisChunksAsync(
        Guid runId, CancellationToken cancellationToken = default);

    Task<LocalBookAnalysisRun> CreateBookAnalysisAsync(
        LocalBookAnalysisRun run, IReadOnlyList<LocalBookAnalysisChunk> chunks,
        CancellationToken cancellationToken = default);

    Task<LocalBookAnalysisRun> SaveBookAnalysisRunAsync(
        LocalBookAnalysisRun run, CancellationToken cancellationToken = default);

    Task<LocalBookAnalysisChunk> SaveBookAnalysisChunkAsync(
        LocalBookAnalysisChunk chunk, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LocalReviewDecision>> ListReviewDecisionsAsync(
        Guid bookId, CancellationToken cancellationToken = default);

    Task<LocalReviewDecision> DecideReviewFindingAsync(
        Guid runId, Guid findingId, string decision, string note = "",
        CancellationToken cancellationToken = default);
}
