/*
 * One queued e-mail with its recipient, subject, template id, JSON payload (default "{}") and
 * delivery fields. Only Status, Provider, ProviderMessageId and Error have setters, so only they
 * can change after creation.
 */
namespace Belretor.Domain.Entities;

/// <summary>One system e-mail to deliver.</summary>
public sealed class MailOutbox
{
    public Guid Id { get; init; }

    /// <summary>user | system.</summary>
    public required string Kind { get; init; }

    public required string Recipient { get; init; }
    public required string Subject { get; init; }
    public string PayloadJson { get; init; } = "{}";
    public required string TemplateId { get; init; }
    public required string Status { get; set; }
    public string? Provider { get; set; }
    public string? ProviderMessageId { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
}
