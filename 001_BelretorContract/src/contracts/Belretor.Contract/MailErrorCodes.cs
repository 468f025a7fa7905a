namespace Belretor.Domain;

/// <summary>
/// Stable machine-readable codes returned in <c>error.code</c> envelopes by the
/// mail endpoints. These are part of the API contract, so a client may branch
/// on them without parsing prose.
/// </summary>
public static class MailErrorCodes
{
    /// <summary>No SMTP relay is configured, so no message can be sent.</summary>
    public const string MailNotConfigured = "mail_not_configured";
}
