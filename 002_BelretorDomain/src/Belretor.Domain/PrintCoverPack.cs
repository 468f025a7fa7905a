/*
 * Builds a one-page PDF cover wrap from a PrintCoverArtwork and returns its bytes. Build sizes the
 * page from the layout's wrap inches and fills it dark. It then draws the back, front and spine
 * panels, title cards for empty front or back panels, the barcode block and the author photo, in
 * that order, so later drawings sit on top. Panel rectangles come from PrintCoverSpec in inches,
 * and PdfBox turns them into points. Every string reaches the Standard 14 fonts through Printable.
 */
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Belretor.Domain;

/// <summary>
/// Turns a layout plus uploaded panels (or the title type fallback) into one-page PDF art.
/// </summary>
public static class PrintCoverPack
{
    /// <summary>
    /// PDF user space measures one point as 1/72 inch, so every inch value from the layout is
    /// multiplied by this.
    /// </summary>
    public const double PointsPerInch = 72d;

    public static byte[] Build(PrintCoverArtwork artwork)
    {
        var layout = artwork.Layout;
        // A wrap 12.5 inches wide becomes a page 12.5 × 72 = 900 points wide.
        var pageW = (double)layout.WrapWidthIn * PointsPerInch;
        var pageH = (double)layout.WrapHeightIn * PointsPerInch;

        using var doc = new PdfDocumentBuilder();
        doc.DocumentInformation.Title = Printable(artwork.Title) + " cover wrap";
        doc.DocumentInformation.Author = Printable(artwork.Author);
        doc.DocumentInformation.Creator = "Belretor";

        var page = doc.AddPage(pageW, pageH);
        var heading = doc.AddStandard14Font(Standard14Font.TimesBold);
        var body = doc.AddStandard14Font(Standard14Font.TimesRoman);

        // Wrap background (near black).
        page.SetTextAndFillColor(28, 24, 20);
        // This fills the whole page before any panel is drawn, so any area no image covers shows
        // this dark colour.
        page.DrawRectangle(new PdfPoint(0, 0), pageW, pageH, 0, true);
        // Resets the colour so the fills and text that follow do not inherit the background
        // colour.
        page.ResetColor();

        DrawPanel(page, BackBox(layout), artwork.Back, artwork.BackContentType);
        DrawPanel(page, FrontBox(layout), artwork.Front, artwork.FrontContentType);
        DrawSpine(page, layout, artwork);

        // Only the presence of uploaded bytes is checked here; the title card is text drawn over
        // the panel's area.
        if (artwork.Front is not { Length: > 0 })
            DrawTitleCard(page, FrontBox(layout), artwork.Title, artwork.Author, heading, body);
        if (artwork.Back is not { Length: > 0 })
            DrawTitleCard(page, BackBox(layout), artwork.Title, artwork.Author, heading, body, back: true);

        if (artwork.BarcodeReserved)
            DrawBarcodeReserve(page, layout, artwork.IsbnPrint, body);

        // The photo is drawn only when both photo bytes and a photo box in the layout exist. It is
        // drawn last, so it sits above the back panel and back title card.
        if (artwork.AuthorPhoto is { Length: > 0 } photo
            && layout.AuthorPhoto is { } photoBox)
        {
            DrawPanel(
                page,
                new PrintCoverPanelBox(photoBox.XIn, photoBox.YIn, photoBox.WidthIn, photoBox.HeightIn),
                artwork.AuthorPhoto,
                artwork.AuthorPhotoContentType);
        }

        // Produces the finished PDF bytes before the using declaration disposes the builder.
        return doc.Build();
    }

    public static PrintCoverPanelBox FrontBox(PrintCoverLayout layout) => PrintCoverSpec.FrontBox(layout);

    public static PrintCoverPanelBox BackBox(PrintCoverLayout layout) => PrintCoverSpec.BackBox(layout);

    public static PrintCoverPanelBox SpineBox(PrintCoverLayout layout) => PrintCoverSpec.SpineBox(layout);

    private static void DrawSpine(PdfPageBuilder page, PrintCoverLayout layout, PrintCoverArtwork artwork)
    {
        var box = SpineBox(layout);
        // Uploaded spine art replaces the plain fill completely.
        if (artwork.Spine is { Length: > 0 } spine)
        {
            DrawPanel(page, box, artwork.Spine, artwork.SpineContentType);
            return;
        }

        // The fallback spine fill is slightly darker than the page background, so the spine strip
        // stays visible.
        var rect = PdfBox(box);
        page.SetTextAndFillColor(22, 19, 17);
        page.DrawRectangle(
            new PdfPoint(rect.Left, rect.Bottom),
            rect.Width,
            rect.Height,
            0,
            true);
        page.ResetColor();
    }

    private static void DrawPanel(PdfPageBuilder page, PrintCoverPanelBox box, byte[]? bytes, string? contentType)
    {
        if (bytes is not { Length: > 0 })
            return;

        var rect = PdfBox(box);
        try
        {
            // The declared content type is checked first, then the byte signature. Data that is
            // neither JPEG nor PNG draws nothing, and the image is placed into the panel
            // rectangle.
            if (contentType == "image/jpeg" || CoverRules.LooksJpeg(bytes))
                page.AddJpeg(bytes, rect);
            else if (contentType == "image/png" || CoverRules.LooksPng(bytes))
                page.AddPng(bytes, rect);
        }
        catch (Exception)
        {
            // Bad stored bytes leave the panel empty.
        }
    }

    private static void DrawTitleCard(
        PdfPageBuilder page,
        PrintCoverPanelBox box,
        string title,
        string author,
        PdfDocumentBuilder.AddedFont heading,
        PdfDocumentBuilder.AddedFont body,
        bool back = false)
    {
        var rect = PdfBox(box);
        // Padding is 12% of the shorter side; a 6 × 9 inch panel (432 × 648 pt) gets 51.84 pt.
        var pad = Math.Min(rect.Width, rect.Height) * 0.12;
        page.SetTextAndFillColor(244, 239, 230);

        // The first baseline sits one padding plus 18 points below the panel top.
        var y = rect.Top - pad - 18;
        var safe = Printable(title);
        var titleSize = back ? 14d : 22d;
        var measured = Measure(page, safe, titleSize, heading);
        // A title wider than the padded width shrinks in proportion, with a floor of 11 points.
        // For example, 500 pt measured at size 22 against 328.32 pt available gives about 14.45,
        // and very long titles can still run past the edge at 11.
        if (measured > rect.Width - pad * 2 && safe.Length > 0)
            titleSize = Math.Max(11, titleSize * (rect.Width - pad * 2) / measured);

        page.AddText(safe, titleSize, new PdfPoint(rect.Left + pad, y), heading);
        if (!string.IsNullOrWhiteSpace(author))
        {
            // The author line sits the title size plus 10 points below the title baseline, so a
            // shrunken title pulls the author line up.
            y -= titleSize + 10;
            page.AddText(Printable(author), 11, new PdfPoint(rect.Left + pad, y), body);
        }

        page.ResetColor();
    }

    private static void DrawBarcodeReserve(
        PdfPageBuilder page,
        PrintCoverLayout layout,
        string? isbn,
        PdfDocumentBuilder.AddedFont font)
    {
        // The barcode rectangle is converted inline with the same inch-to-point scaling that
        // PdfBox uses.
        var rect = layout.Barcode;
        var x = (double)rect.XIn * PointsPerInch;
        var y = (double)rect.YIn * PointsPerInch;
        var w = (double)rect.WidthIn * PointsPerInch;
        var h = (double)rect.HeightIn * PointsPerInch;

        // A white fill is followed by a 0.6 point grey outline, so the reserved area stays visible
        // on light art.
        page.SetTextAndFillColor(255, 255, 255);
        page.DrawRectangle(new PdfPoint(x, y), w, h, 0, true);
        page.SetStrokeColor(180, 176, 168);
        page.DrawRectangle(new PdfPoint(x, y), w, h, 0.6);

        page.SetTextAndFillColor(90, 90, 90);
        var label = string.IsNullOrWhiteSpace(isbn) ? "Barcode" : isbn.Trim();
        page.AddText(Printable(label), 7, new PdfPoint(x + 6, y + 6), font);
        page.ResetColor();
    }

    private static PdfRectangle PdfBox(PrintCoverPanelBox box)
    {
        var left = (double)box.XIn * PointsPerInch;
        var bottom = (double)box.YIn * PointsPerInch;
        var right = left + (double)box.WidthIn * PointsPerInch;
        var top = bottom + (double)box.HeightIn * PointsPerInch;
        return new PdfRectangle(left, bottom, right, top);
    }

    private static double Measure(PdfPageBuilder page, string text, double size, PdfDocumentBuilder.AddedFont font)
    {
        // Measuring at the origin makes the last glyph's right edge equal to the text width.
        IReadOnlyList<Letter> letters = page.MeasureText(text, size, new PdfPoint(0, 0), font);
        if (letters.Count == 0)
            return 0;
        return letters[^1].BoundingBox.Right;
    }

    /// <summary>Standard 14 fonts expect WinAnsi-ish text; swap curly quotes for straight ones, drop accents, and
    /// replace other characters the font cannot draw with '?'.</summary>
    private static string Printable(string? value)
    {
        // Null or whitespace becomes an empty string, which gives an empty title line and skips
        // the shrink step.
        if (string.IsNullOrWhiteSpace(value))
            return "";

        // FormD splits an accented letter into its base letter and a combining mark, and the
        // filter below drops the mark, so "Café" becomes "Cafe".
        var trimmed = value.Trim();
        return new string(trimmed
            .Replace('\u2018', '\'')
            .Replace('\u2019', '\'')
            .Replace('\u201c', '"')
            .Replace('\u201d', '"')
            .Normalize(System.Text.NormalizationForm.FormD)
            .Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            .Select(c => c is >= ' ' and <= '~' || "–—…•«»¡¿£ßÆæØøŒœŁł".Contains(c) ? c : '?')
            .ToArray());
    }
}

/// <summary>
/// Everything the printable wrap needs.
/// </summary>
public sealed record PrintCoverArtwork(
    PrintCoverLayout Layout,
    string Title,
    string Author,
    string? IsbnPrint,
    bool BarcodeReserved,
    byte[]? Front,
    string? FrontContentType,
    byte[]? Back,
    string? BackContentType,
    byte[]? Spine,
    string? SpineContentType,
    byte[]? AuthorPhoto = null,
    string? AuthorPhotoContentType = null);
