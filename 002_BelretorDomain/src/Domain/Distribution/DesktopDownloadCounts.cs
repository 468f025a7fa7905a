/*
 * Decides whether a desktop installer request counts as a download, sorts its user agent into a
 * channel, and rolls stored per-day rows into 7- and 30-day totals by version and platform.
 * IsSpeculative feeds ShouldCount, and Channel, KnownTarget, Forwardable and TrackingInstant
 * normalise a request's values. Window and Summarise work on stored rows. Every member is static
 * and keeps no state.
 */
using Belretor.Domain.Contracts;

namespace Belretor.Domain.Distribution;

/// <summary>Desktop distribution counts (no IP or per-download detail).</summary>
public static class DesktopDownloadCounts
{
    public const string Browser = "browser";
    public const string Curl = "curl";
    public const string Updater = "updater";
    public const string Other = "other";
    public const string SecPurpose = "Sec-Purpose";
    public const string Purpose = "Purpose";
    public const string XPurpose = "X-Purpose";
    public const string XMoz = "X-Moz";
    public const int MaximumForwardedHeaderLength = 400;
    public const int MaximumWindowDays = 366;

    /// <summary>
    /// Only non-speculative GETs that start at byte 0 count. A request with no range or a range
    /// from 0 counts, but a range resuming at byte 1048576 does not, so a resumed transfer is not
    /// counted a second time.
    /// </summary>
    public static bool ShouldCount(string method, bool speculative, long? rangeStart)
    {
        var wholeDownload = rangeStart is null or 0;
        return string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) && !speculative && wholeDownload;
    }

    public static bool IsSpeculative(string? secPurpose, string? purpose, string? xPurpose, string? xMoz)
    {
        return Speculative(secPurpose) || Speculative(purpose)
            || Speculative(xPurpose) || Speculative(xMoz);
    }

    /// <summary>
    /// Checks run in order and the first match wins. A user agent containing both "curl/" and
    /// "Mozilla/" is therefore Curl, and any agent containing "Sparkle/" is Updater. Matching is
    /// case-sensitive, and blank or unmatched agents fall to Other.
    /// </summary>
    public static string Channel(string? userAgent)
    {
        if (string.IsNullOrWhiteSpace(userAgent)) return Other;
        if (userAgent.Contains("Sparkle/", StringComparison.Ordinal)) return Updater;
        if (userAgent.Contains("curl/", StringComparison.Ordinal)) return Curl;
        if (userAgent.Contains("Mozilla/", StringComparison.Ordinal)) return Browser;
        return Other;
    }

    public static bool KnownChannel(string channel) =>
        channel == Browser || channel == Curl || channel == Updater || channel == Other;

    /// <summary>
    /// A null part fails before DesktopReleases is consulted; the version must parse and the
    /// platform and format must be a pair ValidTarget accepts.
    /// </summary>
    public static bool KnownTarget(string? version, string? platform, string? format)
    {
        return version is not null && platform is not null && format is not null
            && DesktopReleases.TryVersion(version, out _)
            && DesktopReleases.ValidTarget(platform, format);
    }

    /// <summary>
    /// A missing to means today, and a missing from means 29 days before the end, which gives 30
    /// days inclusive. Reversed bounds are swapped. A longer span keeps its end: a 400-day span
    /// starts at the end minus 365 instead, which is 366 days inclusive.
    /// </summary>
    public static (DateOnly From, DateOnly To) Window(DateOnly today, DateOnly? from, DateOnly? to)
    {
        var end = to ?? today;
        var start = from ?? end.AddDays(-29);
        if (start > end) (start, end) = (end, start);
        if (end.DayNumber - start.DayNumber > MaximumWindowDays - 1)
            start = end.AddDays(-(MaximumWindowDays - 1));
        return (start, end);
    }

    /// <summary>
    /// Local times are converted to UTC, while Utc and Unspecified values are relabelled as UTC
    /// without shifting, so the result has a zero offset.
    /// </summary>
    public static DateTimeOffset? TrackingInstant(DateTime? value)
    {
        if (value is not { } instant) return null;
        return new DateTimeOffset(instant.Kind == DateTimeKind.Local
            ? instant.ToUniversalTime()
            : DateTime.SpecifyKind(instant, DateTimeKind.Utc));
    }

    public static string PlatformName(string platform) => platform switch
    {
        "osx-arm64" => "Mac · Apple silicon",
        "osx-x64" => "Mac · Intel",
        "win-arm64" => "Windows · ARM64",
        "win-x64" => "Windows · Intel / AMD",
        "linux-arm64" => "Linux · ARM64",
        "linux-x64" => "Linux · Intel / AMD",
        _ => platform,
    };

    public static DesktopDownloadSummary Summarise(
        IEnumerable<OpsDesktopDownloadRowDto> rows,
        DateOnly today)
    {
        // Both windows include today: the week runs from today minus 6 (7 days) and the month from
        // today minus 29 (30 days). Rows after today or before the month are dropped, and each
        // kept row is tagged with whether it is in the week.
        var weekFrom = today.AddDays(-6);
        var monthFrom = today.AddDays(-29);
        var included = rows
            .Where(row => row.Day >= monthFrom && row.Day <= today)
            .Select(row => (Row: row, Week: row.Day >= weekFrom))
            .ToArray();

        return new DesktopDownloadSummary(
            included.Where(item => item.Week).Sum(item => item.Row.Count),
            included.Sum(item => item.Row.Count),
            Slices(included, row => row.Version, version => version),
            Slices(included, row => row.Platform, PlatformName));
    }

    /// <summary>
    /// Null, blank, or any value containing CR or LF yields null, so a forwarded value cannot start
    /// a new header line. Longer values are cut to their first 400 characters.
    /// </summary>
    public static string? Forwardable(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (value.IndexOfAny(['\r', '\n']) >= 0) return null;
        return value.Length <= MaximumForwardedHeaderLength
            ? value
            : value[..MaximumForwardedHeaderLength];
    }

    private static IReadOnlyList<DesktopDownloadSlice> Slices(
        IReadOnlyList<(OpsDesktopDownloadRowDto Row, bool Week)> included,
        Func<OpsDesktopDownloadRowDto, string> key,
        Func<string, string> label)
    {
        // Groups use exact keys and are ordered by 30-day total, highest first. Ties go to the
        // higher parsed version, and keys TryVersion rejects sort as 0.0.0. Label and then key in
        // ordinal order break any remaining tie.
        return included
            .GroupBy(item => key(item.Row), StringComparer.Ordinal)
            .Select(group => new DesktopDownloadSlice(
                group.Key,
                label(group.Key),
                group.Where(item => item.Week).Sum(item => item.Row.Count),
                group.Sum(item => item.Row.Count)))
            .OrderByDescending(slice => slice.Last30Days)
            .ThenByDescending(slice => VersionSort(slice.Key))
            .ThenBy(slice => slice.Label, StringComparer.Ordinal)
            .ThenBy(slice => slice.Key, StringComparer.Ordinal)
            .ToArray();
    }

    private static Version VersionSort(string key) =>
        DesktopReleases.TryVersion(key, out var parsed) ? parsed : new Version(0, 0, 0);

    /// <summary>
    /// This is a case-insensitive substring test, so prefetch, prerender or preview anywhere in the
    /// value marks the request speculative.
    /// </summary>
    private static bool Speculative(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        return value.Contains("prefetch", StringComparison.OrdinalIgnoreCase)
            || value.Contains("prerender", StringComparison.OrdinalIgnoreCase)
            || value.Contains("preview", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Desktop download totals over the last 7 and 30 days.</summary>
public sealed record DesktopDownloadSummary(
    long Last7Days,
    long Last30Days,
    IReadOnlyList<DesktopDownloadSlice> Versions,
    IReadOnlyList<DesktopDownloadSlice> Platforms);

public sealed record DesktopDownloadSlice(
    string Key,
    string Label,
    long Last7Days,
    long Last30Days);
