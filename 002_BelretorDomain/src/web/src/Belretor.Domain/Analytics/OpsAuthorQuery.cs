namespace Belretor.Domain;

/// <summary>The author explorer's listing rules (plans §9.11): client-safe column sorting on a fixed
/// allow-list (never raw user SQL), directions, bounded page sizes, the public-email LIKE pattern, and
/// the ORDER BY fragment the admin infrastructure service emits.</summary>
public static class OpsAuthorQuery
{
    /// <summary>The documented default page size (plans §9.11).</summary>
    public const int DefaultPageSize = 25;

    /// <summary>The hard page-size ceiling.</summary>
    public const int MaxPageSize = 50;

    public const string SortCreated = "created";
    public const string SortName = "name";
    public const string SortEmail = "email";
    public const string SortWords = "words";
    public const string SortTokens = "tokens";
    public const string SortCalls = "calls";
    public const string SortScore = "score";

    /// <summary>The accepted sort columns (the wire names are the client-safe vocabulary).</summary>
    public static IReadOnlyList<string> Sorts { get; } =
        [SortCreated, SortName, SortEmail, SortWords, SortTokens, SortCalls, SortScore];

    /// <summary>Normalises <paramref name="value"/> (trimmed, lower-cased) to an accepted sort;
    /// anything else → the documented default, <c>created</c>.</summary>
    public static string Sort(string? value)
    {
        var normalised = (value ?? string.Empty).Trim().ToLowerInvariant();
        return Sorts.Contains(normalised, StringComparer.Ordinal) ? normalised : SortCreated;
    }

    /// <summary>Whether the sort is descending: an explicit <c>asc</c>/<c>desc</c> (case-folded) wins;
    /// otherwise numbers and signup date sort descending, everything else ascending.</summary>
    public static bool Descending(string? dir, string sort)
    {
        var normalised = (dir ?? string.Empty).Trim().ToLowerInvariant();
        return normalised is "asc" or "desc"
            ? normalised == "desc"
            : sort is SortCreated or SortWords or SortTokens or SortCalls;
    }

    /// <summary>Clamps <paramref name="page"/> to ≥ 1 and <paramref name="pageSize"/> to
    /// `[1, MaxPageSize]` (below 1 → <see cref="DefaultPageSize"/>), returning the normalised
    /// pair with its zero-based row offset.</summary>
    public static (int Page, int PageSize, int Offset) Page(int page, int pageSize)
    {
        var normalisedSize = pageSize < 1 ? DefaultPageSize : Math.Min(pageSize, MaxPageSize);
        var normalisedPage = page < 1 ? 1 : page;
        return (normalisedPage, normalisedSize, (normalisedPage - 1) * normalisedSize);
    }

    /// <summary>The <c>LIKE</c> pattern over the author's email — <c>null</c> (no predicate) for a
    /// blank query; otherwise <c>%escaped%</c>. LIKE metacharacters in the needle are escaped
    /// (backslash-escaped, ESCAPE '\') so a search for <c>50%</c> matches literally.</summary>
    public static string? SearchPattern(string? query)
    {
        var needle = query?.Trim();
        if (string.IsNullOrWhiteSpace(needle))
        {
            return null;
        }

        var escaped = needle
            .Replace(@"\", @"\\", StringComparison.Ordinal)
            .Replace("%", @"\%", StringComparison.Ordinal)
            .Replace("_", @"\_", StringComparison.Ordinal);
        return $"%{escaped}%";
    }

    /// <summary>The ORDER BY fragment for a normalised <c>sort</c>/<c>dir</c> pair — every branch is a
    /// compile-time constant (never user SQL), followed by the stable <c>u.email</c> tiebreak.</summary>
    public static string OrderBySql(string sort, bool descending)
    {
        var column = sort switch
        {
            SortName => "u.display_name",
            SortEmail => "u.email",
            SortWords => "WordCount",
            SortTokens => "Tokens",
            SortCalls => "AiCalls",
            SortScore => "EngagementScore",
            _ => "u.created_at",
        };
        var direction = descending ? "DESC" : "ASC";
        return $"{column} {direction}, u.email ASC";
    }
}
