/*
 * Renders one page of an in-memory PDF into a new Avalonia bitmap through CoreGraphics calls.
 * Render pins the bytes, wraps them in a data provider and document, sizes a bitmap from the page
 * box, and points a CoreGraphics bitmap context at the locked framebuffer so drawing writes pixels
 * in place. Each native handle starts at zero and is released in the finally block unless it was
 * already released and zeroed.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Belretor.Desktop.Publishing;

// Renders PDF pages through macOS's native PDF engine (CoreGraphics) and
// draws them straight into an Avalonia bitmap.
public static class MacPdfPages
{
    private const string Quartz = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    [DllImport(Quartz)]
    private static extern nint CGDataProviderCreateWithData(
        nint info, nint data, nuint size, nint release);

    [DllImport(Quartz)]
    private static extern void CGDataProviderRelease(nint provider);

    [DllImport(Quartz)]
    private static extern nint CGPDFDocumentCreateWithProvider(nint provider);

    [DllImport(Quartz)]
    private static extern void CGPDFDocumentRelease(nint document);

    [DllImport(Quartz)]
    private static extern nuint CGPDFDocumentGetNumberOfPages(nint document);

    [DllImport(Quartz)]
    private static extern nint CGPDFDocumentGetPage(nint document, nuint page);

    [DllImport(Quartz)]
    private static extern Rect CGPDFPageGetBoxRect(nint page, int box);

    [DllImport(Quartz)]
    private static extern nint CGColorSpaceCreateDeviceRGB();

    [DllImport(Quartz)]
    private static extern void CGColorSpaceRelease(nint colour);

    [DllImport(Quartz)]
    private static extern nint CGBitmapContextCreate(
        nint data, nuint width, nuint height, nuint bits,
        nuint stride, nint colour, uint info);

    [DllImport(Quartz)]
    private static extern void CGContextRelease(nint context);

    [DllImport(Quartz)]
    private static extern void CGContextSetRGBFillColor(
        nint context, double red, double green, double blue, double alpha);

    [DllImport(Quartz)]
    private static extern void CGContextFillRect(nint context, Rect rect);

    [DllImport(Quartz)]
    private static extern void CGContextTranslateCTM(nint context, double x, double y);

    [DllImport(Quartz)]
    private static extern void CGContextScaleCTM(nint context, double x, double y);

    [DllImport(Quartz)]
    private static extern void CGContextDrawPDFPage(nint context, nint page);

    [DllImport(Quartz)]
    private static extern void CGContextFlush(nint context);

    /// <summary>
    /// Passed and returned by value as the native CGRect, so it must stay four doubles in x, y,
    /// width, height order to match that struct's layout on 64-bit macOS.
    /// </summary>
    private readonly struct Rect
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Width;
        public readonly double Height;

        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// Renders the zero-based page exactly maxWidth pixels wide, with the height following the
    /// page's aspect ratio. It throws on other platforms, for maxWidth outside 100–2400, for
    /// unreadable data, for an out-of-range page, or for a page box that is empty or more than 20
    /// times taller than wide.
    /// </summary>
    public static PdfPagePreview Render(byte[] pdf, int page, int maxWidth = 900)
    {
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException(
                "PDF preview uses macOS's native PDF engine.");
        if (maxWidth is < 100 or > 2400)
            throw new ArgumentOutOfRangeException(nameof(maxWidth));

        // The provider reads the array in place and has no release callback, so the array must not
        // move until the provider is released; the finally block frees the pin last.
        var pinned = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        nint provider = nint.Zero;
        nint document = nint.Zero;
        nint colour = nint.Zero;
        nint context = nint.Zero;
        WriteableBitmap? bitmap = null;

        try
        {
            provider = CGDataProviderCreateWithData(
                nint.Zero, pinned.AddrOfPinnedObject(), (nuint)pdf.Length, nint.Zero);
            document = CGPDFDocumentCreateWithProvider(provider);
            if (document == nint.Zero)
                throw new InvalidDataException(
                    "The export did not contain a readable PDF.");

            // checked turns an oversized native count into an OverflowException instead of a
            // wrapped int; a zero-page document rejects every index below.
            int count = checked((int)CGPDFDocumentGetNumberOfPages(document));
            if (page is < 0 || page >= count)
                throw new ArgumentOutOfRangeException(nameof(page));

            // CoreGraphics numbers pages from one, so index 0 becomes page 1.
            nint nativePage = CGPDFDocumentGetPage(document, (nuint)(page + 1));
            Rect mediaBox = CGPDFPageGetBoxRect(nativePage, 0);
            // The aspect limit bounds the bitmap height: at the maximum width of 2400, a page can
            // be at most 48000 pixels tall.
            if (mediaBox.Width <= 0 || mediaBox.Height <= 0 ||
                mediaBox.Height / mediaBox.Width > 20)
                throw new InvalidDataException(
                    "This PDF page has invalid dimensions.");

            // For a 612 by 792 point page at width 900, scale is about 1.4706 and height is
            // ceil(1164.7) = 1165 pixels.
            double scale = maxWidth / mediaBox.Width;
            int height = checked((int)Math.Ceiling(mediaBox.Height * scale));
            bitmap = new WriteableBitmap(
                new PixelSize(maxWidth, height), new Vector(96, 96),
                PixelFormat.Rgba8888, AlphaFormat.Premul);

            using (var frame = bitmap.Lock())
            {
                colour = CGColorSpaceCreateDeviceRGB();
                // Premultiplied alpha last, 32-bit big-endian: RGBA byte order.
                context = CGBitmapContextCreate(frame.Address,
                    (nuint)maxWidth, (nuint)height, 8, (nuint)frame.RowBytes,
                    colour, 0x4001);
                if (context == nint.Zero)
                    throw new InvalidOperationException(
                        "The PDF preview image could not be created.");

                // Filling white in pixel units before any transform gives the page an opaque
                // background, so transparent PDF areas do not stay at zero alpha.
                CGContextSetRGBFillColor(context, 1, 1, 1, 1);
                CGContextFillRect(context, new Rect(0, 0, maxWidth, height));

                // Scale comes first so the translation after it is in page units, moving the box
                // origin, which need not be 0,0, onto the bitmap origin.
                CGContextScaleCTM(context, scale, scale);
                CGContextTranslateCTM(context, -mediaBox.X, -mediaBox.Y);
                CGContextDrawPDFPage(context, nativePage);
                CGContextFlush(context);

                // Final framebuffer writes must finish before Avalonia unlocks.
                CGContextRelease(context);
                // Zeroed so the finally block does not release the context a second time.
                context = nint.Zero;
            }

            var result = new PdfPagePreview(bitmap, count);
            // Clearing the local hands the bitmap to the result, so the finally block disposes it
            // only if an exception came before this point.
            bitmap = null;
            return result;
        }
        finally
        {
            if (context != nint.Zero) CGContextRelease(context);
            if (colour != nint.Zero) CGColorSpaceRelease(colour);
            if (document != nint.Zero) CGPDFDocumentRelease(document);
            if (provider != nint.Zero) CGDataProviderRelease(provider);
            bitmap?.Dispose();
            pinned.Free();
        }
    }
}
