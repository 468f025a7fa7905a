using System.Text.RegularExpressions;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// Pure rules for ARC rounds: expiry, feedback validation, status ordering,
/// snapshot shaping, and watermark text. No database and no file or mail work.
public static class ArcRoundRules
{
    /// Default expiry for a new round.
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromDays(30);

    public const int MaxNameLength = 200;
    public const int MaxCommentLength = 4000;
    public const int MaxQuoteLength = 2000;
    public const int MaxReaders = 25;

    /// Shown when start-send is clicked with every reader already contacted.
    public const string AlreadySentMessage = "Everyone on this round has already been sent a copy.";

    /// Shown when start-send hits the one-open-round-per-book guard.
    public const string OneOpenMessage = "This book already has an open round. Revoke it before starting another snapshot.";

    /// How long a claim in mail_status 'sending' counts as still in progress.
    public static readonly TimeSpan SendClaimLease = TimeSpan.FromMinutes(5);

    public static DateTimeOffset DefaultExpiresAt(DateTimeOffset now) => now.Add(DefaultTtl);

    private static readonly Regex EmailPattern = new(
        @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string? ValidateReader(string name, string? email, bool requireEmail = false)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Reader name is required.";
        }

        if (name.Trim().Length > MaxNameLength)
        {
            return $"Reader name must be {MaxNameLength} characters or fewer.";
        }

        if (requireEmail && string.IsNullOrWhiteSpace(email))
        {
            return "Email is required so we can send this copy.";
        }

        if (!string.IsNullOrWhiteSpace(email))
        {
            var trimmed = email.Trim();
            if (trimmed.Length > MaxNameLength)
            {
                return "Email is too long.";
            }

            if (!EmailPattern.IsMatch(trimmed))
            {
                return "Email must look like a real address.";
            }
        }

        return null;
    }

    /// Checks how many readers one send may go to.
    public static string? ValidateSendCount(int count)
    {
        if (count < 1) return "Add a reader first.";
        if (count > MaxReaders) return $"A round can send to {MaxReaders} readers at a time.";
        return null;
    }

    /// Whether a reader has been given their copy, including while the claim is
    /// still fresh enough that another caller should not re-send.
    public static bool AlreadyContacted(string? mailStatus, DateTimeOffset? mailedAt = null, DateTimeOffset? now = null)
    {
        if (mailStatus == MailStatuses.Sent || mailStatus == MailStatuses.Stub) return true;
        if (mailStatus != MailStatuses.Sending || mailedAt is null) return false;
        var at = now ?? DateTimeOffset.UtcNow;
        return at - mailedAt.Value < SendClaimLease;
    }

    /// Validates a feedback submission. Every kind needs a comment; the other
    /// notes and the recommendation are optional.
    public static string? ValidateFeedback(
        string? comment,
        string? quote,
        string? suggestedLine,
        string? kind = null,
        string? whatWorked = null,
        string? whatDidnt = null,
        string? charactersNote = null,
        string? pacingNote = null,
        string? recommend = null)
    {
        if (string.IsNullOrWhiteSpace(comment))
        {
            return kind == ArcFeedbackKinds.Report ? "Overall thoughts are required." : "A comment is required.";
        }

        if (comment.Trim().Length > MaxCommentLength)
        {
            return $"Comment must be {MaxCommentLength} characters or fewer.";
        }

        if (!ArcFeedbackKinds.IsValid(ArcFeedbackKinds.Normalise(kind)))
        {
            return "Unknown feedback kind.";
        }

        if (!ArcRecommend.IsValid(recommend))
        {
            return "Choose whether you would recommend this.";
        }

        if (quote is { Length: > MaxQuoteLength })
        {
            return $"Quote must be {MaxQuoteLength} characters or fewer.";
        }

        if (suggestedLine is { Length: > MaxQuoteLength })
        {
            return $"Suggested line must be {MaxQuoteLength} characters or fewer.";
        }

        if (TooLong(whatWorked) || TooLong(whatDidnt) || TooLong(charactersNote) || TooLong(pacingNote))
        {
            return $"Each note must be {MaxCommentLength} characters or fewer.";
        }

        return null;
    }

    private static bool TooLong(string? value) => value is { Length: > MaxCommentLength };

    /// Whether a round can still be read: open, not expired, not revoked round-wide,
    /// and not revoked for this reader.
    public static bool CanRead(
        string roundStatus,
        DateTimeOffset? expiresAt,
        DateTimeOffset? roundRevokedAt,
        DateTimeOffset? readerRevokedAt,
        DateTimeOffset now)
    {
        if (!string.Equals(roundStatus, ArcRoundStatuses.Open, StringComparison.Ordinal))
        {
            return false;
        }

        if (roundRevokedAt is not null || readerRevokedAt is not null)
        {
            return false;
        }

        if (expiresAt is { } exp && exp <= now)
        {
            return false;
        }

        return true;
    }

    /// Reader status after a successful open. Other statuses stay as they are.
    public static string StatusOnOpen(string current) => current switch
    {
        ArcReaderStatuses.Invited => ArcReaderStatuses.Opened,
        ArcReaderStatuses.Opened => ArcReaderStatuses.Reading,
        _ => current
    };

    /// Whether feedback from this reader should still be accepted and shown.
    public static bool CanLeaveFeedback(string readerStatus, DateTimeOffset? readerRevokedAt)
    {
        if (readerRevokedAt is not null) return false;
        return !string.Equals(readerStatus, ArcReaderStatuses.Declined, StringComparison.Ordinal);
    }

    public static string WatermarkLine(string name, string? email, Guid roundId, DateTimeOffset date)
    {
        var who = string.IsNullOrWhiteSpace(email)
            ? name.Trim()
            : name.Trim() + " / " + email.Trim();
        return $"{who} / round {roundId:N} / {date.UtcDateTime:yyyy-MM-dd}";
    }

    /// Path-only invite URL; callers prefix origin when sending mail.
    public static string InvitePath(string token) => "/read/" + token.Trim();

    public static string InviteUrl(string? origin, string token) =>
        (origin ?? "").Trim().TrimEnd('/') + InvitePath(token);

    public static string EpubFileName(string bookTitle) => FileSlug.From(bookTitle) + "-review-copy.epub";

    public static string PdfFileName(string bookTitle) => FileSlug.From(bookTitle) + "-review-copy.pdf";

    public static string EpubPath(string token) => InvitePath(token) + "/epub";

    public static string PdfPath(string token) => InvitePath(token) + "/pdf";

    /// Replaces the first occurrence of `quote` in `body` with `suggested`.
    /// When `quote` is empty, appends the suggestion on a new line. Returns null
    /// when the quote does not appear verbatim.
    public static string? ApplySuggestedLine(string body, string? quote, string suggested)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(suggested);

        if (string.IsNullOrEmpty(quote))
        {
            return body + (body.EndsWith('\n') ? "" : "\n") + suggested;
        }

        var index = body.IndexOf(quote, StringComparison.Ordinal);
        if (index < 0)
        {
            return null;
        }

        return body[..index] + suggested + body[(index + quote.Length)..];
    }

    /// Snapshot row shape for insertion by the application layer.
    public static ArcChapterSnapshot Snapshot(Guid roundId, Chapter chapter)
    {
        return new ArcChapterSnapshot
        {
            Id = Guid.NewGuid(),
            RoundId = roundId,
            ChapterId = chapter.Id,
            SortOrder = chapter.SortOrder,
            Title = chapter.Title,
            BodyMarkdown = chapter.BodyMarkdown ?? "",
            ChapterNumber = chapter.ChapterNumber,
            Kind = ChapterKinds.Normalise(chapter.Kind)
        };
    }
}
