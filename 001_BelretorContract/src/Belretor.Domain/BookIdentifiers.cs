namespace Belretor.Domain;

/// <summary>
/// The retailer identifiers a book is known by once it is on sale: the
/// two ISBNs, which the editorial record assigns (see
/// book-editorial-record.md) and no platform invents.
/// </summary>
/// <remarks>
/// Two ISBNs because print and electronic are different *products* with
/// different identifiers, not one book in two containers. Either may be
/// blank: a title is normally listed digitally first and has no print ISBN
/// until a print edition exists. Blank renders as "not yet assigned",
/// never as a guessed number and never as the other edition's ISBN.
///
/// The fields stay strings: an ISBN carries leading zeros and is matched as
/// text by bookshops and ONIX feeds, so it is never a number.
/// </remarks>
public sealed record BookIdentifiers(
    string? EbookIsbn = null,
    string? PrintIsbn = null)
{
    /// <summary>True when any identifier is recorded.</summary>
    public bool HasAny => !string.IsNullOrWhiteSpace(EbookIsbn)
        || !string.IsNullOrWhiteSpace(PrintIsbn);
}
