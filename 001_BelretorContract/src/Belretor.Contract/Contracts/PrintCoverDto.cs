/*
 * Groups the settings for printing a book cover into one immutable value: printer, binding, paper,
 * page size, page counts, barcode and author photo options, layout, and three panels.
 */
namespace Belretor.Domain.Contracts;

/// <summary>
/// Being positional, the record compares by value, and nothing here keeps PageCount,
/// PageCountOverride and PageCountIsOverride consistent with each other.
/// </summary>
public sealed record PrintCoverDto(
    string Printer,
    string Binding,
    string Paper,
    string PageSize,
    string PageSizeLabel,
    int EstimatedPageCount,
    int PageCount,
    int? PageCountOverride,
    bool PageCountIsOverride,
    bool BarcodeReserved,
    string BarcodeSide,
    bool AuthorPhoto,
    string AuthorPhotoSide,
    bool HasAuthorPhoto,
    string AuthorPhotoPath,
    string AuthorPhotoWarning,
    PrintCoverLayoutDto Layout,
    CoverPanelDto Front,
    CoverPanelDto Back,
    CoverPanelDto Spine);
