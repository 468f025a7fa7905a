/*
 * Turns a book's layout settings and counts into an even interior page estimate for spine sizing,
 * and reads pixel dimensions from PNG, JPEG or WebP bytes to judge whether an image is large
 * enough for a print panel. The image path runs from the inch-based Inspect, through pixel
 * conversion, into the byte-reading overload, then the pixel-comparison overload, which builds a
 * CoverImageScale. DpiWarning and RequiredSizeHint only produce user-facing text. All members are
 * static and share no state.
 */
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>Measured rectangle in finished trim inches.</summary>
public sealed record PrintCoverRect(decimal XIn, decimal YIn, decimal WidthIn, decimal HeightIn);

/// <summary>One painted zone on the full wrap.</summary>
public sealed record PrintCoverRegion(string Name, decimal XIn, decimal YIn, decimal WidthIn, decimal HeightIn);

/// <summary>Panel box in finished trim inches.</summary>
public sealed record PrintCoverPanelBox(decimal XIn, decimal YIn, decimal WidthIn, decimal HeightIn);

/// <summary>
/// Page estimates come from text block area, type size and fixed average glyph and word widths
/// rather than from real layout.
/// </summary>
public static class PrintPageEstimate
{
    /// <summary>Half title and title page.</summary>
    public const int TitlePages = 2;

    /// <summary>Rough interior size for spine estimates.</summary>
    public static int Estimate(BookStyle style, int wordCount, int chapterCount, bool hasAbout = false)
    {
        // Worked example with a 6 × 9 page, margins of 0.75 inside, 0.5 outside and 0.75 top and
        // bottom, 11 pt text at 1.4 leading: the text block is 4.75 × 7.5 in, 35 lines of 15.4 pt,
        // about 12.46 words per line and about 392 words per page, so 60,000 words in 20
        // page-owning chapters give 2 + 20 + 152.9, which rounds up to 175 and then to 176.
        var (pageWidth, pageHeight) = BookStylePageSizes.Inches(style.PageSize);

        // A one-inch floor keeps oversized margins from producing zero or negative space.
        var textWidth = Math.Max(1m, pageWidth - style.MarginInsideIn - style.MarginOutsideIn);
        var textHeight = Math.Max(1m, pageHeight - style.MarginTopIn - style.MarginBottomIn);

        // Non-positive type settings fall back to 11 pt and 1.4 leading, so the line pitch is
        // never zero.
        var bodySize = style.BodySizePt <= 0 ? 11m : style.BodySizePt;
        var lineHeight = style.LineHeight <= 0 ? 1.4m : style.LineHeight;

        var linePitchPt = bodySize * lineHeight;
        var linesPerPage = Math.Max(1, Math.Floor(textHeight * 72m / linePitchPt));

        var averageGlyphPitchPt = bodySize * AverageGlyphEm;
        var charactersPerLine = textWidth * 72m / averageGlyphPitchPt;
        var wordsPerLine = Math.Max(1m, charactersPerLine / AverageWordChars);

        // Fifty words per page is the floor, so tiny text blocks cannot inflate the page count.
        var wordsPerPage = Math.Max(50m, wordsPerLine * linesPerPage * ParagraphFill);

        var wordCountSafe = Math.Max(0, wordCount);
        var chapterCountSafe = Math.Max(0, chapterCount);
        // Chapters that open on their own page cost a full page each; other chapters cost a
        // quarter page.
        var openerPages = BookStyleOpeners.OwnsPage(style.ChapterOpener) ? 1m : 0.25m;

        var estimate = (int)decimal.Ceiling(
            TitlePages + (hasAbout ? 1 : 0) + chapterCountSafe * openerPages +
            (wordCountSafe <= 0 ? chapterCountSafe : wordCountSafe / wordsPerPage));

        // The total is never below one page per chapter plus the title pages, so zero input still
        // gives 2.
        if (estimate < Math.Max(1, chapterCountSafe + TitlePages))
        {
            estimate = chapterCountSafe + TitlePages;
        }

        // Printed leaves carry two pages, so an odd count is rounded up to an even one.
        if (estimate % 2 != 0)
        {
            estimate++;
        }

        return estimate;
    }

    /// <summary>Average printed glyph width as a share of point size.</summary>
    public const decimal AverageGlyphEm = 0.48m;

    /// <summary>Characters per average prose word, spaces included.</summary>
    public const decimal AverageWordChars = 5.2m;

    /// <summary>Share of the page's lines filled with words once paragraph ends are counted.</summary>
    public const decimal ParagraphFill = 0.9m;
}

/// <summary>
/// A size check needs only the image header, so no full image decoding is done.
/// </summary>
public static class CoverImageSize
{
    /// <summary>Minimum effective DPI for an image on the panel.</summary>
    public const decimal MinPrintDpi = 270m;

    public static bool TryRead(byte[] bytes, string contentType, out int width, out int height)
    {
        width = 0;
        height = 0;

        if (bytes.Length == 0)
        {
            return false;
        }

        // The declared content type or sniffed bytes select the format; if a branch's length check
        // fails, the next format is tried.
        if (contentType == "image/png" || CoverRules.LooksPng(bytes))
        {
            if (bytes.Length >= 24)
            {
                // PNG keeps IHDR width and height as big-endian integers at offsets 16 and 20;
                // values with the top bit set read as negative and are rejected.
                width = ReadBigEndian(bytes, 16);
                height = ReadBigEndian(bytes, 20);

                return width > 0 && height > 0;
            }
        }

        if (contentType == "image/jpeg" || CoverRules.LooksJpeg(bytes))
        {
            if (bytes.Length > 4)
            {
                return TryReadJpeg(bytes, out width, out height);
            }
        }

        if (contentType == "image/webp" || CoverRules.LooksWebp(bytes))
        {
            if (bytes.Length >= 30)
            {
                return TryReadWebp(bytes, out width, out height);
            }
        }

        return false;
    }

    public static CoverImageScale Inspect(int pixelWidth, int pixelHeight, int requiredWidthPx, int requiredHeightPx)
    {
        // Required sizes are clamped to 1 to avoid dividing by zero.
        var required = Math.Max(1, requiredWidthPx);
        var requiredHeight = Math.Max(1, requiredHeightPx);
        // The smaller ratio governs: an image with enough height but half the required width
        // scores half of PrintDpi.
        var scale = Math.Min((decimal)pixelWidth / required, (decimal)pixelHeight / requiredHeight);
        var dpi = PrintCoverSpec.PrintDpi * scale;
        var ready = dpi >= MinPrintDpi;

        string? warning = null;
        if (!ready)
        {
            warning =
                $"{pixelWidth:N0} × {pixelHeight:N0} px is about {decimal.Round(dpi, 0)} DPI on this panel. " +
                $"Print wants about {required:N0} × {requiredHeight:N0} px at {PrintCoverSpec.PrintDpi} DPI.";
        }

        return new CoverImageScale(
            pixelWidth,
            pixelHeight,
            required,
            requiredHeight,
            decimal.Round(dpi, 0),
            decimal.Round(scale, 2),
            ready,
            warning);
    }

    public static CoverImageScale? Inspect(byte[] bytes, string contentType, decimal widthIn, decimal heightIn)
    {
        // Without a positive panel size there is nothing to compare against, so null is returned.
        if (widthIn <= 0 || heightIn <= 0)
        {
            return null;
        }

        return Inspect(bytes, contentType, PrintCoverSpec.Pixels(widthIn), PrintCoverSpec.Pixels(heightIn));
    }

    public static CoverImageScale? Inspect(byte[] bytes, string contentType, int requiredWidthPx, int requiredHeightPx)
    {
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }

        if (!TryRead(bytes, contentType, out var width, out var height) || width <= 0 || height <= 0)
        {
            return null;
        }

        return Inspect(width, height, requiredWidthPx, requiredHeightPx);
    }

    public static string? DpiWarning(byte[] bytes, string contentType, decimal widthIn, decimal heightIn)
    {
        return Inspect(bytes, contentType, widthIn, heightIn)?.Warning;
    }

    public static string RequiredSizeHint(int requiredWidthPx, int requiredHeightPx)
    {
        return $"Aim for about {requiredWidthPx:N0} × {requiredHeightPx:N0} px at {PrintCoverSpec.PrintDpi} DPI.";
    }

    private static bool TryReadJpeg(byte[] bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Scanning begins after the two-byte start-of-image marker.
        var offset = 2;

        // The guard keeps offset + 8 in range, since frame headers are read up to that byte.
        while (offset + 8 < bytes.Length)
        {
            if (bytes[offset] != 0xFF)
            {
                break;
            }

            var marker = bytes[offset + 1];
            // Start, end and restart markers have no length field, so only the two marker bytes
            // are skipped.
            if (marker is 0xD8 or 0xD9 or >= 0xD0 and <= 0xD7)
            {
                offset += 2;
                continue;
            }

            var length = (bytes[offset + 2] << 8) | bytes[offset + 3];
            // Start-of-frame markers: after the two length bytes and one precision byte come
            // height, then width, big-endian.
            if (marker is 0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC9 or 0xCA or 0xCB)
            {
                height = (bytes[offset + 5] << 8) | bytes[offset + 6];
                width = (bytes[offset + 7] << 8) | bytes[offset + 8];

                return width > 0 && height > 0;
            }

            // A segment length counts its own two bytes, so skipping 2 + length reaches the next
            // marker.
            offset += 2 + Math.Max(0, length);
        }

        return false;
    }

    private static bool TryReadWebp(byte[] bytes, out int width, out int height)
    {
        width = 0;
        height = 0;

        if (bytes.Length < 30)
        {
            return false;
        }

        // The chunk type after the RIFF and WEBP headers chooses the layout.
        var type = System.Text.Encoding.ASCII.GetString(bytes, 12, 4);
        if (type == "VP8X")
        {
            // VP8X keeps width and height minus one as 24-bit little-endian values.
            width = 1 + (bytes[24] | (bytes[25] << 8) | (bytes[26] << 16));
            height = 1 + (bytes[27] | (bytes[28] << 8) | (bytes[29] << 16));

            return width > 0 && height > 0;
        }

        if (type == "VP8L" && bytes.Length >= 25)
        {
            var bits = bytes[21] | (bytes[22] << 8) | (bytes[23] << 16) | (bytes[24] << 24);
            // Lossless headers pack two 14-bit fields, each stored minus one.
            width = (bits & 0x3FFF) + 1;
            height = ((bits >> 14) & 0x3FFF) + 1;

            return width > 0 && height > 0;
        }

        if (type == "VP8 ")
        {
            // Lossy data is scanned for the frame start code, followed by 14-bit dimensions whose
            // top two bits are masked off.
            for (var index = 20; index + 10 < bytes.Length; index++)
            {
                if (bytes[index] == 0x9D && bytes[index + 1] == 0x01 && bytes[index + 2] == 0x2A)
                {
                    width = bytes[index + 3] | ((bytes[index + 4] & 0x3F) << 8);
                    height = bytes[index + 5] | ((bytes[index + 6] & 0x3F) << 8);

                    return width > 0 && height > 0;
                }
            }
        }

        return false;
    }

    private static int ReadBigEndian(byte[] bytes, int offset) =>
        (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
}

/// <summary>What one raster is worth on the jacket panel.</summary>
public sealed record CoverImageScale(
    int PixelWidth,
    int PixelHeight,
    int RequiredWidthPx,
    int RequiredHeightPx,
    decimal Dpi,
    decimal Scale,
    bool IsPrintReady,
    string? Warning);
