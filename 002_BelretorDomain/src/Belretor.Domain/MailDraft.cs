namespace Belretor.Domain;

/// <summary>One letter for an <see cref="IMailSender"/>: who gets it, the template, and the links it names.</summary>
public sealed record MailDraft(
    string Kind,
    string RecipientEmail,
    string Subject,
    string TemplateId,
    string TemplatePayload,
    bool Transactional,
    string? RecipientName = null,
    string? Link = null,
    IReadOnlyList<MailAttachment>? Attachments = null,
    string? IdempotencyKey = null,
    string? UnsubscribeUrl = null,
    string? ManageUrl = null,
    string? LinkLabel = null,
    string? SecondLink = null,
    string? SecondLabel = null);

/// <summary>A finished letter: the subject, the plain-text body and the HTML body.</summary>
public sealed record MailContent(string Subject, string Text, string Html);

/// <summary>What the mail host reported back (see <see cref="Entities.MailOutbox"/>).</summary>
public sealed record MailSendResult(string Provider, string? ProviderMessageId, string? Error = null);
