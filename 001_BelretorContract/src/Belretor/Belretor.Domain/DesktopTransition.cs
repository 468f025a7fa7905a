namespace Belretor.Domain;

/// <summary>
/// The web-to-desktop transition: what the website still offers, and where a
/// signed-in writer lands. This is pure data, no state.
/// </summary>
public static class DesktopTransition
{
    /// <summary>The web path of the desktop page.</summary>
    public const string Path = "/desktop";

    /// <summary>
    /// The shown reason a new web registration is refused.
    /// </summary>
    public const string RegistrationClosed =
        "New web accounts are closed while Belretor moves to desktop. Existing authors "
        + "can still sign in and download their work.";

    /// <summary>
    /// Where a sign-in lands. Ordinary account, billing, connect and download
    /// pages are kept; everything else goes to the account page.
    /// </summary>
    public static string AfterSignIn(string safePath)
    {
        var bare = safePath.Split('?', 2)[0];
        var kept = bare == "/account"
            || bare.StartsWith("/account/", StringComparison.Ordinal)
            || bare == "/cloud/billing"
            || bare == "/cloud/connect"
            || bare.StartsWith("/downloads/", StringComparison.Ordinal);
        return kept ? safePath : "/account";
    }

    /// <summary>
    /// The one URL the desktop page's download button uses.
    ///
    /// Returns the absolute URI, or null when the configured text is not https
    /// on the default port, without user info, on a Belretor host.
    /// </summary>
    public static string DownloadUrl(string configured)
    {
        if (!Uri.TryCreate(configured, UriKind.Absolute, out var uri)
            || uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo.Length > 0)
            return null;
        return uri.Host is "belretor.example" or "www.belretor.example" or "app.belretor.example"
            ? uri.AbsoluteUri
            : null;
    }
}
