using System;

namespace Belretor.Domain;

/// <summary>
/// One place that names the routes the settings surface is made of, and the
/// one translation of a link somebody bookmarked from before it was.
/// </summary>
/// <remarks>
/// Three sources wrote bare URL strings against the settings surface - the page's own navigation, the
/// redirect from the old URL, and the product status line - so a route that once moved to another page
/// left the others sending visitors the wrong way. A destination read from the record can be renamed; a
/// string typed twice cannot, and that is how this drifted.
///
/// <para>
/// One entry, not one per page, and the distinction is deliberate. A legislation that names each part of
/// itself settles nothing: the part is what the reader came to change, and a bookmark has no part.
/// </para>
/// </remarks>
public static class SettingsRoutes
{
    /// <summary>The settings overview, which is also what the retired settings page redirects to.</summary>
    public const string Overview = "/settings";
    /// <summary>Account details.</summary>
    public const string Account = "/settings/account";
    /// <summary>About the author and publisher.</summary>
    public const string About = "/settings/about";
    /// <summary>Passkeys and sign-out; the live home of the retired account tab.</summary>
    public const string Security = "/settings/security";
    /// <summary>Appearance.</summary>
    public const string Appearance = "/settings/appearance";
    /// <summary>Spelling dictionary.</summary>
    public const string Dictionary = "/settings/dictionary";
    /// <summary>The local AI service.</summary>
    public const string Ai = "/settings/ai";
    /// <summary>Local writing reminders.</summary>
    public const string Reminders = "/settings/reminders";
    /// <summary>Hosted credits, products and credit packs.</summary>
    public const string Work = "/settings/work";
    /// <summary>Plan and billing method.</summary>
    public const string Billing = "/settings/billing";

    /// <summary>The Desk - feedback, bug reports and what we are working on. Not a settings page, but the
    /// link taught everywhere account details used to be.</summary>
    public const string Feedback = "/feedback";

    /// <summary>What has changed since the reader last looked.</summary>
    public const string WhatsNew = "/whats-new";

    /// <summary>
    /// Where an old settings URL sends its visitor now - a path on the settings surface, or null when the
    /// URL is not one the surface ever had.
    /// </summary>
    /// <remarks>
    /// Takes the raw URL rather than its parts because a status line has to serve two different shapes of
    /// destination and could not say which without this parsing it anyway. A fragment routes *below* the
    /// page, so section names and subscreen names redirect to different places: <c>#plan</c> is the Plan &amp;
    /// payment section the retired account tab had, which is not the account page.
    ///
    /// <para>
    /// A query is not part of what this matches, and must be carried across by whoever follows it: the
    /// return target at launch, and a checkout id. A destination that also owned its query would have to
    /// refuse to be reached with one - a return target would then redirect *away* to the right page and
    /// drop where the user was coming from, and a checkout id would bounce off a plans page that cannot
    /// act on it. A route with no opinion about queries lets every caller keep theirs, and is followable
    /// by anything that can already follow a path.
    /// </para>
    /// </remarks>
    public static string? LegacyTarget(string? uri)
    {
        var trimmed = (uri ?? "").Trim();
        if (trimmed.Length == 0)
            return null;

        // An absolute http(s) URL is reduced to its path, query and fragment.
        if (HasHttpScheme(trimmed) && Uri.TryCreate(trimmed, UriKind.Absolute, out var absolute))
            trimmed = absolute.PathAndQuery + absolute.Fragment;

        var fragment = "";
        var hash = trimmed.IndexOf('#');
        if (hash >= 0)
        {
            fragment = trimmed[(hash + 1)..];
            trimmed = trimmed[..hash];
        }

        // The query is split off before the path is normalised, so it is carried across unchanged.
        var query = "";
        var question = trimmed.IndexOf('?');
        if (question >= 0)
        {
            query = trimmed[question..];
            trimmed = trimmed[..question];
        }

        var path = NormalisePath(trimmed);

        if (query.Contains("billing=", StringComparison.OrdinalIgnoreCase))
            return path == Billing ? null : Billing + query;

        var page = fragment switch
        {
            "plan" => Billing,
            // A section inside a page the user may already be *on* - those return null when they are, which
            // is what stops a returning visit to the old URL from parking them on the page they were reading.
            "credits" => $"{Billing}#credits",
            "account" => Account,
            "security" => Security,
            "about" => About,
            "appearance" => Appearance,
            "spelling" or "dictionary" => Dictionary,
            "ai" => Ai,
            "reminders" => Reminders,
            "work" => Work,
            // The workspace titles this page "Desk" and the URL never agreed with that word.
            "desk" => Feedback,
            _ => null,
        };
        if (page is null)
            return null;

        return path == page.Split('#', 2)[0] ? null : page;
    }

    /// <summary>
    /// A case-insensitive http/https check, applied before authority can be interpreted. Matching is
    /// ordinal - a culture comparison would treat an ideographic full stop as a period and read a foreign
    /// authority as one of ours.
    /// </summary>
    private static bool HasHttpScheme(string value) =>
        value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        value.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Normalises a path for comparison only - it never becomes a destination, so "/" is simply what every
    /// bare landing normalises to and has to equal. Case is the one thing kept: <c>Path</c> and <c>path</c>
    /// are different routes on a case-sensitive host, and merging them here would bounce a visitor to a page
    /// that 404s.
    /// </summary>
    private static string NormalisePath(string path)
    {
        var trimmed = (path ?? "").Trim();
        if (trimmed.Length > 1)
            trimmed = trimmed.TrimEnd('/');
        return trimmed.Length == 0 ? "/" : trimmed;
    }
}
