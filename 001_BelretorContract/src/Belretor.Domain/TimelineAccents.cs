using System;
using System.Collections.Generic;
using System.Linq;

namespace Belretor.Domain;

/// Display accent for a parallel timeframe. Validated so CSS can never
/// receive an arbitrary colour string from stored data. ForIndex assigns a
/// stable default from the track's ordinal position.
public static class TimelineAccents
{
    public const string Ink = "ink";
    public const string Moss = "moss";
    public const string Amber = "amber";
    public const string Plum = "plum";
    public const string Sea = "sea";
    public const string Rust = "rust";

    public static readonly IReadOnlyList<string> All =
    [
        Ink, Moss, Amber, Plum, Sea, Rust,
    ];

    /// <summary>
    /// The match is exact and case-sensitive, so " Moss" is invalid. Pass user input through
    /// Normalise.
    /// </summary>
    public static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && All.Contains(value);

    public static string Normalise(string? value)
    {
        var accent = (value ?? "").Trim().ToLowerInvariant();
        // A blank or unknown accent falls back to Ink rather than failing.
        return IsValid(accent) ? accent : Ink;
    }

    public static string ForIndex(int index)
    {
        // Negative indexes mirror positive ones: -7 and 7 both give 7 % 6 = 1, which is Moss.
        // int.MinValue is out of range, because Math.Abs throws OverflowException for it.
        return All[Math.Abs(index) % All.Count];
    }
}
