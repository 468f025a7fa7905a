namespace Belretor.Domain;

/// <summary>
/// Validates a local path to send someone back to after sign-in (the URL
/// account/return_urls in spec section 25). Only in-app pages count — never an external URL,
/// never a path that would go straight back to sign-in, and never the back-cover menu's
/// profile API.
/// </summary>
public static class AuthReturnUrls
{
    public const string Fallback = "/account";

    /// <summary>True for a path Belretor's shell may navigate to after authentication.</summary>
    public static bool IsAllowedPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !path.StartsWith('/'))
            return false;

        foreach (var prefix in AllowedPrefixes)
        {
            if (path.Equals(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
            if (path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The local path named in a return parameter, or null when it is absent,
    /// unsafe, or outside the in-app pages listed above. Absolute http(s) URLs
    /// are accepted when their path is allowed, and only that path is kept, so
    /// browser emails and desktop account_url links can both continue after sign-in.
    /// </summary>
    public static string? TryLocal(string? returnUrl)
    {
        if (string.IsNullOrWhiteSpace(returnUrl))
            return null;

        if (returnUrl.Contains('\\', StringComparison.Ordinal)
            || returnUrl.Contains('\0', StringComparison.Ordinal)
            || returnUrl.Contains('\r', StringComparison.Ordinal)
            || returnUrl.Contains('\n', StringComparison.Ordinal)
            || returnUrl.Contains('\t', StringComparison.Ordinal)
            || returnUrl.StartsWith("//", StringComparison.Ordinal))
            return null;

        if (!Uri.TryCreate(returnUrl, UriKind.RelativeOrAbsolute, out var uri))
            return null;

        string path;
        // RelativeOrAbsolute still treats "//host/path" as absolute, so be explicit:
        // protocol-relative network-paths are rejected even when they parse.
        if (uri.IsAbsoluteUri)
        {
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
                return null;
            path = uri.PathAndQuery;
        }
        else if (returnUrl.StartsWith('/'))
        {
            path = returnUrl;
        }
        else
        {
            return null;
        }

        if (path.StartsWith("//", StringComparison.Ordinal) || path.Contains('@', StringComparison.Ordinal))
            return null;

        if (!IsAllowedPath(path.Split('?', 2)[0]))
            return null;

        return path;
    }

    static readonly string[] AllowedPrefixes =
    [
        "/account", "/library", "/books", "/series", "/settings", "/cloud/billing", "/cloud/connect",
        "/cloud/register", "/desktop", "/downloads", "/welcome", "/import", "/suspended", "/pricing", "/read"
    ];
}
