/*
 * Runs the Avalonia desktop app with crash reporting active for the whole process, and reports any
 * exception escaping startup or the UI loop as fatal before rethrowing it.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Belretor.Desktop.Diagnostics;

namespace Belretor.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The handle is disposed only when Main returns, after the catch block has run.
        using var _ = DesktopSentry.Start();
        try
        {
            AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception exception)
        {
            DesktopSentry.CaptureFatal(exception);
            throw;
        }
    }
}
