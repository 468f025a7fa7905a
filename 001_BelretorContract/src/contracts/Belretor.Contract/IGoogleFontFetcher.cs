/*
 * Declares an async lookup of the font faces for a family name.
 */
namespace Belretor.Domain;

public interface IGoogleFontFetcher
{
    Task<IReadOnlyList<FetchedFontFace>> FetchAsync(string family, CancellationToken cancellationToken = default);
}
