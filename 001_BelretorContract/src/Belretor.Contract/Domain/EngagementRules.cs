using System.Text.RegularExpressions;

namespace Belretor.Domain;

public static class EngagementRules
{
    public const string SourceMarketing = "marketing";

    public const string SourceApi = "api";

    public const string OtherPath = "/other";

    public const string BlogPostPath = "/blog/*";

    public const int MaxPathLength = 200;

    public const int NotFoundStatus = 404;

    public const string HitPath = "/api/v1/engagement";

    private static readonly Regex GuidSegment = new(
        "[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly HashSet<string> MarketingPages = new(StringComparer.OrdinalIgnoreCase)
    {
        "/",
        "/privacy",
        "/terms",
        "/faq",
        "/notes",
        "/blog",
        "/blog/socials",
        "/getting-started",
        BlogPostPath,
        "/changelog",
        "/contact",
        "/error",
        OtherPath
    };

    /// <summary>Normalise the `X-Belretor-Client` header value: web, marketing, admin, or other.</summary>
    public static string NormaliseClient(string? raw)
    {
        if (string.Equals(raw, "web", StringComparison.OrdinalIgnoreCase))
        {
            return "web";
        }

        if (string.Equals(raw, SourceMarketing, StringComparison.OrdinalIgnoreCase))
        {
            return SourceMarketing;
        }

        if (string.Equals(raw, "admin", StringComparison.OrdinalIgnoreCase))
        {
            return "admin";
        }

        return "other";
    }

    /// <summary>Normalise the `X-Belretor-Source` header: marketing is trusted; anything else is api.</summary>
    public static string NormaliseSource(string? raw) => string.Equals(raw, SourceMarketing, StringComparison.OrdinalIgnoreCase)
            ? SourceMarketing
            : SourceApi;

    /// <summary>Normalise an HTTP method to upper-case; empty defaults to GET.</summary>
    public static string NormaliseMethod(string? raw) => string.IsNullOrWhiteSpace(raw) ? "GET" : raw.Trim().ToUpperInvariant();

    /// <summary>Clamp a status code into a sane range; 0 means "not recorded".</summary>
    public static int NormaliseStatus(int status) => status is < 100 or > 599 ? 0 : status;

    /// <summary>Clamp a window request to 7 or 30 days (default 7).</summary>
    public static int ClampDays(int? days) => days == 30 ? 30 : 7;

    /// <summary>Decide whether a hit with the given status counts on the trend line.</summary>
    public static bool IncludeStatus(int status, bool includeNotFound) => includeNotFound || status != NotFoundStatus;

    /// <summary>Parse the `includeNotFound` query value (`1`, `true` or `yes`) into a bool; anything else is false.</summary>
    public static bool ParseIncludeNotFound(string? raw) => string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase);

    /// <summary>Truncate an instant to the start of its UTC hour (minute, second, offset zeroed).</summary>
    public static DateTimeOffset TruncateHourUtc(DateTimeOffset at)
    {
        var u = at.ToUniversalTime();
        return new DateTimeOffset(u.Year, u.Month, u.Day, u.Hour, 0, 0, TimeSpan.Zero);
    }

    /// <summary>
    /// True when the path looks like a static asset, a health probe, or internal
    /// plumbing that should never count as engagement.
    /// </summary>
    public static bool IsSkippedPath(string? path)
    {
        // Normalise first: a bare `?x=1` query string has no path at all and must read as `/`.
        var normalised = NormalisePath(path);

        // Health and liveness probes.
        if (normalised.Equals("/health", StringComparison.OrdinalIgnoreCase)
            || normalised.Equals("/alive", StringComparison.OrdinalIgnoreCase)
            || normalised.StartsWith("/health/", StringComparison.OrdinalIgnoreCase)
            || normalised.StartsWith("/alive/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Blazor framework and static assets. /blog/media holds images, not an article,
        // so an inline image must not count as engagement on /blog/*.
        if (normalised.StartsWith("/_framework", StringComparison.OrdinalIgnoreCase)
            || normalised.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase)
            || normalised.StartsWith("/_content", StringComparison.OrdinalIgnoreCase)
            || normalised.StartsWith("/css/", StringComparison.OrdinalIgnoreCase)
            || normalised.StartsWith("/js/", StringComparison.OrdinalIgnoreCase)
            || normalised.StartsWith("/img/", StringComparison.OrdinalIgnoreCase)
            || normalised.StartsWith("/images/", StringComparison.OrdinalIgnoreCase)
            || normalised.Equals("/blog/media", StringComparison.OrdinalIgnoreCase)
            || normalised.StartsWith("/blog/media/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Favicon, robots.txt, and the hosted install script.
        if (normalised.Equals("/favicon.ico", StringComparison.OrdinalIgnoreCase)
            || normalised.Equals("/favicon", StringComparison.OrdinalIgnoreCase)
            || normalised.Equals("/robots.txt", StringComparison.OrdinalIgnoreCase)
            || normalised.Equals("/install.sh", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The telemetry endpoint itself, so it never counts its own posts.
        if (normalised.StartsWith(HitPath, StringComparison.OrdinalIgnoreCase)
            || normalised.StartsWith("/api/v1/internal", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Static-file extensions.
        return HasStaticExtension(normalised);
    }

    /// <summary>
    /// Whether a <em>page-view</em> hit counts: a GET to a rendered page, never an asset or a
    /// health probe.
    /// </summary>
    public static bool ShouldRecordMarketingPage(string? path, string? method) =>
        string.Equals(NormaliseMethod(method), "GET", StringComparison.Ordinal)
        && !IsSkippedPath(path);

    /// <summary>
    /// Whether a producer API request counts: a method is given and the path is not an asset
    /// or an internal endpoint.
    /// </summary>
    public static bool ShouldRecordApi(string? path, string? method) =>
        !string.IsNullOrWhiteSpace(method) && !IsSkippedPath(path);

    /// <summary>
    /// A marketing request path, bucketed for the developer-engagement page. Only the site's own
    /// known pages are kept distinct; blog essays collapse into one bucket; anything else becomes
    /// "/other" so the top list can never be polluted by probe junk.
    /// </summary>
    public static string NormaliseMarketingPath(string? path)
    {
        var p = NormalisePath(path);
        if (IsBlogEssay(p))
        {
            return BlogPostPath;
        }

        if (!MarketingPages.Contains(p))
        {
            return OtherPath;
        }

        return p.Equals("/", StringComparison.Ordinal) ? p : p.ToLowerInvariant();
    }

    private static bool IsBlogEssay(string value)
    {
        if (!value.StartsWith("/blog/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var rest = value["/blog/".Length..];
        return !rest.Contains('/') && BlogRules.NormaliseSlug(rest) is not null;
    }

    /// <summary>Bucket a marketing status into 200, 301, 404, 400 or 500; anything else is 0.</summary>
    public static int NormaliseMarketingStatus(int status) => status switch
    {
        >= 200 and < 300 => 200,
        >= 300 and < 400 => 301,
        NotFoundStatus => NotFoundStatus,
        >= 400 and < 500 => 400,
        >= 500 and < 600 => 500,
        _ => 0
    };

    /// <summary>
    /// Normalise a raw request path: query string dropped, leading slash ensured, trailing slash
    /// removed, length capped. When an ASP.NET route template is supplied it is used instead of
    /// the path; every GUID segment is replaced with `{id}` so detail pages aggregate by page shape
    /// instead of volatile IDs.
    /// </summary>
    public static string NormalisePath(string? path, string? routeTemplate = null)
    {
        var raw = string.IsNullOrWhiteSpace(routeTemplate) ? path : routeTemplate;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "/";
        }

        var p = raw.Trim();

        var query = p.IndexOf('?', StringComparison.Ordinal);
        if (query >= 0)
        {
            p = p[..query];
        }

        // A leading `~` is dropped.
        if (p.StartsWith('~'))
        {
            p = p[1..];
        }

        if (!p.StartsWith('/'))
        {
            p = "/" + p;
        }

        if (p.Length > 1)
        {
            p = p.TrimEnd('/');
        }

        p = GuidSegment.Replace(p, "{id}");

        if (p.Length > MaxPathLength)
        {
            p = p[..MaxPathLength];
        }

        return string.IsNullOrWhiteSpace(p) ? "/" : p;
    }

    /// <summary>Build a hit value from the endpoint inputs (hourUtc/source/visitorHash/UA/referrer default if absent); a bot guess applies when isBot is null.</summary>
    public static EngagementHit Hit(DateOnly day, string? source, string? path, string? method, int status, string? client, string? routeTemplate = null) =>
        Hit(new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero), source, path, method, status, client, routeTemplate);

    /// <summary>Build a hit value from the endpoint inputs (source/visitorHash/UA/referrer default if absent); a bot guess applies when isBot is null.</summary>
    public static EngagementHit Hit(
        DateTimeOffset at, string? source, string? path, string? method, int status, string? client,
        string? routeTemplate = null, string? visitorHash = null,
        string? userAgent = null, string? referrerHost = null, bool? isBot = null, string? botKind = null)
    {
        var hourUtc = TruncateHourUtc(at);
        var day = DateOnly.FromDateTime(hourUtc.UtcDateTime);
        var src = NormaliseSource(source);
        var marketing = src == SourceMarketing;
        var ua = VisitorIdentity.NormaliseUserAgent(userAgent);

        // The same bot guess applies to both streams, so they classify identically.
        var guessedKind = BotClassifier.Classify(ua);
        var resolvedBot = isBot ?? guessedKind.IsBot;
        var resolvedKind = string.IsNullOrWhiteSpace(botKind) ? guessedKind.Kind : BotKinds.Normalise(botKind);

        return new EngagementHit(
            day,
            hourUtc,
            src,
            marketing ? NormaliseMarketingPath(path) : NormalisePath(path, routeTemplate),
            marketing ? "GET" : NormaliseMethod(method),
            marketing ? NormaliseMarketingStatus(status) : NormaliseStatus(status),
            NormaliseClient(client),
            string.IsNullOrWhiteSpace(visitorHash) ? null : visitorHash.Trim().ToLowerInvariant(),
            resolvedBot,
            resolvedKind,
            string.IsNullOrWhiteSpace(ua) ? null : ua,
            VisitorIdentity.NormaliseReferrerHost(referrerHost));
    }

    private static bool HasStaticExtension(string path)
    {
        var dot = path.LastIndexOf('.');
        var slash = path.LastIndexOf('/');
        if (dot <= slash)
        {
            return false;
        }

        var ext = path[dot..];
        return ext.Equals(".css", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".js", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".map", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".woff", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".woff2", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".svg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".ico", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".webp", StringComparison.OrdinalIgnoreCase);
    }
}
