namespace Belretor.Domain;

/// <summary>
/// Sender and ops addresses for every transactional message.
/// </summary>
public static class MailAddresses
{
    /// <summary>Sender address (MAIL FROM and visible From).</summary>
    public const string From = "hello@mail.example";

    /// <summary>Ops recipient.</summary>
    public const string Ops = "ops@team.example";

    /// <summary>Support note for people who expected a message and have not received one.</summary>
    public const string JunkHint =
        "If it isn't in your inbox, check junk. It comes from " + From + ".";
}
