/*
 * Record of one cover-generation run for a book. It holds the prompt, the grounding flag, a status
 * string, summary and progress text, and the ids of candidate images.
 */
namespace Belretor.Domain.Entities;

public sealed class CoverImagineRun
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid BookId { get; init; }
    public required string Prompt { get; init; }
    public bool GroundWithBook { get; init; } = true;
    public required string Status { get; init; } // pending | succeeded | failed
    public string Summary { get; init; } = "";
    public string Progress { get; init; } = "";
    /// <summary>
    /// Starts as an empty array, not null.
    /// </summary>
    public Guid[] CandidateIds { get; init; } = [];
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
