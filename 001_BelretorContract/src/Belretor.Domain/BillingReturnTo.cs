namespace Belretor.Domain;

/// <summary>
/// Validates the browser origin the client may send for Checkout and Billing return URLs.
/// Only https origins, or http on loopback, are accepted; callers pair this with a server-side public-origin allowlist.
/// </summary>
public static class BillingReturnTo
{
    public static bool TryOrigin(string? value, out string origin) =>
        TryParseOrigin(value, out origin);

    /// <summary>
    /// Accept an explicit origin field if it is https, or http on loopback when dev allows it
    /// and the configured public base agrees. Missing origin falls back to the configured base.
    /// </summary>
    public static bool TryOrigin(string? value, string publicOrigin, bool allowLoopback, out string origin)
    {
        origin = "";
        var configured = NormaliseOrigin(publicOrigin);
        var hasExplicit = !string.IsNullOrWhiteSpace(value);
        if (TryParseOrigin(value, out var parsed))
        {
            var sameAsConfigured = !string.IsNullOrEmpty(configured) &&
                                   OriginsEqual(parsed, configured);
            var loopbackDev = (allowLoopback || IsLoopback(configured)) && IsLoopback(parsed);
            if (sameAsConfigured)
            {
                origin = configured;
                return true;
            }

            if (loopbackDev)
            {
                origin = string.IsNullOrEmpty(configured) ? parsed : configured;
                return true;
            }

            return false;
        }

        if (hasExplicit || string.IsNullOrEmpty(configured))
            return false;

        origin = configured;
        return true;
    }

    public static string SuccessUrl(string origin) =>
        origin.TrimEnd('/') + "/settings/billing?billing=success&session_id={CHECKOUT_SESSION_ID}";

    public static string CancelUrl(string origin) =>
        origin.TrimEnd('/') + "/settings/billing?billing=cancel";

    public static string PortalReturn(string origin) =>
        origin.TrimEnd('/') + "/settings/billing";

    static bool TryParseOrigin(string? value, out string origin)
    {
        origin = "";
        if (!Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out var uri))
            return false;

        if (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
            return false;

        origin = uri.GetLeftPart(UriPartial.Authority);
        return true;
    }

    static string NormaliseOrigin(string? value)
    {
        var raw = (value ?? "").Trim();
        if (raw.Length == 0)
            return "";
        if (Uri.TryCreate(raw, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            return uri.GetLeftPart(UriPartial.Authority);
        }
        return "";
    }

    static bool OriginsEqual(string left, string right)
    {
        if (!Uri.TryCreate(left, UriKind.Absolute, out var a) ||
            !Uri.TryCreate(right, UriKind.Absolute, out var b))
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) &&
               a.Port == b.Port;
    }

    static bool IsLoopback(string origin) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
        uri.IsLoopback;
}
