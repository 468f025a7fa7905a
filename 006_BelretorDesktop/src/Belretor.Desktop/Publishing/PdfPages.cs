/*
 * Dispatches to the macOS or Windows PDF renderer for the running system, and throws
 * PlatformNotSupportedException on any other system.
 */
using Avalonia;
using Avalonia.Media.Imaging;

namespace Belretor.Desktop.Publishing;

public static class PdfPages
{
    public static PdfPagePreview Render(byte[] pdf, int page, int maxWidth = 900)
    {
        if (OperatingSystem.IsMacOS())
            return MacPdfPages.Render(pdf, page, maxWidth);
        if (OperatingSystem.IsWindows())
            return WindowsPdfPages.Render(pdf, page, maxWidth);

        throw new PlatformNotSupportedException(
            "PDF preview uses the operating system's PDF engine.");
    }
}
