/*
 * Lists the allowed Transform values for a type spec. IsValid accepts an exact, case-sensitive
 * match, or null or blank, which counts as unset.
 */
namespace Belretor.Domain;

public static class BookStyleTransforms
{
    public const string None = "none";
    public const string Uppercase = "uppercase";
    public const string SmallCaps = "small-caps";

    public static readonly IReadOnlyList<string> All =
    [
        None,
        Uppercase,
        SmallCaps,
    ];

    public static bool IsValid(string? value) =>
        string.IsNullOrWhiteSpace(value) ||
        All.Contains(value, StringComparer.Ordinal);
}
