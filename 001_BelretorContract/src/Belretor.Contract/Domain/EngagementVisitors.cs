namespace Belretor.Domain;

/// <summary>What a request says about its caller, cut down to what engagement keeps.</summary>
public static class VisitorIdentity
{
    private const int MaxUserAgentLength = 400;

    /// <summary>The user agent trimmed, with control characters dropped, at most <see cref="MaxUserAgentLength"/>.</summary>
    public static string NormaliseUserAgent(string? userAgent)
    {
        var clean = new string((userAgent ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length > MaxUserAgentLength ? clean[..MaxUserAgentLength] : clean;
    }

    /// <summary>The host only, lower-cased, from a referrer URL or a bare host. Null for direct traffic.</summary>
    public static string? NormaliseReferrerHost(string? referrer)
    {
        var raw = (referrer ?? "").Trim();
        if (raw.Length == 0) return null;
        var host = Uri.TryCreate(raw.Contains("://") ? raw : "http://" + raw, UriKind.Absolute, out var uri) ? uri.Host : "";
        return host.Length == 0 ? null : host.ToLowerInvariant();
    }
}

/// <summary>The kinds of caller engagement tells apart.</summary>
public static class BotKinds
{
    public const string Human = "human";
    public const string Crawler = "crawler";
    public const string Ai = "ai";
    public const string Script = "script";
    public const string Other = "other";

    private static readonly string[] All = [Human, Crawler, Ai, Script, Other];

    /// <summary>A known kind, or <see cref="Other"/>.</summary>
    public static string Normalise(string? value)
    {
        var kind = (value ?? "").Trim().ToLowerInvariant();
        return All.Contains(kind) ? kind : Other;
    }
}

/// <summary>A guess at the caller from its user agent alone.</summary>
public static class BotClassifier
{
    private static readonly string[] AiAgents = ["gptbot", "chatgpt", "claudebot", "anthropic", "perplexity", "ccbot", "bytespider", "google-extended"];
    private static readonly string[] Crawlers = ["bot", "crawl", "spider", "slurp", "facebookexternalhit", "preview"];
    private static readonly string[] Scripts = ["curl/", "wget", "python", "go-http-client", "okhttp", "java/", "node-fetch", "axios", "libwww", "httpclient"];

    public static (bool IsBot, string Kind) Classify(string? userAgent)
    {
        var ua = (userAgent ?? "").ToLowerInvariant();
        if (ua.Length == 0) return (true, BotKinds.Script);
        if (AiAgents.Any(ua.Contains)) return (true, BotKinds.Ai);
        if (Crawlers.Any(ua.Contains)) return (true, BotKinds.Crawler);
        if (Scripts.Any(ua.Contains)) return (true, BotKinds.Script);
        return (false, BotKinds.Human);
    }
}
