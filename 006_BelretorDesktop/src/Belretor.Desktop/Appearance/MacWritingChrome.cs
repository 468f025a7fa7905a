using Avalonia.Controls;

namespace Belretor.Desktop.Appearance;

// macOS counterpart of WindowsWritingChrome: the window's header is extended
// into the title bar, so it keeps a band the traffic lights sit in and that
// drags the window.
internal static class MacWritingChrome
{
    public const double HeaderHeight = 60;

    public static void Attach(Window window) =>
        WindowsWritingChrome.EnsureCaptionDragBand(window, HeaderHeight);
}
