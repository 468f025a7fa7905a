/*
 * Immutable records carrying a print cover layout: trim, bleed, wrap, hinge, safe-area and spine
 * measures in inches, the wrap size in inches and pixels, two placed rectangles, named regions and
 * warnings.
 */
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

public sealed record PrintCoverLayoutDto(
    decimal TrimWidthIn,
    decimal TrimHeightIn,
    decimal BleedIn,
    decimal WrapIn,
    decimal HingeIn,
    decimal SafeIn,
    decimal SpineWidthIn,
    decimal WrapWidthIn,
    decimal WrapHeightIn,
    int WrapWidthPx,
    int WrapHeightPx,
    bool AllowsSpineText,
    PrintCoverRectDto Barcode,
    PrintCoverRectDto AuthorPhoto,
    IReadOnlyList<PrintCoverRegionDto> Regions,
    IReadOnlyList<string> Warnings);

public sealed record PrintCoverRectDto(
    decimal XIn,
    decimal YIn,
    decimal WidthIn,
    decimal HeightIn);

/// <summary>
/// Same inch-based box as the rectangle record, with a name added so regions can be listed
/// together.
/// </summary>
public sealed record PrintCoverRegionDto(
    string Name,
    decimal XIn,
    decimal YIn,
    decimal WidthIn,
    decimal HeightIn);
