namespace Belretor.Domain;

/// <summary>
/// Status values for an <c>outbox_message</c> row. A message is recorded as
/// something rather than discarded.
/// </summary>
public static class MailStatuses
{
    /// <summary>Recorded but not delivered.</summary>
    public const string Stub = "stub";
    /// <summary>Accepted for delivery by the configured SMTP relay.</summary>
    public const string Sent = "sent";
    /// <summary>Claimed by the dispatcher but not yet marked sent or failed.</summary>
    public const string Sending = "sending";
    /// <summary>An SMTP relay was configured, but delivery failed.</summary>
    public const string Failed = "failed";
    /// <summary>No SMTP relay is configured; the attempt was recorded only.</summary>
    public const string NotConfigured = "not_configured";
    /// <summary>Waiting for the dispatcher to pick it up.</summary>
    public const string Queued = "queued";
}
