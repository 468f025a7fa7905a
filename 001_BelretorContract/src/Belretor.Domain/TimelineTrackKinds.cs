using System;
using System.Collections.Generic;
using System.Linq;

namespace Belretor.Domain;

/// The kinds of track on a series' timeline.
/// - primary:  the series' main trunk; at most one per series.
/// - parallel: a lens running alongside the trunk (family version, period history).
/// - branch:   only when a decision forks history.
public static class TimelineTrackKinds
{
    public const string Primary = "primary";
    public const string Parallel = "parallel";
    public const string Branch = "branch";

    /// Every valid track kind. IsValid and Normalise derive from this.
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal)
            { Primary, Parallel, Branch };

    /// <summary>
    /// Does not trim or lower-case, so "Primary" is invalid here. Normalise first.
    /// </summary>
    public static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// Lowercases and trims a track kind; falls back to "parallel" when absent or invalid.
    public static string Normalise(string? value)
    {
        var kind = (value ?? "").Trim().ToLowerInvariant();
        // An absent kind becomes Parallel, so a track with no kind is stored as a parallel
        // timeframe.
        return IsValid(kind) ? kind : Parallel;
    }

    /// Short reading-card label for a track kind.
    public static string Label(string kind) => Normalise(kind) switch
    {
        Primary => "Main line",
        Branch => "Branch",
        _ => "Parallel timeframe",
    };
}
