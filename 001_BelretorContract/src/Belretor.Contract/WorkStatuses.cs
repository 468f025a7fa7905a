namespace Belretor.Domain;

/// <summary>
/// The four self-marked writing stages. Constant values are frozen.
/// </summary>
public static class WorkStatuses
{
    public const string Draft = "draft";
    public const string InProgress = "in_progress";
    public const string Review = "review";
    public const string Done = "done";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Draft, InProgress, Review, Done,
    };

    public static bool IsValid(string value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// <summary>Display label only, in sentence case. Unknown values fall back to the raw string.</summary>
    public static string Label(string status) => status switch
    {
        Draft => "Draft",
        InProgress => "In progress",
        Review => "Review",
        Done => "Done",
        _ => status ?? "",
    };
}

public static class LocalCopyNames
{
    public static string FileName(string bookTitle) => $"{FileSlug.From(bookTitle)}-local-copy.zip";
    public static string LibraryFileName() => "belretor-library-local-copy.zip";
}
