namespace Belretor.Desktop.Views;

/// <summary>A projection of a book series, matched by <see cref="SeriesId"/> and carrying its extant books in order.</summary>
/// <remarks>An empty <see cref="Books"/> list with the series identity is a valid state; a null <see cref="SeriesId"/> marks a standalone grouping.</remarks>
public sealed record BookShelf(Guid? SeriesId, string Title, IReadOnlyList<BookJacket> Books)
{
    /// <summary>True when no book of this series is currently extant.</summary>
    public bool IsEmpty => Books.Count == 0;

    /// <summary>True when the series still has at least one book.</summary>
    public bool HasBooks => !IsEmpty;

    /// <summary>True when this projection refers to a series.</summary>
    public bool HasSeriesReference => SeriesId.HasValue;

    /// <summary>True for a standalone grouping (no series reference).</summary>
    public bool IsStandalone => !HasSeriesReference;

    public string OpenLabel => Localization.L10n.F("Open {0}", Title);

    public string OptionsLabel => Localization.L10n.F("Options for {0}", Title);

    public string CountLabel => Localization.L10n.F("Books: {0:N0}", Books.Count);
}
