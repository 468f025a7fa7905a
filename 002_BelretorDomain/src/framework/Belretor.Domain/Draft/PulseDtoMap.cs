/*
 * Copies Pulse run and point entities field by field into outbound contract DTOs, with no
 * transformation of values.
 */
using Belretor.Domain.Contracts;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>Map Pulse rows to outbound contract DTOs.</summary>
public static class PulseDtoMap
{
    /// <summary>
    /// Arguments are positional, so they must follow the DTO constructor's parameter order, since
    /// swapped fields of one type would still compile.
    /// </summary>
    public static PulseRunDto ToDto(PulseRun run) =>
        new(run.Id, run.BookId, run.Status, run.Summary, run.Progress,
            run.ChunkIndex, run.ChunkTotal, run.DraftFingerprint, run.CreatedAt);

    public static PulsePointDto ToDto(PulsePoint point) =>
        new(point.Id, point.BookId, point.RunId, point.ChapterId,
            point.Track, point.Value, point.OffsetWords, point.Quote,
            point.Note, point.Source);
}
