namespace Belretor.Domain;

/// <summary>
/// What the letter to answerers may say, and when one should not be sent.
/// No database, Stripe, or mail library in here.
/// </summary>
public static class NpsReplyRules
{
    /// <summary>Longest subject the desk will send.</summary>
    public const int SubjectMaxLength = 120;

    /// <summary>
    /// Longest letter. Plain text, up to a few short paragraphs.
    /// </summary>
    public const int BodyMaxLength = 4000;

    /// <summary>
    /// Most recipients one send will queue.
    /// </summary>
    public const int MaxRecipients = 500;

    /// <summary>Most recent letters the desk page lists.</summary>
    public const int HistoryLimit = 20;

    /// <summary>Most recent answers the desk page lists.</summary>
    public const int RecentLimit = 40;

    /// <summary>
    /// Repeat guard. The same letter submitted twice inside this window counts
    /// as a repeat.
    /// </summary>
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(2);

    /// <summary>Path the self service stop link uses.</summary>
    public const string UnsubscribePath = "/nps/unsubscribe";

    /// <summary>Path a stopped author lands on.</summary>
    public const string UnsubscribedPath = "/nps/unsubscribed";

    public const string PreviewStopToken = "preview";

    /// <summary>
    /// Stands in for the name when an author's name is missing.
    /// </summary>
    public const string StandInName = "there";

    /// <summary>
    /// Small footer line. Says what the mail is, that it is not product news,
    /// and that reminder mail is separate.
    /// </summary>
    public const string Footer = "This is a reply to the recommendation question on your desk. It is not product news, and writing reminders stay as you set them.";

    /// <summary>Label for the stop link.</summary>
    public const string UnsubscribeLabel = "Stop these replies";

    /// <summary>Greeting line for an author whose name is missing.</summary>
    public static string Greeting(string name)
    {
        var who = string.IsNullOrWhiteSpace(name) ? StandInName : name.Trim();
        return $"Hello {who}.";
    }

    /// <summary>
    /// Why one answer row could not receive a letter, or null when it can.
    /// </summary>
    public static string? BlockReason(
        bool exists,
        bool isAuthor,
        bool emailConfirmed,
        bool loginDisabled,
        bool replyOptOut,
        bool hasAnswered,
        string? email)
    {
        if (!exists) return "No author with that id.";
        if (!isAuthor) return "This account is not an author.";
        if (!hasAnswered) return "This author has not answered the question.";
        if (string.IsNullOrWhiteSpace(email)) return "This author has no email address.";
        if (!emailConfirmed) return "This author's email is not confirmed.";
        if (loginDisabled) return "Login is disabled, so this letter stays unsent.";
        if (replyOptOut) return "This author stopped these replies.";
        return null;
    }

    /// <summary>
    /// Why a letter cannot be queued, or null when it can.
    /// </summary>
    public static string? Validate(string? segment, Guid? authorId, string? subject, string? body)
    {
        if (!NpsSegments.IsKnown(segment)) return "Choose who should receive this letter.";
        if (segment == "one" && (authorId is null || authorId == Guid.Empty))
            return "Choose the author to email.";

        var cleanSubject = NormaliseSubject(subject);
        if (cleanSubject.Length == 0) return "Write a subject.";
        if (cleanSubject.Length > SubjectMaxLength) return "That subject is too long.";

        var cleanBody = (body ?? "").Trim();
        if (cleanBody.Length == 0) return "Write the letter.";
        if (cleanBody.Length > BodyMaxLength) return "That letter is too long.";

        return null;
    }

    /// <summary>
    /// Trim and squeeze internal spaces so the same subject typed twice with
    /// different spacing counts as the same.
    /// </summary>
    public static string NormaliseSubject(string? subject)
    {
        var parts = (subject ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Body split into lines, each trimmed, with blank ones dropped. Used by the
    /// templates so a letter with a line break in it does not come out as one
    /// long run of text.
    /// </summary>
    public static IReadOnlyList<string> Paragraphs(string? body)
    {
        return (body ?? "")
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Is this letter the desk sending the same letter again a moment later?
    /// Same segment, same author, same subject and body, inside
    /// <see cref="RepeatWindow"/>. The caller keeps the previous letter itself.
    /// </summary>
    public static bool IsRepeat(
        string? previousSubject,
        string? previousBody,
        string? previousSegment,
        Guid? previousAuthorId,
        DateTimeOffset? previousAt,
        string subject,
        string body,
        string? segment,
        Guid? authorId,
        DateTimeOffset utcNow)
    {
        if (previousAt is null) return false;
        if (utcNow - previousAt.Value >= RepeatWindow) return false;
        if (!string.Equals(previousSegment, segment, StringComparison.Ordinal)) return false;
        if (previousAuthorId != authorId) return false;
        if (!string.Equals((previousSubject ?? "").Trim(), subject.Trim(), StringComparison.Ordinal)) return false;
        return string.Equals((previousBody ?? "").Trim(), body.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// What the desk reads back after a send, in words a desk user expects.
    /// Plural only above one, so a single letter does not read "letters".
    /// </summary>
    public static string ResultNote(int sent, int failed, int stub)
    {
        var parts = new List<string>();
        if (sent > 0) parts.Add(sent == 1 ? "Sent to 1 author." : $"Sent to {sent} authors.");
        if (failed > 0) parts.Add(failed == 1 ? "1 letter could not be delivered." : $"{failed} letters could not be delivered.");
        if (stub > 0) parts.Add(stub == 1 ? "Mail is not configured. 1 letter was kept in the stub outbox and was not delivered." : $"Mail is not configured. {stub} letters were kept in the stub outbox and were not delivered.");
        return parts.Count == 0 ? "Nothing was sent." : string.Join(' ', parts);
    }

    /// <summary>
    /// A send key built from the letter row and the author.
    /// </summary>
    public static string IdempotencyKey(Guid replyId, Guid userId)
        => $"nps-reply:{replyId:D}:{userId:D}";

    /// <summary>Link a letter carries so the author can ask for no more.</summary>
    public static string UnsubscribeUrl(string origin, string token)
        => Join(origin, UnsubscribePath) + "?t=" + Uri.EscapeDataString(token ?? "");

    /// <summary>Page a stopped author lands on, good or bad.</summary>
    public static string UnsubscribedUrl(string origin, bool ok)
    {
        var state = ok ? "ok=1" : "error=1";
        return Join(origin, UnsubscribedPath) + "?" + state;
    }

    private static string Join(string? origin, string path)
    {
        var o = (origin ?? "").Trim().TrimEnd('/');
        if (o.Length == 0) o = "https://app.belretor.example";
        var p = path.StartsWith('/') ? path : "/" + path;
        return o + p;
    }
}
