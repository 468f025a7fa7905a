using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Send-to-Kindle rules: validate and normalise the address, and decide whether a send is
/// rate limited.
/// </summary>
public static class KindleSendRules
{
    /// <summary>A generous upper bound on the address length; real ones are far shorter.</summary>
    public const int MaxAddressLength = 254;

    /// <summary>
    /// How often one author may send the same book to Kindle. This stops an accidental loop
    /// without getting in the way of a single send.
    /// </summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);

    /// <summary>How long a lease is retained before pruning; safely wider than <see cref="Cooldown"/>.</summary>
    public static readonly TimeSpan LeaseRetention = TimeSpan.FromDays(2);

    /// <summary>
    /// A ceiling per author for one UTC day, regardless of recipient. Once reached, a send
    /// is blocked with <see cref="RateLimitedMessage"/> until the UTC day rolls over.
    /// </summary>
    public const int DailyPerAuthor = 20;

    /// <summary>Shown when <see cref="Cooldown"/> or <see cref="DailyPerAuthor"/> blocks the send.</summary>
    public const string RateLimitedMessage = "Wait before sending to Kindle again.";

    /// <summary>The Amazon help article naming which sender addresses a device accepts.</summary>
    public const string ApprovedListUrl =
        "https://www.amazon.com/gp/help/customer/display.html?nodeId=GX9XLEVV8G4DB28H";

    /// <summary>
    /// The mail domains Amazon accepts for Send to Kindle. `kindle.com` is the default; the others
    /// are Amazon's regional and service mail domains.
    /// </summary>
    public static readonly IReadOnlyList<string> Domains =
    [
        "kindle.com",
        "free.kindle.com",
        "kindle.co.uk",
        "kindle.de",
        "kindle.fr",
        "kindle.es",
        "kindle.it",
        "kindle.nl",
        "kindle.ca",
        "kindle.com.au",
        "kindle.in",
        "kindle.com.br",
        "kindle.com.mx",
        "kindle.co.jp"
    ];

    /// <summary>
    /// Validate a Send-to-Kindle address.
    /// Returns null when it is acceptable; otherwise a message naming what is wrong.
    /// </summary>
    public static string? Validate(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return "Enter your Send-to-Kindle address.";
        }

        var trimmed = email.Trim();
        if (trimmed.Length > MaxAddressLength)
        {
            return "That address is too long.";
        }

        // MailAddress rejects a malformed address; we then require a Kindle domain.
        try
        {
            _ = new System.Net.Mail.MailAddress(trimmed);
        }
        catch (FormatException)
        {
            return "That does not look like an email address.";
        }

        var at = trimmed.LastIndexOf('@');
        if (at < 0 || at == trimmed.Length - 1)
        {
            return "That does not look like an email address.";
        }

        var domain = trimmed[(at + 1)..];
        if (!Domains.Contains(domain, StringComparer.OrdinalIgnoreCase))
        {
            return "Use a Send-to-Kindle address (it ends in kindle.com).";
        }

        return null;
    }

    /// <summary>A stored address in one shape, so comparisons compare like with like.</summary>
    public static string Normalise(string email) => email.Trim();

    /// <summary>
    /// Where the lookback for recent sends starts: the earlier of UTC midnight today and
    /// now minus <see cref="Cooldown"/>.
    /// </summary>
    public static DateTimeOffset LookbackStart(DateTimeOffset now)
    {
        var utc = now.ToUniversalTime();
        var utcMidnight = new DateTimeOffset(utc.Date, TimeSpan.Zero);
        var fromCooldown = utc - Cooldown;
        return fromCooldown < utcMidnight ? fromCooldown : utcMidnight;
    }

    /// <summary>
    /// Whether <paramref name="recent"/> already contains a send that should block a new one:
    /// same book and recipient inside <see cref="Cooldown"/>, **or** the author has
    /// **DailyPerAuthor** sends since UTC midnight regardless of recipient.
    /// </summary>
    public static bool IsRateLimited(
        IReadOnlyList<KindleSendLease> recent,
        Guid authorId,
        Guid bookId,
        string recipient,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(recent);
        var normalisedRecipient = Normalise(recipient);
        var utcNow = now.ToUniversalTime();
        var bookCutoff = utcNow - Cooldown;
        var utcMidnight = new DateTimeOffset(utcNow.Date, TimeSpan.Zero);
        var sentTodayForAuthor = 0;
        foreach (var lease in recent)
        {
            if (lease.AuthorId != authorId)
            {
                continue;
            }

            var sentAtUtc = lease.CreatedAt.ToUniversalTime();
            if (sentAtUtc >= bookCutoff
                && lease.BookId == bookId
                && string.Equals(lease.Recipient, normalisedRecipient, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (sentAtUtc >= utcMidnight)
            {
                sentTodayForAuthor++;
                if (sentTodayForAuthor >= DailyPerAuthor)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
