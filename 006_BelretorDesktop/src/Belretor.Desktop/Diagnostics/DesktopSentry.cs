/*
 * Starts the Sentry SDK for the desktop app and filters everything sent through it. Start resolves
 * a DSN and initializes the SDK with most features turned off. When the SDK comes up enabled, it
 * applies the launch gate on ReportingPreferences.Shared and records the install count. Capture
 * and CaptureFatal tag exceptions. BeforeSend then rebuilds each event from a small set of fields
 * and masks messages with regexes and a home-path rewriter. BeforeSendMetric passes only install
 * and app-start counters whose attributes survive an allow-list. Every gate reads
 * ReportingPreferences.Shared.MayReport, so the outcome depends on that shared state at the moment
 * of each call.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Sentry;
using Sentry.Protocol;
using Keys=Belretor.Desktop.Setup.IntroductionPreferences;

namespace Belretor.Desktop.Diagnostics;

/// <summary>Starts the desktop Sentry SDK behind one allow-list gate.</summary>
public static partial class DesktopSentry
{
    // The DSN comes from assembly metadata. The environment variable is read
    // first, so it overrides the build-time value.
    public static IDisposable Start()
    {
        var dsn = Environment.GetEnvironmentVariable("BELRETOR_DESKTOP_SENTRY_DSN")
            ?? typeof(DesktopSentry).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(value => value.Key == "Belretor.SentryDsn")?.Value;
        return Start(dsn);
    }

    public const string InstallMetric = "belretor.install";
    public const string AppStartMetric = "belretor.app_start";
    internal const int MessageLimit = 1_024;

    public static string Release =>
        "belretor-desktop@" +
        (typeof(DesktopSentry).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(DesktopSentry).Assembly.GetName().Version?.ToString() ?? "unknown");

    public static IDisposable Start(string? dsn)
    {
        // A blank DSN still returns a handle from an empty-DSN init. Callers therefore get
        // something to dispose on every path, and no launch gate or install count runs.
        if (string.IsNullOrWhiteSpace(dsn)) return SentrySdk.Init(string.Empty);
        try
        {
            var handle = SentrySdk.Init(CreateOptions(dsn, "production", Release));
            // Launch counts run only when initialization actually enabled the SDK. Any exception
            // from the gate or the marker falls to the catch below, which swaps in an empty-DSN
            // handle.
            if (SentrySdk.IsEnabled)
                EmitLaunchCounts(
                    Keys.IsCompleted(Keys.DefaultPath), Release, DesktopInstallCount.DefaultPath);
            return handle;
        }
        catch (Exception) { return SentrySdk.Init(string.Empty); } // an unusable gate or marker never blocks launch
    }

    // Resolves the launch gate and, when it clears, records the install count.
    // A preference that never stored a choice reports only once the
    // introduction has been completed. A preference with a stored choice is
    // governed by that choice instead.
    internal static void EmitLaunchCounts(
        bool introductionCompleted, string release, string markerPath)
    {
        // The gate must be applied before MayReport is read. ReportingPreferences sets
        // ReportsAllowed to true in its constructor, so skipping this step would report before any
        // choice or completed introduction.
        ReportingPreferences.Shared.ApplyLaunchGate(introductionCompleted);
        if (SentrySdk.IsEnabled && ReportingPreferences.Shared.MayReport)
            DesktopInstallCount.Record(release, markerPath);
    }

    public static SentryOptions CreateOptions(string dsn, string environment, string release)
    {
        // The local app exit is limited to two seconds. PII, sessions, breadcrumbs, tracing, logs,
        // attachments and failed-request capture are all turned off at the source.
        var options = new SentryOptions
        {
            Dsn = dsn ?? "",
            Environment = environment,
            Release = release,
            IsGlobalModeEnabled = true,
            SendDefaultPii = false,
            AutoSessionTracking = false,
            MaxBreadcrumbs = 0,
            TracesSampleRate = 0,
            EnableLogs = false,
            DisableSentryHttpMessageHandler = true,
            // Keep local app exit bounded if Sentry is unavailable.
            ShutdownTimeout = TimeSpan.FromSeconds(2),
            MaxAttachmentSize = 0,
            CaptureFailedRequests = false,
        };
        // DiagnosticSource instrumentation is not needed by this build.
        options.DisableDiagnosticSourceIntegration();
        options.DisableSystemDiagnosticsMetricsIntegration();
        // Breadcrumbs, transactions and logs are dropped outright. Metrics and events go through
        // the allow-list filters below.
        options.SetBeforeBreadcrumb(_ => null);
        options.SetBeforeSendTransaction(_ => null);
        options.SetBeforeSendLog(_ => null);
        options.SetBeforeSendMetric(BeforeSendMetric);
        options.SetBeforeSend((report, hint) =>
        {
            // Hint attachments travel beside the event rather than inside it, so they are cleared
            // here. The rebuilt event from BeforeSend would not remove them.
            hint.Attachments.Clear();
            return BeforeSend(report);
        });
        return options;
    }

    public static void Capture(Exception error, DesktopOperation operation)
    {
        // Cancellations are skipped here as well as in BeforeSend. This avoids the cost of
        // building an event that would be dropped anyway.
        if (!SentrySdk.IsEnabled || !ReportingPreferences.Shared.MayReport || IsCancellation(error)) return;
        try
        {
            // These tags are not forwarded as is. BeforeSend re-parses belretor.operation against
            // the enum and keeps belretor.cloud_status only for codes 400–599.
            SentrySdk.CaptureEvent(new SentryEvent(error), scope =>
            {
                scope.SetTag("belretor.operation", operation.ToString());
                if (error is Cloud.CloudApiException cloud)
                    scope.SetTag("belretor.cloud_status", ((int)cloud.StatusCode).ToString(CultureInfo.InvariantCulture));
            });
        }
        catch (Exception) { }
    }

    public static void CaptureFatal(Exception error)
    {
        if (!SentrySdk.IsEnabled || !ReportingPreferences.Shared.MayReport) return;
        try
        {
            // Marking the mechanism unhandled lets BeforeSend copy handled=false into the rebuilt
            // event. Capture still re-checks the gates and drops cancellations.
            error.SetSentryMechanism("Belretor.Desktop", handled: false);
            Capture(error, DesktopOperation.StartupOrLifetime);
        }
        catch (Exception) { }
    }

    public static SentryMetric? BeforeSendMetric(SentryMetric metric)
    {
        if (!ReportingPreferences.Shared.MayReport) return null;
        if (metric.Type != SentryMetricType.Counter ||
            metric.Name is not InstallMetric and not AppStartMetric ||
            !IsOne(metric) ||
            !RetainAllowlistedAttributes(metric)) return null;
        return metric;
    }

    internal static bool IsRelease(string? value)
    {
        const string prefix = "belretor-desktop@";
        if (string.IsNullOrEmpty(value) || !value.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var version = value[prefix.Length..];
        return version.Length is > 0 and <= 128 &&
               version.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '+');
    }

    /// <summary>
    /// These four strings are the only os values the metric allow-list accepts.
    /// </summary>
    internal static string OsFamily() => System.OperatingSystem.IsMacOS() ? "macOS"
        : System.OperatingSystem.IsLinux() ? "Linux"
        : System.OperatingSystem.IsWindows() ? "Windows" : "other";

    private static bool IsOne(SentryMetric metric)
    {
        // Integer widths are tried in turn. A value stored as any other type, such as a double,
        // counts as not one and drops the metric.
        if (metric.TryGetValue<int>(out var int32)) return int32 == 1;
        if (metric.TryGetValue<long>(out var int64)) return int64 == 1;
        if (metric.TryGetValue<short>(out var int16)) return int16 == 1;
        return metric.TryGetValue<byte>(out var uint8) && uint8 == 1;
    }

    private static bool RetainAllowlistedAttributes(SentryMetric metric)
    {
        // Attributes is read through non-public reflection. If the property is absent or is not an
        // IDictionary, the metric is rejected rather than sent unfiltered.
        var attributes = typeof(SentryMetric)
            .GetProperty("Attributes", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.GetValue(metric) as System.Collections.IDictionary;
        if (attributes == null) return false;
        // Keys are collected first because removing entries while enumerating the dictionary would
        // invalidate the enumerator.
        var unsafeKeys = new List<object>();
        foreach (System.Collections.DictionaryEntry entry in attributes)
            if (entry.Key is not string key || !AllowedAttribute(metric, key))
                unsafeKeys.Add(entry.Key);
        foreach (var key in unsafeKeys) attributes.Remove(key);
        // After stripping, release, os and arch must all still be present and valid. A surviving
        // sentry.release must equal release, or the metric is dropped.
        return metric.TryGetAttribute<string>("release", out var release) && IsRelease(release) &&
               metric.TryGetAttribute<string>("os", out var os) &&
               os is "macOS" or "Linux" or "Windows" or "other" &&
               metric.TryGetAttribute<string>("arch", out var arch) &&
               Enum.TryParse<Architecture>(arch, out var kind) &&
               Enum.IsDefined(kind) &&
               (!metric.TryGetAttribute<string>("sentry.release", out var sentryRelease) ||
                sentryRelease == release);
    }

    private static bool AllowedAttribute(SentryMetric metric, string key)
    {
        // Keys with no string value, or with an empty one, are treated as disallowed and removed.
        if (!metric.TryGetAttribute<string>(key, out var value) || string.IsNullOrEmpty(value)) return false;
        return key switch
        {
            "release" or "sentry.release" => IsRelease(value),
            "os" => value is "macOS" or "Linux" or "Windows" or "other",
            "arch" => Enum.TryParse<Architecture>(value, out var architecture) &&
                      Enum.IsDefined(architecture),
            "sentry.environment" => value is "development" or "production",
            "sentry.sdk.name" => value.Length <= 64 &&
                                 value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'),
            "sentry.sdk.version" => value.Length <= 32 && value.All(c => char.IsAsciiDigit(c) || c is '.'),
            _ => false,
        };
    }

    // Only exception type, module, masked message, mechanism flags and stack
    // frames are forwarded. Frame paths keep only the installed file name.
    public static SentryEvent? BeforeSend(SentryEvent report)
    {
        if (!ReportingPreferences.Shared.MayReport) return null;
        if (report.Exception is { } exception && IsCancellation(exception)) return null;
        // Events with no exception data, such as plain messages, are dropped.
        if (report.SentryExceptions?.Any() != true) return null;
        // A fresh event holding only the id and timestamp ensures that user, request, extra,
        // contexts and other tags from the report never carry over. Only the fields assigned below
        // reach Sentry.
        var safe = SentryEvent.FromJson(JsonSerializer.SerializeToElement(new
        {
            event_id = report.EventId.ToString(),
            timestamp = report.Timestamp,
        }));
        safe.Release = report.Release;
        safe.Environment = report.Environment;
        safe.Level = report.Level;
        safe.Platform = "csharp";
        // The mechanism type is forced to "generic", and only the handled and terminal flags are
        // copied. Frames keep function, module, line and column, but file names are cut to their
        // last segment.
        safe.SentryExceptions = [.. report.SentryExceptions.Select(exception => new SentryException
        {
            Type = exception.Type,
            Module = exception.Module,
            Value = MaskMessage(exception.Value),
            Mechanism = Mechanism.FromJson(JsonSerializer.SerializeToElement(new
            {
                type = "generic",
                handled = exception.Mechanism?.Handled,
                terminal = exception.Mechanism?.Terminal,
            })),
            Stacktrace = exception.Stacktrace == null ? null : new SentryStackTrace
            {
                Frames = [.. exception.Stacktrace.Frames.Select(frame => new SentryStackFrame
                {
                    FileName = FrameFile(frame.FileName),
                    Function = frame.Function,
                    Module = frame.Module,
                    InApp = frame.InApp,
                    LineNumber = frame.LineNumber,
                    ColumnNumber = frame.ColumnNumber,
                })],
            },
        })];
        // Runtime and OS contexts are filled from the current process, not from the report. On
        // macOS only the family name is sent; elsewhere OSDescription is used.
        safe.Contexts.Runtime.Name = ".NET";
        safe.Contexts.Runtime.Version = Environment.Version.ToString();
        safe.Contexts.OperatingSystem.Name = System.OperatingSystem.IsMacOS()
            ? "macOS" : System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        safe.Contexts.OperatingSystem.Version = Environment.OSVersion.Version.ToString();
        safe.SetTag("belretor.client", "desktop");
        safe.SetTag("architecture", System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString());
        // Only a value that parses to a defined DesktopOperation member is re-tagged. Numeric
        // strings outside the enum are dropped.
        if (report.Tags.TryGetValue("belretor.operation", out var raw) &&
            Enum.TryParse<DesktopOperation>(raw, out var operation) &&
            Enum.IsDefined(operation))
            safe.SetTag("belretor.operation", operation.ToString());
        if (report.Tags.TryGetValue("belretor.cloud_status", out var status) &&
            int.TryParse(status, out var code) && code is >= 400 and <= 599)
            safe.SetTag("belretor.cloud_status", code.ToString(CultureInfo.InvariantCulture));
        return safe;
    }

    private static bool IsCancellation(Exception error) => error is OperationCanceledException ||
        error is AggregateException aggregate && aggregate.Flatten().InnerExceptions.All(IsCancellation);

    private static string? MaskMessage(string? value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        // Emails are replaced first, then home paths, then JWTs, keyword secrets, long hex and
        // token runs. Truncation comes last, so no secret is cut before the patterns see it.
        var masked = Email().Replace(value, "[email]");
        masked = MaskHomePaths(masked);
        masked = Jwt().Replace(masked, "[redacted]");
        masked = Secret().Replace(masked, "[redacted]");
        masked = Hex().Replace(masked, "[redacted]");
        masked = Token().Replace(masked, RedactToken);
        // Example: a 1,500-character masked message becomes its first 1,024 characters followed by
        // "…".
        return masked.Length > MessageLimit ? masked[..MessageLimit] + "…" : masked;
    }

    // Rewrites home-directory paths. The `~/` anchor begins after the username.
    // A username with no following path redacts as `[path]`; this deliberately
    // fails closed for home root. A preceding `file://` is dropped as well.
    private static string MaskHomePaths(string value)
    {
        var masked = new System.Text.StringBuilder(value.Length);
        // Each position is tried as a home-path start. A match consumes its whole length;
        // otherwise one character is copied and the scan moves on.
        for (var i = 0; i < value.Length;)
        {
            if (TryReadHomePath(value, i, out var length, out var replacement))
            {
                const string fileUri = "file://";
                if (masked.Length >= fileUri.Length &&
                    masked.ToString(masked.Length - fileUri.Length, fileUri.Length) == fileUri)
                    masked.Length -= fileUri.Length;
                masked.Append(replacement); i += length;
                continue;
            }
            masked.Append(value[i++]);
        }
        return masked.ToString();
    }

    private static bool TryReadHomePath(string value, int index,
        out int length, out string replacement)
    {
        var remaining = value.AsSpan(index);
        if (remaining.StartsWith("/Users/", StringComparison.Ordinal))
            return TakeTail(value, index, index + "/Users/".Length, out length, out replacement);
        if (remaining.StartsWith("/home/", StringComparison.Ordinal))
            return TakeTail(value, index, index + "/home/".Length, out length, out replacement);
        var pathStart = index;
        // A Windows long-path prefix is skipped for matching. pathStart stays at the prefix, so
        // the replacement also covers it.
        if (remaining.StartsWith(@"\\?\", StringComparison.Ordinal)) index += 4;
        if (index < value.Length && char.IsAsciiLetter(value[index]) && index + 8 < value.Length &&
            value[index + 1] == ':' && (value[index + 2] == '/' || value[index + 2] == '\\') &&
            value.AsSpan(index + 3).StartsWith("Users", StringComparison.OrdinalIgnoreCase) &&
            (value[index + 8] == '/' || value[index + 8] == '\\'))
        {
            // A drive letter glued to a preceding word does not start a path.
            if (pathStart == index && pathStart > 0 && char.IsAsciiLetterOrDigit(value[pathStart - 1]))
            {
                length = 0; replacement = "";
                return false;
            }
            return TakeTail(value, pathStart, index + 9, out length, out replacement);
        }
        length = 0; replacement = "";
        return false;
    }

    // Replaces the whole local path with `~/tail`. Quoted Windows paths with
    // spaces retain their full quoted boundary through the first quote.
    private static bool TakeTail(string value, int pathStart, int userStart,
        out int length, out string replacement)
    {
        length = 0; replacement = "";
        if (userStart > value.Length) return false;
        // A quote just before the path lets the tail run up to the matching quote. This keeps
        // Windows folders with spaces inside the replacement.
        var quote = pathStart > 0 && value[pathStart - 1] is '"' or '\'' ? value[pathStart - 1] : '\0';
        var separator = userStart;
        // The username runs up to a slash, a backslash, a quote or whitespace.
        while (separator < value.Length && value[separator] is not ('/' or '\\' or '\'' or '"') &&
               !char.IsWhiteSpace(value[separator]))
            separator++;
        // An empty username, as in "/home/ " or at end of text, is not treated as a path.
        if (separator == userStart) { length = 0; replacement = ""; return false; }
        var tailStart = separator;
        // Without a separator after the username, the tail stays empty and the result is "[path]".
        if (separator < value.Length && value[separator] is '/' or '\\')
        {
            tailStart = separator = separator + 1;
            // An unquoted tail stops at whitespace or a quote. A quoted tail stops only at its
            // matching quote.
            while (separator < value.Length && (quote == '\0'
                ? !char.IsWhiteSpace(value[separator]) && value[separator] is not ('"' or '\'')
                : value[separator] != quote)) separator++;
            // Trailing sentence punctuation is left outside the match. Example: "/home/u/log.txt."
            // becomes "~/log.txt" followed by the original ".".
            if (quote == '\0')
                while (separator > tailStart && value[separator - 1] is '.' or ',' or ';' or ')' or ']' or ':' or '!')
                    separator--;
        }
        var tail = value[tailStart..separator].Replace('\\', '/').Trim('/');
        replacement = tail.Length == 0 ? "[path]" : "~/" + tail;
        // The length is counted from pathStart, so any long-path prefix is replaced together with
        // the path.
        length = separator - pathStart;
        return length > 0;
    }

    private static string? FrameFile(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Example: "C:\app\Main.cs" becomes "Main.cs". A name ending in a slash yields null rather
        // than an empty file.
        var slash = name.LastIndexOfAny(['/', '\\']);
        var file = slash < 0 ? name : name[(slash + 1)..];
        return file.Length == 0 ? null : file;
    }

    // Broad standard recognizers keep common imported secrets and identifiers
    // from being forwarded. They do not prove that the masked result is safe.
    [GeneratedRegex(@"[\p{L}\p{N}._%+\-]+@[\p{L}\p{N}.\-]+\.[\p{L}]{2,}", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex Email();
    /// <summary>
    /// This matches three dot-separated parts, either starting with "eyJ" with 8+ characters each,
    /// or any three runs of 20+ word characters.
    /// </summary>
    [GeneratedRegex(@"(?:eyJ[\w-]{8,}\.[\w-]{8,}\.[\w-]{8,}|[\w-]{20,}\.[\w-]{20,}\.[\w-]{20,})", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex Jwt();
    /// <summary>
    /// After "bearer" the whole next non-space run is redacted, whatever its length.
    /// </summary>
    [GeneratedRegex(@"(?:bearer\s+\S+|(?:sk|rk)_(?:live|test)_[A-Za-z0-9]+|xai-[A-Za-z0-9]{8,})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex Secret();
    /// <summary>
    /// Runs of 32 or more hex digits are redacted only when no letter or digit touches either end.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])[0-9a-fA-F]{32,}(?![A-Za-z0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex Hex();
    /// <summary>
    /// Base64 or base64url runs of 43+ characters are handed to RedactToken rather than replaced
    /// outright.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9+/_-])(?:[A-Za-z0-9_-]{43,}|[A-Za-z0-9+/]{43,}={0,2})(?![A-Za-z0-9+/_-])", RegexOptions.CultureInvariant)]
    private static partial Regex Token();
    private static string RedactToken(Match match)
    {
        var value = match.Value;
        // A run is redacted only when it holds a digit and either has no '/' or includes '+' or
        // '='. Example: 43 letters alone stay, as does a digit-bearing run with '/' but no '+' or
        // '='.
        return value.Any(char.IsAsciiDigit) && (!value.Contains('/') ||
               value.Contains('+') || value.Contains('=')) ? "[redacted]" : value;
    }
}
