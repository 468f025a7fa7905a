using Belretor.Domain.Contracts;

namespace Belretor.Domain;

public static class OpsNavBadges
{
    /// <summary>The session key for the last flagged cancellation the operator opened.
    /// Ops-only — read, written, and removed exclusively by the ops pages.</summary>
    public const string CancellationsSeenKey = "belretor.ops.cancellationsSeen";

    /// <summary>The per-feed display cap (plans cycle 21): a badge shows the bare count up to this
    /// many items, then <c>"10+"</c> beyond.</summary>
    public const int Cap = 10;

    /// <summary>Whether a feed's numeric badge beside its main menu item has anything worth a glance
    /// — the bare number is noise when the tally is zero.</summary>
    public static bool Show(int count) => count > 0;

    /// <summary>A count for a feed's main-menu badge (plans cycle 21): empty for zero or less, the
    /// bare tally up to <see cref="Cap"/>, then <c>Cap+</c> — e.g. <c>2</c>, <c>10+</c>.</summary>
    public static string Label(int count)
        => count <= 0 ? string.Empty : count <= Cap ? count.ToString() : $"{Cap}+";
}

public static class PlotHints
{
    /// <summary>A plot hint's facts — its <c>EntryType == "plot"</c> rows — are editorial guidance,
    /// not book facts, so the concept sheets never show them. The single filter every concept-sheet
    /// read site goes through so the hidden-class rule lives in one place.</summary>
    public static IEnumerable<TalkBibleEntry> Sheets(IEnumerable<TalkBibleEntry> bible)
        => bible.Where(entry => entry.EntryType != "plot");
}
