/*
 * Turns loose string choices and a page count into the geometry of a full-wrap print cover. Each
 * choice is first normalised by a Canonical method that maps anything unrecognised to a default.
 * PrintCoverSpec.Build then derives the spine from page count and paper, sums the wrap width and
 * height, places the barcode and optional author photo on the back panel, lists left-to-right
 * regions and gathers warnings. Measurements are inches rounded to four places by Inch, and pixel
 * sizes come from Pixels at 300 dpi.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belretor.Domain;

// KDP and IngramSpark differ in a table of slightly different measurements
// and safe zones, so that table lives here and nowhere else.

public static class PrintPrinters
{
    public const string Kdp = "kdp";
    public const string Ingram = "ingram";

    public static readonly IReadOnlyList<string> All = new[] { Kdp, Ingram };

    /// <summary>
    /// Strict ordinal check, so "Ingram" or " kdp" fails here even though Canonical still resolves
    /// it to a printer.
    /// </summary>
    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// Lenient: only the exact "ingram" selects IngramSpark, and null, blank, miscased or unknown
    /// values all fall back to KDP.
    /// </summary>
    public static string Canonical(string? value) => string.Equals(value, Ingram, StringComparison.Ordinal) ? Ingram : Kdp;

    public static string Label(string? value) => Canonical(value) == Ingram ? "IngramSpark" : "KDP";
}

public static class PrintBindings
{
    public const string Paperback = "paperback";
    public const string Hardcover = "hardcover";

    public static readonly IReadOnlyList<string> All = new[] { Paperback, Hardcover };

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// Only the exact "hardcover" selects hardcover; every other value, null included, becomes
    /// paperback.
    /// </summary>
    public static string Canonical(string? value) => string.Equals(value, Hardcover, StringComparison.Ordinal) ? Hardcover : Paperback;

    public static string Label(string? value) => Canonical(value) == Hardcover ? "Hardcover" : "Paperback";

    public static bool IsHardcover(string? value) => Canonical(value) == Hardcover;
}

/// <summary>Full-wrap flat: left wrap, trim, spine, trim, right wrap.</summary>
public static class CoverPanels
{
    public const string Front = "front";
    public const string Back = "back";
    public const string Spine = "spine";

    public static readonly IReadOnlyList<string> All = new[] { Front, Back, Spine };

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// A switch on string constants compares ordinally, so null and unknown values land on Front.
    /// </summary>
    public static string Canonical(string? value) => value switch
    {
        Back => Back,
        Spine => Spine,
        _ => Front,
    };

    public static string Label(string? value) => Canonical(value) switch
    {
        Back => "Back",
        Spine => "Spine",
        _ => "Front",
    };
}

/// <summary>ISBN barcode on the back, bottom corner.</summary>
public static class CoverBarcodeSides
{
    public const string Left = "left";
    public const string Right = "right";

    public static readonly IReadOnlyList<string> All = new[] { Left, Right };

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// Only the exact "left" is left, so null or unknown values put the barcode on the right.
    /// </summary>
    public static string Canonical(string? value) => string.Equals(value, Left, StringComparison.Ordinal) ? Left : Right;

    public static bool IsLeft(string? value) => Canonical(value) == Left;

    public static string Label(string? value) => IsLeft(value) ? "Left" : "Right";
}

public static class PrintCoverSpec
{
    /// <summary>
    /// Pixels multiplies inches by this, so a 9.25 in wrap height is 2775 px.
    /// </summary>
    public const int PrintDpi = 300;
    /// <summary>
    /// Build compares these against the page count after IngramSpark's rounding up to even, so 47
    /// pages on IngramSpark become 48 and allow spine text.
    /// </summary>
    public const int KdpSpineTextMinPages = 79;
    public const int IngramSpineTextMinPages = 48;
    public const int MinPaperbackPages = 24;
    public const int KdpHardcoverMinPages = 76;
    /// <summary>
    /// Warnings picks the cream or white limit from the paper after Build forces hardcover to
    /// white.
    /// </summary>
    public const int MaxWhitePages = 828;
    public const int MaxCreamPages = 776;

    /// <summary>
    /// One bleed width, added at both outer edges of the wrap and at top and bottom.
    /// </summary>
    public const decimal BleedIn = 0.125m;

    // Hardcover is extra board on the outside of the text block.
    public const decimal HardcoverWrapIn = 0.625m;
    /// <summary>
    /// Added on both sides of the spine for hardcover; zero for paperback.
    /// </summary>
    public const decimal HardcoverHingeIn = 0.375m;
    // Extra spine thickness the hardcover boards add.
    public const decimal HardcoverSpineBoardIn = 0.06m;

    /// <summary>
    /// Carried into the layout as its safe inset; nothing in this class applies it to a position.
    /// </summary>
    public const decimal KdpSafeIn = 0.125m;
    public const decimal IngramSafeIn = 0.25m;

    public const decimal SpineTextInsetIn = 0.0625m;

    /// <summary>
    /// Used by BackPlacement as the inset from the trim edge for both the barcode and the author
    /// photo.
    /// </summary>
    public const decimal BarcodeInsetIn = 0.25m;
    public const decimal KdpBarcodeWidthIn = 2.0m;
    public const decimal KdpBarcodeHeightIn = 1.2m;
    public const decimal IngramBarcodeWidthIn = 1.75m;
    public const decimal IngramBarcodeHeightIn = 1.0m;

    public const decimal AuthorPhotoWidthIn = 1.35m;
    public const decimal AuthorPhotoHeightIn = 1.7m;
    public const decimal AuthorPhotoGapIn = 0.15m;

    /// <summary>
    /// Spine inches per page, so 200 white pages give 200 × 0.002252 = 0.4504 in.
    /// </summary>
    public const decimal WhitePpiIn = 0.002252m;
    public const decimal CreamPpiIn = 0.0025m;

    /// <summary>
    /// Keep the order below: paper is overridden before the spine rate is chosen, and the page
    /// count is adjusted before spine width, spine-text and page warnings read it.
    /// </summary>
    public static PrintCoverLayout Build(PrintCoverInput input)
    {
        var printer = PrintPrinters.Canonical(input.Printer);
        var binding = PrintBindings.Canonical(input.Binding);
        var hardcover = PrintBindings.IsHardcover(binding);
        var paper = BookStylePaper.Canonical(input.Paper);
        // Hardcover is always printed on white paper.
        if (hardcover)
        {
            paper = BookStylePaper.White;
        }

        // Zero or negative counts become 1, which IngramSpark then rounds up to 2.
        var pageCount = Math.Max(1, input.PageCount);
        // For example 201 pages become 202.
        if (printer == PrintPrinters.Ingram && pageCount % 2 != 0)
        {
            // IngramSpark counts an even number of pages.
            pageCount++;
        }

        var (trimW, trimH) = BookStylePageSizes.Inches(input.PageSize);

        var bleed = BleedIn;
        var wrap = hardcover ? HardcoverWrapIn : 0m;
        var hinge = hardcover ? HardcoverHingeIn : 0m;

        var safe = printer == PrintPrinters.Ingram ? IngramSafeIn : KdpSafeIn;
        var rate = paper == BookStylePaper.Cream ? CreamPpiIn : WhitePpiIn;

        // A 200-page white hardcover gets 0.4504 + 0.06 = 0.5104 in; the paperback spine is 0.4504
        // in.
        var spine = Inch(pageCount * rate + (hardcover ? HardcoverSpineBoardIn : 0m));

        // For a 200-page KDP paperback on 6 × 9 white: 0.125 + 6 + 0.4504 + 6 + 0.125 = 12.7004
        // in, which Pixels makes 3810 px. The same book as hardcover adds two wraps and two hinges
        // for 14.7604 in.
        var wrapWidth = Inch(bleed + wrap + trimW + hinge + spine + hinge + trimW + wrap + bleed);
        var wrapHeight = Inch(bleed + wrap + trimH + wrap + bleed);

        // Compared against the adjusted page count, so this and the warning below agree.
        var allowsSpineText = pageCount >= (printer == PrintPrinters.Ingram ? IngramSpineTextMinPages : KdpSpineTextMinPages);

        var barcodeWidth = printer == PrintPrinters.Ingram ? IngramBarcodeWidthIn : KdpBarcodeWidthIn;
        var barcodeHeight = printer == PrintPrinters.Ingram ? IngramBarcodeHeightIn : KdpBarcodeHeightIn;
        var barcodeSide = CoverBarcodeSides.Canonical(input.BarcodeSide);
        // A missing photo side defaults to left, while a missing barcode side canonicalises to
        // right, so by default the two sit on opposite corners.
        var authorPhotoSide = CoverBarcodeSides.Canonical(input.AuthorPhotoSide ?? CoverBarcodeSides.Left);
        var backLeft = bleed + wrap;
        var backBottom = bleed + wrap;

        // With a 6 in trim, KDP, right side: y = 0.125 + 0.25 = 0.375 and x = 0.125 + 6 − 0.25 −
        // 2.0 = 3.875.
        var barcode = BackPlacement(backLeft, backBottom, trimW, barcodeWidth, barcodeHeight, barcodeSide, true);
        PrintCoverRect? authorPhoto = null;
        if (input.AuthorPhoto)
        {
            // On the same corner as the barcode, the photo stacks above it.
            var photoBottom = backBottom + BarcodeInsetIn;
            // Same side on KDP: 0.375 + 1.2 + 0.15 = 1.725, passed with insetY false because the
            // bottom inset is already included here.
            if (barcodeSide == authorPhotoSide)
            {
                photoBottom += barcodeHeight + AuthorPhotoGapIn;
            }
            authorPhoto = BackPlacement(backLeft, photoBottom, trimW, AuthorPhotoWidthIn, AuthorPhotoHeightIn, authorPhotoSide, false);
        }

        // Regions gets the same widths the wrap sum used, so the region widths add up to
        // wrapWidth.
        var regions = Regions(bleed, wrap, hinge, trimW, trimH, spine, wrapWidth, wrapHeight);

        var warnings = Warnings(printer, binding, input.PageSize, paper, pageCount, hardcover, allowsSpineText, input.AuthorPhoto);

        // The trim numbers come from Inches on the raw page size, but the reported size falls back
        // to "5.5x8.5" when that value is not valid.
        return new PrintCoverLayout(
            printer,
            binding,
            paper,
            BookStylePageSizes.IsValid(input.PageSize) ? input.PageSize : "5.5x8.5",
            trimW,
            trimH,
            pageCount,
            bleed,
            wrap,
            hinge,
            safe,
            spine,
            wrapWidth,
            wrapHeight,
            Pixels(wrapWidth),
            Pixels(wrapHeight),
            SpineTextInsetIn,
            allowsSpineText,
            barcodeSide,
            barcode,
            authorPhotoSide,
            authorPhoto,
            regions,
            warnings);
    }

    /// <summary>Regions in document order: left edge → right edge.</summary>
    public static IReadOnlyList<PrintCoverRegion> Regions(decimal bleed, decimal wrap, decimal hinge, decimal trimW, decimal trimH, decimal spine, decimal wrapWidth, decimal wrapHeight)
    {
        // Every region spans the full wrap height from the bottom edge; only x and width vary.
        const decimal y = 0m;
        var top = wrapHeight;

        var list = new List<PrintCoverRegion>(8);
        var x = 0m;

        // BleedIn is a positive constant as Build uses it, so both bleed strips are always
        // present; paperback has zero wrap and hinge and yields five regions, hardcover nine.
        if (bleed > 0)
        {
            list.Add(new PrintCoverRegion("outer_bleed", x, y, bleed, top));
            x += bleed;
        }
        if (wrap > 0)
        {
            list.Add(new PrintCoverRegion("back_wrap", x, y, wrap, top));
            x += wrap;
        }

        // The back panel comes first because the flat reads left to right: back, spine, front.
        list.Add(new PrintCoverRegion("back", x, y, trimW, top));
        x += trimW;
        if (hinge > 0)
        {
            list.Add(new PrintCoverRegion("back_hinge", x, y, hinge, top));
            x += hinge;
        }

        list.Add(new PrintCoverRegion("spine", x, y, spine, top));
        x += spine;
        if (hinge > 0)
        {
            list.Add(new PrintCoverRegion("front_hinge", x, y, hinge, top));
            x += hinge;
        }

        list.Add(new PrintCoverRegion("front", x, y, trimW, top));
        x += trimW;
        if (wrap > 0)
        {
            list.Add(new PrintCoverRegion("front_wrap", x, y, wrap, top));
            x += wrap;
        }
        if (bleed > 0)
        {
            // Both outer strips share the name "outer_bleed"; the last region needs no advance of
            // x.
            list.Add(new PrintCoverRegion("outer_bleed", x, y, bleed, top));
        }

        return list;
    }

    /// <summary>
    /// Starts right after the spine and runs to the right edge, so the front box includes the front
    /// hinge, wrap and bleed.
    /// </summary>
    public static PrintCoverPanelBox FrontBox(PrintCoverLayout layout) => new(
        Inch(layout.BleedIn + layout.WrapIn + layout.TrimWidthIn + layout.HingeIn + layout.SpineWidthIn),
        0,
        Inch(layout.HingeIn + layout.TrimWidthIn + layout.WrapIn + layout.BleedIn),
        layout.WrapHeightIn);

    /// <summary>
    /// Runs from the left edge through the back hinge. Back, spine and front boxes tile the whole
    /// wrapWidth without overlap.
    /// </summary>
    public static PrintCoverPanelBox BackBox(PrintCoverLayout layout) => new(
        0,
        0,
        Inch(layout.BleedIn + layout.WrapIn + layout.TrimWidthIn + layout.HingeIn),
        layout.WrapHeightIn);

    /// <summary>
    /// Sits between the back hinge and the front hinge, matching the spine region's x.
    /// </summary>
    public static PrintCoverPanelBox SpineBox(PrintCoverLayout layout) => new(
        Inch(layout.BleedIn + layout.WrapIn + layout.TrimWidthIn + layout.HingeIn),
        0,
        layout.SpineWidthIn,
        layout.WrapHeightIn);

    /// <summary>
    /// A box on the back panel (document space), inset from the left or right trim edge.
    /// </summary>
    public static PrintCoverRect BackPlacement(decimal backLeft, decimal bottom, decimal trimWidth, decimal width, decimal height, string? side, bool insetY = true)
    {
        var inset = BarcodeInsetIn;
        // The barcode passes the raw panel bottom and takes the inset here; the photo pre-adds its
        // own offset.
        var y = insetY ? bottom + inset : bottom;
        // Right placement measures from the panel's right trim edge back by the inset and the box
        // width.
        var x = CoverBarcodeSides.IsLeft(side)
            ? backLeft + inset
            : backLeft + trimWidth - inset - width;
        return new PrintCoverRect(Inch(x), Inch(y), width, height);
    }

    /// <summary>
    /// Rounds half away from zero, so 3810.5 px becomes 3811.
    /// </summary>
    public static int Pixels(decimal inches) => (int)decimal.Round(inches * PrintDpi, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Four decimals, half away from zero: 0.45045 becomes 0.4505.
    /// </summary>
    public static decimal Inch(decimal value) => decimal.Round(value, 4, MidpointRounding.AwayFromZero);

    private static IReadOnlyList<string> Warnings(string printer, string binding, string pageSize, string paper, int pageCount, bool hardcover, bool allowsSpineText, bool authorPhoto)
    {
        var list = new List<string>();

        if (authorPhoto)
        {
            list.Add("Author photo sits on the back. Upload one here, or Belretor uses the portrait from Settings → About the author.");
        }

        if (hardcover)
        {
            list.Add(printer == PrintPrinters.Ingram
                ? "IngramSpark hardcover wrap is a board-and-hinge template. Use this as a preview, then download Ingram’s cover template before you upload."
                : "Confirm the wrap against KDP’s cover calculator before you upload. Hardcover fold, hinge, and spine board can move a fraction of an inch.");
        }

        // Checks the raw page size passed from Build, not the fallback, so a lowercase "a5" on KDP
        // warns here.
        if (printer == PrintPrinters.Kdp && string.Equals(pageSize, "a5", StringComparison.Ordinal))
        {
            list.Add("A5 is not a KDP trim. Switch this book to 5 × 8, 5.5 × 8.5, or 6 × 9 on Style, or pick IngramSpark.");
        }

        // Because of the else, the paperback minimum is checked only when the book is not
        // hardcover.
        if (hardcover && PrintBindings.IsHardcover(binding) && pageCount < KdpHardcoverMinPages)
        {
            list.Add($"KDP hardcover usually needs at least {KdpHardcoverMinPages} pages.");
        }
        else if (!hardcover && pageCount < MinPaperbackPages)
        {
            list.Add($"Paperback interiors need at least {MinPaperbackPages} pages.");
        }

        // Hardcover was forced to white, so it is always measured against 828.
        var maxPages = string.Equals(paper, BookStylePaper.Cream, StringComparison.Ordinal) ? MaxCreamPages : MaxWhitePages;
        if (pageCount > maxPages)
        {
            list.Add($"This page count is over the usual {PrintPrinters.Label(printer)} {BookStylePaper.Label(paper).ToLowerInvariant()} maximum ({maxPages}).");
        }

        // Names the same printer-specific threshold that set allowsSpineText in Build.
        if (!allowsSpineText)
        {
            var minimum = printer == PrintPrinters.Ingram ? IngramSpineTextMinPages : KdpSpineTextMinPages;
            list.Add($"This spine is under about {minimum} pages on {PrintPrinters.Label(printer)}. Spine art will be a thin strip.");
        }

        return list;
    }
}
