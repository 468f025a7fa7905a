/*
 * Emits a start counter on every launch, and an install counter only on the launch that creates
 * the marker file. Both counters are tagged with release, OS family and architecture.
 */
using System.Runtime.InteropServices;
using Sentry;

namespace Belretor.Desktop.Diagnostics;

// Counts this launch, and the install once per computer (the marker file
// remembers it), through the two counters DesktopSentry allows.
internal static class DesktopInstallCount
{
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Belretor", "desktop-install-counted");

    public static void Record(string release, string markerPath)
    {
        KeyValuePair<string, object>[] attributes =
        [
            new("release", release),
            new("os", DesktopSentry.OsFamily()),
            new("arch", RuntimeInformation.OSArchitecture.ToString()),
        ];
        // The marker is written before the install counter is emitted, so later launches skip the
        // install count. The file holds the release that created it.
        if (!File.Exists(markerPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(markerPath))!);
            File.WriteAllText(markerPath, release);
            SentrySdk.Metrics.EmitCounter(DesktopSentry.InstallMetric, 1, attributes);
        }
        SentrySdk.Metrics.EmitCounter(DesktopSentry.AppStartMetric, 1, attributes);
    }
}
