/*
 * Records one run over a book's draft: its chunk position (ChunkIndex of ChunkTotal), a status
 * defaulting to "complete", and summary and progress text.
 */
using System;

namespace Belretor.Domain.Entities;
public sealed class PulseRun
{
    public Guid Id { get; init; }
    public Guid BookId { get; init; }
    public Guid UserId { get; init; }
    public int ChunkIndex { get; init; }
    public int ChunkTotal { get; init; }
    public string Status { get; init; } = "complete";
    public string Summary { get; init; } = "";
    public string Progress { get; init; } = "";
    /// <summary>
    /// Fingerprint of the draft the run was made against.
    /// </summary>
    public string DraftFingerprint { get; init; } = null!;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
