namespace Belretor.Domain;

/// <summary>
/// Pure rules for the admin feedback letter.
/// A feedback letter is not marketing and is not a write reminder. It goes only to authors who
/// asked for occasional product news.
///
/// This file holds the decidable pieces: who can receive the letter, checking and editing its
/// body, the result note, and the links it carries.
/// </summary>
public static class FeedbackAskRules
{
    public const int SubjectMaxLength = 120;
    public const int BodyMaxLength = 4000;
    public const int MaxRecipients = 500;
    public const int HistoryLimit = 20;

    /// <summary>
    /// Stops the notes for the author the token names. Public and stateless, like the writing reminder path.
    /// </summary>
    public const string UnsubscribePath = "/news/unsubscribe";

    public const string UnsubscribedPath = "/news/unsubscribed";

    public const string PreviewStopToken = "preview";

    /// <summary>
    /// Stand-in when the name is blank. Never blank.
    /// </summary>
    public const string StandInName = "there";

    /// <summary>
    /// A whole paragraph holding only this token stands for the feedback button. The readable
    /// body shows it as the button label.
    /// </summary>
    public const string FeedbackMarker = "[[feedback]]";

    public const string ButtonLabel = "Send feedback";

    public const string ClosingLine = "Sign in and send a note from the desk. It comes back to me. The manuscript stays where it is.";

    public const string Footer = "This note goes only to authors who asked for occasional product news.";

    public const string UnsubscribeLabel = "Stop these notes";

    public const string ManageLabel = "Email preference";

    public static string Greeting(string name)
    {
        var stand = string.IsNullOrWhiteSpace(name) ? FeedbackAskRules.StandInName : name.Trim();
        return $"Hello {stand}.";
    }

    /// <summary>
    /// An author, opted in, email confirmed, login on, a non-blank address.
    /// </summary>
    public static bool CanReceive(bool isAuthor, bool marketingOptIn, bool emailConfirmed, bool loginDisabled, string email)
    {
        return isAuthor && marketingOptIn && emailConfirmed && !loginDisabled && !string.IsNullOrWhiteSpace(email);
    }

    public static string? BlockReason(bool exists, bool isAuthor, bool marketingOptIn, bool emailConfirmed, bool loginDisabled, string email)
    {
        if (!exists)
        {
            return "No author with that id.";
        }

        if (!isAuthor)
        {
            return "This account is not an author.";
        }

        if (string.IsNullOrWhiteSpace(email))
        {
            return "This author has no email address.";
        }

        if (!emailConfirmed)
        {
            return "This author's email is not confirmed.";
        }

        if (!marketingOptIn)
        {
            return "This author has not opted in to product news.";
        }

        if (loginDisabled)
        {
            return "Login is disabled, so this letter stays unsent.";
        }

        return null;
    }

    public static string AudienceLabel(Guid? targetUserId)
        => targetUserId is null ? "Everyone who opted in" : "One author";

    /// <summary>
    /// Returns an error or null. The subject and the message must not be blank, both have a
    /// length limit, and there is at most one feedback button paragraph.
    /// </summary>
    public static string? Validate(string subject, string? body)
    {
        var title = FeedbackAskRules.NormaliseSubject(subject);
        if (title.Length == 0)
        {
            return "Write a subject.";
        }

        if (title.Length > FeedbackAskRules.SubjectMaxLength)
        {
            return $"Keep the subject to {FeedbackAskRules.SubjectMaxLength} characters.";
        }

        var readable = (body ?? "").Trim();
        if (readable.Length == 0 || FeedbackAskRules.Paragraphs(readable).Count == 0)
        {
            return "Write a message.";
        }

        var buttons = FeedbackAskRules.Paragraphs(readable).Count(FeedbackAskRules.IsFeedbackLine);
        if (buttons > 1)
        {
            return "The feedback button can sit in one place.";
        }

        if (readable.Length > FeedbackAskRules.BodyMaxLength)
        {
            return $"Keep the message to {FeedbackAskRules.BodyMaxLength} characters.";
        }

        return null;
    }

    /// <summary>True when a paragraph is only the feedback token, whatever its case.</summary>
    public static bool IsFeedbackLine(string? line)
        => string.Equals((line ?? "").Trim(), FeedbackAskRules.FeedbackMarker, StringComparison.OrdinalIgnoreCase);

    public static bool HasFeedback(string? body)
        => FeedbackAskRules.Paragraphs(body).Any(FeedbackAskRules.IsFeedbackLine);

    /// <summary>
    /// Ensure the feedback button paragraph is present: add the one paragraph at the end when it
    /// is missing. There must not be a second.
    /// </summary>
    public static string WithFeedback(string? body)
    {
        var rows = FeedbackAskRules.RawLines(body);
        if (rows.Any(FeedbackAskRules.IsFeedbackLine))
        {
            return string.Join('\n', rows);
        }

        rows.Add(FeedbackAskRules.FeedbackMarker);
        return string.Join('\n', rows);
    }

    /// <summary>
    /// Remove the marker paragraph. Other paragraphs keep their blank lines.
    /// </summary>
    public static string WithoutFeedback(string? body)
    {
        var rows = FeedbackAskRules.RawLines(body)
            .Where(line => !FeedbackAskRules.IsFeedbackLine(line))
            .ToList();
        return string.Join('\n', FeedbackAskRules.TrimBlankEdges(rows));
    }

    /// <summary>True when this direction can move the marker paragraph.</summary>
    public static bool CanMoveFeedback(string? body, int direction)
    {
        if (direction == 0)
        {
            return false;
        }

        var rows = FeedbackAskRules.RawLines(body);
        var at = FeedbackAskRules.IndexOfFeedback(rows);
        if (at < 0)
        {
            return false;
        }

        return direction < 0 ? FeedbackAskRules.PreviousContent(rows, at) >= 0 : FeedbackAskRules.NextContent(rows, at) >= 0;
    }

    /// <summary>
    /// Move the marker paragraph one step up or down, swapping with the nearest other text. A
    /// positive direction moves it later. Return the body unchanged when there is no valid swap.
    /// </summary>
    public static string MoveFeedback(string? body, int direction)
    {
        var rows = FeedbackAskRules.RawLines(body);
        var at = FeedbackAskRules.IndexOfFeedback(rows);
        if (at < 0 || direction == 0)
        {
            return string.Join('\n', rows);
        }

        if (direction < 0)
        {
            var prev = FeedbackAskRules.PreviousContent(rows, at);
            if (prev < 0)
            {
                return string.Join('\n', rows);
            }

            var above = rows[prev].Trim();
            rows.RemoveAt(prev);
            at = FeedbackAskRules.IndexOfFeedback(rows);
            rows.Insert(at + 1, above);
        }
        else
        {
            var next = FeedbackAskRules.NextContent(rows, at);
            if (next < 0)
            {
                return string.Join('\n', rows);
            }

            var below = rows[next].Trim();
            rows.RemoveAt(next);
            at = FeedbackAskRules.IndexOfFeedback(rows);
            rows.Insert(at, below);
        }

        return string.Join('\n', FeedbackAskRules.TrimBlankEdges(rows));
    }

    /// <summary>
    /// The body with the marker shown as "Send feedback".
    /// </summary>
    public static string ReadableBody(string? body)
    {
        var rows = FeedbackAskRules.RawLines(body).Select(line => FeedbackAskRules.IsFeedbackLine(line) ? FeedbackAskRules.ButtonLabel : line);
        return string.Join('\n', rows);
    }

    public static string NormaliseSubject(string? subject)
    {
        var oneLine = (subject ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        while (oneLine.Contains("  ", StringComparison.Ordinal))
        {
            oneLine = oneLine.Replace("  ", " ", StringComparison.Ordinal);
        }

        return oneLine;
    }

    public static IReadOnlyList<string> Paragraphs(string? body)
    {
        var everyLine = (body ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();
        return everyLine;
    }

    /// <summary>
    /// A second send inside this window with the same subject and body counts as a repeat.
    /// </summary>
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(2);

    public static bool IsRepeat(string? previousSubject, string? previousBody, DateTimeOffset? previousAt, string subject, string body, DateTimeOffset utcNow)
    {
        if (previousAt is not { } then)
        {
            return false;
        }

        if (utcNow - then >= FeedbackAskRules.RepeatWindow)
        {
            return false;
        }

        return string.Equals((previousSubject ?? "").Trim(), subject.Trim(), StringComparison.Ordinal) &&
               string.Equals((previousBody ?? "").Trim(), body.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// A plain result note: how many landed. Stub is not a real route, so it is named on its
    /// own and not called a send.
    /// </summary>
    public static string ResultNote(int sent, int failed, int stub)
    {
        var parts = new List<string>();
        if (sent > 0)
        {
            parts.Add(sent == 1 ? "Sent to 1 author." : $"Sent to {sent} authors.");
        }

        if (failed > 0)
        {
            parts.Add(failed == 1 ? "1 letter could not be delivered." : $"{failed} letters could not be delivered.");
        }

        if (stub > 0)
        {
            parts.Add(stub == 1
                ? "Mail is not configured. 1 letter was kept in the stub outbox and was not delivered."
                : $"Mail is not configured. {stub} letters were kept in the stub outbox and were not delivered.");
        }

        return parts.Count == 0 ? "Nothing was sent." : string.Join(' ', parts);
    }

    /// <summary>
    /// One key per mailout and author.
    /// </summary>
    public static string IdempotencyKey(Guid mailoutId, Guid userId)
        => $"feedback-ask:{mailoutId:D}:{userId:D}";

    /// <summary>
    /// The feedback page.
    /// </summary>
    public static string FeedbackUrl(string? origin) => FeedbackAskRules.Join(origin, "/feedback");

    /// <summary>The account settings page.</summary>
    public static string SettingsUrl(string? origin) => FeedbackAskRules.Join(origin, "/settings/account");

    /// <summary>The unsubscribe link carrying the escaped token.</summary>
    public static string UnsubscribeUrl(string? origin, string token)
        => FeedbackAskRules.Join(origin, FeedbackAskRules.UnsubscribePath) + "?t=" + Uri.EscapeDataString(token ?? "");

    /// <summary>
    /// Absolute landing page URL after unsubscribing.
    /// </summary>
    public static string UnsubscribedUrl(string? origin, bool ok)
    {
        var query = ok
            ? $"ok=1"
            : "error=1";
        return FeedbackAskRules.Join(origin, FeedbackAskRules.UnsubscribedPath) + "?" + query;
    }

    private static string Join(string? origin, string path)
    {
        var root = (origin ?? "").Trim().TrimEnd('/');
        if (root.Length == 0)
        {
            root = "https://app.belretor.com";
        }

        var safe = path.StartsWith('/') ? path : "/" + path;
        return root + safe;
    }

    /// <summary>
    /// The body as lines, whole body trimmed, empty body gives nothing.
    /// </summary>
    private static List<string> RawLines(string? body)
    {
        var raw = (body ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
        if (raw.Length == 0)
        {
            return new List<string>();
        }

        return raw.Split('\n').ToList();
    }

    private static int IndexOfFeedback(List<string> rows)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            if (FeedbackAskRules.IsFeedbackLine(rows[i]))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Closest non-blank, non-marker row above. Negative when there is none.</summary>
    private static int PreviousContent(List<string> rows, int at)
    {
        for (var i = at - 1; i >= 0; i--)
        {
            if (rows[i].Trim().Length > 0 && !FeedbackAskRules.IsFeedbackLine(rows[i]))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Closest non-blank, non-marker row below. Negative when there is none.</summary>
    private static int NextContent(List<string> rows, int at)
    {
        for (var i = at + 1; i < rows.Count; i++)
        {
            if (rows[i].Trim().Length > 0 && !FeedbackAskRules.IsFeedbackLine(rows[i]))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Blank lines at the top and bottom go, but a blank line kept where there is real text
    /// around it stays there.
    /// </summary>
    private static List<string> TrimBlankEdges(List<string> rows)
    {
        while (rows.Count > 0 && rows[0].Trim().Length == 0)
        {
            rows.RemoveAt(0);
        }

        while (rows.Count > 0 && rows[^1].Trim().Length == 0)
        {
            rows.RemoveAt(rows.Count - 1);
        }

        return rows;
    }
}
