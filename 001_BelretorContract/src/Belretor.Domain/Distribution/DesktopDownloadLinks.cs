using System;

namespace Belretor.Domain.Distribution;

/// Download hrefs for the desktop Writer installers: either the public
/// download host or, when none is configured, the downloads page.
public static class DesktopDownloadLinks
{
    public const string PublicHost = "downloads.belretor.com";

    /// Validates a configured download base URL. Empty, relative, non-https,
    /// foreign-host, or credentialed/query/fragment values are rejected; a valid
    /// value yields the canonical public base.
    public static string? PublicBase(string? configured)
    {
        if (string.IsNullOrWhiteSpace(configured))
        {
            return null;
        }
        // Surrounding whitespace is trimmed before parsing, so a padded setting still validates.
        if (!Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }
        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // IdnHost is the punycode form, so a Unicode lookalike of the host does not match.
        if (!string.Equals(uri.IdnHost, PublicHost, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (!string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            return null;
        }
        return "https://downloads.belretor.com";
    }

    /// Installers are redirected only when requested and a public base is set.
    public static bool RedirectInstallers(bool requested, string? publicBase)
    {
        return requested && publicBase is not null;
    }

    public static string InstallerUrl(string version, string fileName, string? publicBase)
    {
        // publicBase must have no trailing slash, as PublicBase returns it.
        return publicBase is null
            ? $"https://belretor.com/downloads/{version}/{fileName}"
            : $"{publicBase}/desktop-releases/{version}/{fileName}";
    }
}
