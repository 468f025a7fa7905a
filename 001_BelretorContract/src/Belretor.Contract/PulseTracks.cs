/*
 * Catalogues the four track keys and their 0–10 range, and maps each key to a label, accent and
 * hover hint. Every mapping runs its input through Normalise first, so padded keys still resolve.
 */
namespace Belretor.Domain;

/// <summary>
/// Four longitudinal metrics on the <c>/pulse</c> sparkline (0–10 each, not scores).
/// </summary>
public static class PulseTracks
{
    public const string Tension = "tension";
    public const string Momentum = "momentum";
    public const string Excitement = "excitement";
    public const string Dread = "dread";

    public const int MinValue = 0;
    public const int MaxValue = 10;

    /// <summary>Canonical order.</summary>
    public static readonly IReadOnlyList<string> All =
        [Tension, Momentum, Excitement, Dread];

    /// <summary>
    /// Trims before the ordinal, case-sensitive lookup, so " dread " is valid but "Dread" is not.
    /// </summary>
    public static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && All.Contains(value.Trim(), StringComparer.Ordinal);

    public static string Normalise(string? value)
    {
        // Unknown, null or blank input becomes an empty string, which matches no constant and so
        // falls to each switch's default arm.
        if (!IsValid(value)) return "";
        // IsValid has already ruled out null here.
        return value!.Trim();
    }

    public static bool IsValidValue(int value) => value is >= MinValue and <= MaxValue;

    /// <summary>
    /// Both bounds are inclusive: -3 becomes 0, 12 becomes 10, and 7 stays 7.
    /// </summary>
    public static int Clamp(int value) => Math.Clamp(value, MinValue, MaxValue);

    /// <summary>Catalogue label for pills, hover, and copy.</summary>
    public static string Label(string? track) => Normalise(track) switch
    {
        Tension => "Tension",
        Momentum => "Momentum",
        Excitement => "Excitement",
        Dread => "Dread",
        _ => "Feel",
    };

    /// <summary>UI accent key.</summary>
    public static string Accent(string? track) => Normalise(track) switch
    {
        Tension => "rust",
        Momentum => "moss",
        Excitement => "amber",
        Dread => "plum",
        _ => "ink",
    };

    /// <summary>Short hover line (jargon-free).</summary>
    public static string Hint(string? track) => Normalise(track) switch
    {
        Tension => "Build and release",
        Momentum => "Forward motion versus stall",
        Excitement => "Set pieces and reveals",
        Dread => "Unease and threat",
        _ => "",
    };
}
