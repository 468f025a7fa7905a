namespace Belretor.Desktop.Diagnostics;

// The introduction screen's toggle. Where reporting is already allowed, the
// pick only updates the stored choice. Otherwise it becomes the accepted
// choice and, for the shared preferences, records the install count.
internal static class FirstRunReporting
{
    public static void Choose(ReportingPreferences reporting, bool enabled, string release, string markerPath)
    {
        if (reporting.ReportsAllowed)
        {
            if (reporting.Enabled != enabled) reporting.SetEnabled(enabled);
            return;
        }
        reporting.AcceptChoice(enabled);
        if (reporting.MayReport && ReferenceEquals(reporting, ReportingPreferences.Shared))
            DesktopInstallCount.Record(release, markerPath);
    }
}
