/*
 * Holds the three recommendation codes, checks a submitted answer against them and turns a code
 * into display text.
 */
namespace Belretor.Domain;

/// Whether the reader would recommend this book. No answer is also valid.
public static class ArcRecommend
{
    public const string Yes = "yes";
    public const string Caveats = "caveats";
    public const string NotYet = "not_yet";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        new[] { Yes, Caveats, NotYet }, StringComparer.Ordinal);

    /// <summary>
    /// Unlike the other status sets, null or blank passes here, so leaving the recommendation
    /// unanswered still validates.
    /// </summary>
    public static bool IsValid(string? value) => string.IsNullOrWhiteSpace(value) || All.Contains(value);

    public static string Label(string? value) => value switch
    {
        Yes => "Yes",
        Caveats => "With caveats",
        NotYet => "Not yet",
        _ => value ?? ""
    };
}
