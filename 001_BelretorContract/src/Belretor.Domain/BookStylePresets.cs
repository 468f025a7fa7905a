namespace Belretor.Domain;

/// <summary>
/// The named style presets. A preset is a starting point, never a lock-in —
/// the author keeps full control.
/// </summary>
public static class BookStylePresets
{
    public const string TradePaperback = "trade_paperback";
    public const string Compact = "compact";
    public const string Manuscript = "manuscript";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        TradePaperback,
        Compact,
        Manuscript,
    };

    public static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    public static string Label(string? value) => value switch
    {
        TradePaperback => "Trade paperback",
        Compact => "Compact",
        Manuscript => "Manuscript",
        _ => value ?? "",
    };
}
