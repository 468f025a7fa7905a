/*
 * Sums the file sizes under the library folder and the app data folder, then turns the totals into
 * localised sentences; each folder is walked recursively and synchronously.
 */
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Storage;

/// <summary>Bytes the open library and Belretor's own settings and caches take on this computer.</summary>
public sealed record LocalDiskUsageReport(string? LibraryPath, long LibraryBytes, long AppDataBytes);

public static class LocalDiskUsage
{
    public static LocalDiskUsageReport Measure(string? libraryPath, string appDataPath) =>
        new(libraryPath, Size(libraryPath), Size(appDataPath));

    public static string Summary(LocalDiskUsageReport report) => report.LibraryPath is null
        ? L10n.T("No library is open.")
        : L10n.F("This library uses {0} on this computer.", ByteText.Format(report.LibraryBytes));

    public static string Detail(LocalDiskUsageReport report) =>
        L10n.F("Belretor's settings and caches use {0}.", ByteText.Format(report.AppDataBytes));

    static long Size(string? path)
    {
        // A null or missing folder counts as 0 bytes, and so does a walk that fails with an I/O or
        // permission error; unreadable entries are skipped rather than failing the walk.
        if (path is null || !Directory.Exists(path)) return 0;
        try
        {
            return new DirectoryInfo(path)
                .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Sum(file => file.Length);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return 0; }
    }
}
