/*
 * Reads and saves guidance for each series; reading returns a nullable result, and saving returns
 * the saved record.
 */
namespace Belretor.Core.Library;

public interface ILocalSeriesGuidanceLibrary
{
    Task<LocalSeriesGuidance?> GetSeriesGuidanceAsync(Guid seriesId,
        CancellationToken cancellationToken = default);
    Task<LocalSeriesGuidance> SaveSeriesGuidanceAsync(LocalSeriesGuidance guidance,
        CancellationToken cancellationToken = default);
}
