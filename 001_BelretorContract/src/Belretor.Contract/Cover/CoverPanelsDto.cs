using System;

namespace Belretor.Domain.Contracts;

/* Cover panel wire shapes.
   CoverPanelDto — one panel (back wrap / spine / front wrap) with
      manifest + DPI validation.
   UpdateCoverWrapRequest — the operator's choices that drive the
      panel-size math: printer + binding + page count source
      (override or derived from the live paginated body).
   ImagineCoverRequest — ask the configured image model for a
      wrap-shaped backdrop from an optional prompt; the app wraps that
      artwork around the fixed cover specs before saving it as an
      asset.
   ImagineCoverCandidateDto — one supplier response surfaced to the
      cover designer before the operator chooses a final asset.
*/

public sealed record CoverPanelDto(
    string  Panel,
    bool    HasImage,
    string  Source,
    string  ContentType,
    string  ImagePath,
    bool    Generated,
    string  DpiWarning,
    int?    PixelWidth       = null,
    int?    PixelHeight      = null,
    int?    RequiredWidthPx  = null,
    int?    RequiredHeightPx = null,
    decimal? Dpi             = null);

/// <summary>
/// A null PageCountOverride means the page count comes from the live paginated body. Callers that
/// omit the trailing fields get a right-side barcode zone and no author photo well. The side fields
/// are plain strings, so this record itself does not limit them to "left" or "right".
/// </summary>
public sealed record UpdateCoverWrapRequest(
    string Printer,
    string Binding,
    int?   PageCountOverride,
    // Operator's barcode choice. When true the server reserves the
    // pinned barcode clear-zone on the configured side of the back cover.
    bool   BarcodeReserved,
    // Belretor 1.5.0: where the barcode lives on the back cover ("left" |
    // "right"). Front stays clear and centred under any print mode.
    string BarcodeSide = "right",
    // Belretor 1.5.0: author-photo toggle. ON adds a fixed portrait auxwell
    // on the chosen outer wing; OFF and the wing keeps a clean trim bleed.
    bool   AuthorPhoto = false,
    // Belretor 1.7.0: which outer wing the optional author photo well sits on.
    string AuthorPhotoSide = "left");

/// <summary>
/// Omitting GroundWithBook keeps the book-model compositing step, so only callers that pass false
/// skip that second model round.
/// </summary>
public sealed record ImagineCoverRequest(
    string Prompt,
    // false = the configured supplier's raw artwork goes on the wrap
    // as-is (no book-model compositing step). The chrome still comes
    // from the room's BookCoverTemplate; only the compositor/postprocess
    // call is skipped. The autopilot uses this to one-shot a cover
    // without a second model round that would paste a rendered book.
    bool GroundWithBook = true);

/* One generated supplier response. ImagePath is supplier/audit
   metadata and is intentionally omitted from the compact draft picker. */
public sealed record ImagineCoverCandidateDto(
    Guid   AssetId,
    string ContentType,
    string DataUrl,
    string ImagePath = "");
