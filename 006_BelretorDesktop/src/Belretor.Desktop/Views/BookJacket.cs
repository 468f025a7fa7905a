using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using System.IO;

namespace Belretor.Desktop.Views;

public sealed class BookJacket : IDisposable
{
    /// <summary>Muted jacket palette used when no cover artwork is shown.</summary>
    private static readonly string[] Colours =
    [
        "#344E50", "#514451", "#756043", "#39556B", "#72504A", "#505C45"
    ];

    public LocalBook Book { get; }
    public Bitmap? Artwork { get; }
    public IBrush JacketBrush { get; }

    /// <summary>True when this row carries decoded artwork.</summary>
    public bool HasArtwork => Artwork is not null;

    /// <summary>True for the title jacket face (palette colour + wordmark), used whenever no artwork was decoded.</summary>
    public bool UseTitleJacket => !HasArtwork;

    public bool HasCoverReference => Book.CoverAsset is not null;

    public string JacketLabel => "BELRETOR";

    public string OpenLabel => L10n.F("Open {0}", Book.Title);

    public string CoverLabel => L10n.F("Book options for {0}", Book.Title);

    public BookJacket(LocalBook book, byte[]? cover)
    {
        Book = book;

        // Jacket colour keyed off the first byte of the book's Guid, so the face stays
        // deterministic across runs and cultures.
        JacketBrush = Avalonia.Media.SolidColorBrush.Parse(Colours[book.Id.ToByteArray()[0] % Colours.Length]);

        if (cover is not null)
        {
            try
            {
                using MemoryStream stream = new(cover);
                // decode to a bounded width to keep memory use small
                Artwork = Bitmap.DecodeToWidth(stream, 400, BitmapInterpolationMode.HighQuality);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or NotSupportedException)
            {
            }
        }
    }

    public void Dispose() => Artwork?.Dispose();
}
