/*
 * ImportExtract is a per-book extraction record with text fields, a required Status and its list
 * of proposals.
 */
namespace Belretor.Domain.Entities;

public sealed class ImportExtract
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid BookId { get; init; }
    public Guid SeriesId { get; init; }
    public string Summary { get; init; } = "";
    public string Progress { get; init; } = "";
    public string Focus { get; init; } = "";
    public required string Status { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// Unlike the get-only chat message lists, Proposals has an init accessor, so an initializer
    /// may supply a whole list.
    /// </summary>
    public List<ImportExtractProposal> Proposals { get; init; } = [];
}
