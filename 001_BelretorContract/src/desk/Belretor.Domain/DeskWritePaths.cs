/*
 * Decides which requests a download-only desk must refuse. Reads pass, paths outside /api/v1/
 * pass, and a write under /api/v1/ passes only when IsAllowedWrite names it. Every check first
 * runs the path through Normalise, which drops the query string, trailing slashes and case. IsTalk
 * is a separate substring test for routes that spend credits.
 */
namespace Belretor.Domain;

/// <summary>
/// The exact write endpoints Download only still allows. Everything else under
/// <c>/api/v1</c> is blocked, so a new write route cannot slip through by accident.
/// </summary>
public static class DeskWritePaths
{
    public static bool IsBlocked(string method, string path)
    {
        // A null method becomes empty, which is not one of the read methods, so the path checks
        // still run.
        var m = (method ?? "").Trim().ToUpperInvariant();
        if (m is "GET" or "HEAD" or "OPTIONS")
        {
            return false;
        }

        var p = Normalise(path);
        // Only paths with the "/api/v1/" prefix are judged. After trailing slashes are trimmed,
        // "/api/v1/" itself becomes "/api/v1" and is not blocked.
        if (p.Length == 0 || !p.StartsWith("/api/v1/", StringComparison.Ordinal))
        {
            return false;
        }

        if (IsAllowedWrite(p))
        {
            return false;
        }

        return true;
    }

    public static bool IsAllowedWrite(string path)
    {
        var p = Normalise(path);
        // Exact arms must match the whole normalised path. Prefix arms accept anything that starts
        // with that text, for example "/api/v1/settings/ai/keys". Book routes must carry a GUID
        // between the books prefix and the suffix.
        return p switch
        {
            "/api/v1/billing/checkout" or "/api/v1/billing/cloud/checkout" or "/api/v1/billing/cloud/portal"
            or "/api/v1/billing/cloud/reconcile" or "/api/v1/billing/portal" or "/api/v1/billing/sync"
            or "/api/v1/billing/cancel-at-period-end"
            or "/api/v1/settings/appearance" or "/api/v1/settings/spelling" or "/api/v1/export-jobs" => true,
            _ when p.StartsWith("/api/v1/settings/ai", StringComparison.Ordinal) => true,
            _ when p.StartsWith("/api/v1/settings/reminders", StringComparison.Ordinal) => true,
            _ when p.StartsWith("/api/v1/account", StringComparison.Ordinal)
                 || p.StartsWith("/api/v1/feedback", StringComparison.Ordinal)
                 || p.StartsWith("/api/v1/nps", StringComparison.Ordinal)
                 || p.StartsWith("/api/v1/whats-new", StringComparison.Ordinal) => true,
            _ when IsBookPreviewRebuild(p) => true,
            _ when IsBookKindleSend(p) => true,
            _ => false,
        };
    }

    /// <summary>
    /// Talk and converse calls an AI model and spends credits. They are blocked on Download only.
    /// </summary>
    public static bool IsTalk(string path)
    {
        var p = Normalise(path);
        // Matches the text anywhere in the normalised path, so "/api/v1/books/x/talk" counts as
        // talk.
        return p.Contains("/talk", StringComparison.Ordinal)
               || p.Contains("/converse", StringComparison.Ordinal);
    }

    private static bool IsBookPreviewRebuild(string path)
    {
        if (!path.StartsWith("/api/v1/books/", StringComparison.Ordinal)
            || !path.EndsWith("/preview", StringComparison.Ordinal)
            || path.Length < "/api/v1/books/".Length + "/preview".Length)
        {
            return false;
        }

        // Takes the segment between the prefix and the suffix; for "/api/v1/books/<guid>/preview"
        // that is the GUID. The length check keeps the range valid. An empty middle fails
        // TryParse, which accepts lowercase.
        var mid = path["/api/v1/books/".Length..^"/preview".Length];
        return Guid.TryParse(mid, out _);
    }

    private static bool IsBookKindleSend(string path)
    {
        if (!path.StartsWith("/api/v1/books/", StringComparison.Ordinal)
            || !path.EndsWith("/kindle", StringComparison.Ordinal)
            || path.Length < "/api/v1/books/".Length + "/kindle".Length)
        {
            return false;
        }

        var mid = path["/api/v1/books/".Length..^"/kindle".Length];
        return Guid.TryParse(mid, out _);
    }

    private static string Normalise(string path)
    {
        var p = (path ?? "").Trim();
        var q = p.IndexOf('?', StringComparison.Ordinal);
        if (q >= 0)
        {
            p = p[..q];
        }

        // For example, " /API/V1/Billing/Sync/?x=1 " becomes "/api/v1/billing/sync".
        return p.TrimEnd('/').ToLowerInvariant();
    }
}
