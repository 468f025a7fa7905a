using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>The print cover's input (printer + binding + paper + page size + page count) and the resulting
/// wrap-layout plan (every section in inches, plus overall pixel dims).</summary>
public sealed record PrintCoverInput(string Printer, string Binding, string Paper, string PageSize, int PageCount,
                                     string? BarcodeSide = null,
                                     bool AuthorPhoto = false,
                                     string? AuthorPhotoSide = null);

public sealed record PrintCoverLayout(
    string Printer, string Binding, string Paper, string PageSize,
    decimal TrimWidthIn, decimal TrimHeightIn, int PageCount, decimal BleedIn, decimal WrapIn, decimal HingeIn, decimal SafeIn,
    decimal SpineWidthIn, decimal WrapWidthIn, decimal WrapHeightIn,
    int WrapWidthPx, int WrapHeightPx,
    decimal SpineTextInsetIn, bool AllowsSpineText,
    string BarcodeSide, PrintCoverRect Barcode,
    string? AuthorPhotoSide, PrintCoverRect? AuthorPhoto,
    IReadOnlyList<PrintCoverRegion> Regions, IReadOnlyList<string> Warnings);
