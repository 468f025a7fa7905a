namespace Belretor.Domain;

// Pure rules for the published account's server-owned cloud portal. The account
// keeps authentication and billing only; the books live in a user-managed
// binding to the sovereign portal named in spec §39 and spec §45.1. These
// decisions are shared by the middleware and every forwarded DTO so the two
// cannot drift.
public static class AccountPortalRules
{
    /// <summary>Path without the query string, trailing slash, or letter case, for comparison.</summary>
    public static string Path(string path) =>
        (path ?? "").Split('?', 2)[0].TrimEnd('/').ToLowerInvariant();

    /// <summary>
    /// True when a request to the published account is an old desktop's write to
    /// a book library. The account served as a whole writing server before phase
    /// 11 split writing to the portal, so a build may still save or sync to the
    /// account. Reads, the account's own routes (account, auth, ops, cloud,
    /// billing, settings, feedback, nps, what's new) and everything outside the
    /// book API stay reachable.
    /// </summary>
    public static bool IsRetiredWrite(string method, string path)
    {
        var verb = method?.ToUpperInvariant();
        if (verb is "GET" or "HEAD" or "OPTIONS")
            return false;

        var p = Path(path);
        if (!p.StartsWith("/api/v1/", StringComparison.Ordinal))
            return false;

        return !Under(p, "/api/v1/account")
            && !Under(p, "/api/v1/auth")
            && !Under(p, "/api/v1/ops")
            && !Under(p, "/api/v1/cloud")
            && !Under(p, "/api/v1/billing/cloud")
            && p != "/api/v1/billing/portal"
            && p != "/api/v1/billing/sync"
            && p != "/api/v1/billing/cancel-at-period-end"
            && !Under(p, "/api/v1/settings")
            && !Under(p, "/api/v1/feedback")
            && !Under(p, "/api/v1/nps")
            && !Under(p, "/api/v1/whats-new");
    }

    /// <summary>
    /// The one old request a desktop can still send that is not a mistake, so it
    /// is refused but stays out of the action log. An unsigned-in desktop's first
    /// backup attempt posts a <c>.belretor-backup</c> zip at
    /// <c>/api/v1/cloud/libraries/{uuid}/sync</c>, which used to be a library's
    /// manifest import. The account no longer has that table, the portal does,
    /// and the editor already handles this answer by keeping the backup in the
    /// pending upload queue and sending it again after sign-in. It fires on every
    /// request of every debounced save while that stays empty, so reporting it
    /// turned the action log into a wall the author had to scroll past to find
    /// the saves that were broken.
    /// </summary>
    public static bool IsCloudUpload(string method, string path)
    {
        if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
            return false;

        var parts = Path(path).Split('/');
        return parts is { Length: 7 }
            && parts[0] == "" && parts[1] == "api" && parts[2] == "v1"
            && parts[3] == "cloud" && parts[4] == "libraries"
            && Guid.TryParse(parts[5], out _)
            && parts[6] == "sync";
    }

    // Exact component match: "/api/v1/billing" must not capture "/api/v1/billing-foo".
    public static bool Under(string path, string prefix) =>
        path == prefix || path.StartsWith(prefix + "/", StringComparison.Ordinal);
}
