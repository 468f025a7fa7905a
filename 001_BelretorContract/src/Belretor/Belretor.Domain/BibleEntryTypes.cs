/*
 * Defines the four Bible entry kinds as ordinal, case-sensitive strings and checks whether a given
 * string is one of them.
 */
namespace Belretor.Domain;

public static class BibleEntryTypes
{
    public const string Character = "character";
    public const string Place = "place";
    public const string Lore = "lore";
    public const string Plot = "plot";

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal)
        {
            Character,
            Place,
            Lore,
            Plot,
        };

    /// <summary>
    /// Null or blank input is rejected before the lookup, and "Character" fails because matching is
    /// ordinal.
    /// </summary>
    public static bool IsValid(string value) =>
        !string.IsNullOrWhiteSpace(value) && All.Contains(value);
}
