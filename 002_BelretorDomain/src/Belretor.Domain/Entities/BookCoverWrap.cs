namespace Belretor.Domain.Entities;

/// <summary>Per-wrap Bind desk settings (printer / binding / barcode panel).</summary>
public sealed class BookCoverWrap
{
    public Guid BookId { get; init; }
    public Guid UserId { get; init; }
    public string Printer { get; init; } = "kdp";
    public string Binding { get; init; } = "paperback";
    public int? PageCountOverride { get; init; }
    public bool BarcodeReserved { get; init; } = true;
    public string BarcodeSide { get; init; } = "right";

    /// <summary>Author photo on the back-cover bio — JPG/PNG stored in object storage.</summary>
    public bool AuthorPhoto { get; init; }

    public string? AuthorPhotoStorageKey { get; init; }
    public string? AuthorPhotoContentType { get; init; }

    /// <summary>Which back-bevel window the author photo occupies.</summary>
    public string AuthorPhotoSide { get; init; } = "left";

    public DateTimeOffset UpdatedAt { get; init; }
}
