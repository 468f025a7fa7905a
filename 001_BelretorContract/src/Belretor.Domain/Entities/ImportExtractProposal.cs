/*
 * An ImportExtractProposal is a suggested entry under an extract, linked by ExtractId, with a
 * required type, title, markdown body and status.
 */
namespace Belretor.Domain.Entities;

public sealed class ImportExtractProposal
{
    public Guid Id { get; init; }
    public Guid ExtractId { get; init; }
    public Guid UserId { get; init; }
    public required string EntryType { get; init; }
    public required string Title { get; init; }
    public required string BodyMarkdown { get; init; }
    public string? Quote { get; init; }
    /// <summary>
    /// ExistingEntryId and ExistingEntryTitle are both nullable and set independently of each
    /// other.
    /// </summary>
    public Guid? ExistingEntryId { get; init; }
    public string? ExistingEntryTitle { get; init; }
    public required string Status { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ResolvedAt { get; init; }
}
