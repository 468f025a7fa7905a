/*
 * Searches continuity material inside a scope that is already validated, returning five results by
 * default.
 */
namespace Belretor.Core.Library;

public interface IContinuitySearchService
{
    Task<ContinuitySearchResult> SearchAsync(ContinuitySearchScope validatedScope, string query,
        int limit = 5, CancellationToken ct = default);
}
