/*
 * Record of one book export. Status starts as "ready", and every text field defaults to an empty
 * string rather than null.
 */
namespace Belretor.Domain.Entities;

public sealed class ExportJob
{
    public Guid Id { get; init; }
    public Guid BookId { get; init; }
    public string Status { get; init; } = "ready";
    public DateTimeOffset CreatedAt { get; init; }
    public string PackNote { get; init; } = "";
    public string Manifest { get; init; } = "";
    public string Html { get; init; } = "";
    public string PackKey { get; init; } = "";
}
