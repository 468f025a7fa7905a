using System.Globalization;

namespace Belretor.Domain;

/// <summary>
/// Manuscript reading-size rules shared by every writing surface.
/// Pure values.
/// </summary>
public static class ManuscriptZoom
{
    /// <summary>Baseline size (100%).</summary>
    public const int Default = 100;

    public const int Min = 80;

    public const int Max = 200;

    /// <summary>Allowed +/- steps in percent.</summary>
    public static IReadOnlyList<int> Steps { get; } = [80, 90, 100, 110, 125, 150, 175, 200];

    public const string StorageKey = "belretor.manuscript-zoom";

    /// <summary>CSS custom property written on the preview root.</summary>
    public const string CssVariable = "--manuscript-zoom";

    public static bool IsValid(int percent) => Steps.Contains(percent);

    /// <summary>Clamp in range then snap to the nearest step; Default when absent.</summary>
    public static int Normalise(int? percent)
    {
        if (percent is not { } raw)
        {
            return Default;
        }

        var clamped = Math.Clamp(raw, Min, Max);
        var best = Default;
        var bestDistance = int.MaxValue;
        foreach (var step in Steps)
        {
            var distance = Math.Abs(step - clamped);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = step;
            }
        }

        return best;
    }

    /// <summary>Next larger step, or Max.</summary>
    public static int ZoomIn(int percent)
    {
        var current = Normalise(percent);
        foreach (var step in Steps)
        {
            if (step > current)
            {
                return step;
            }
        }

        return Max;
    }

    /// <summary>Next smaller step, or Min.</summary>
    public static int ZoomOut(int percent)
    {
        var current = Normalise(percent);
        for (var i = Steps.Count - 1; i >= 0; i--)
        {
            if (Steps[i] < current)
            {
                return Steps[i];
            }
        }

        return Min;
    }

    public static bool CanZoomIn(int percent) => Normalise(percent) < Max;

    public static bool CanZoomOut(int percent) => Normalise(percent) > Min;

    /// <summary>Scale factor for CSS (1 = 100%).</summary>
    public static string CssScale(int percent) =>
        (Normalise(percent) / (decimal)Default).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Label for the UI, e.g. 110%.</summary>
    public static string Label(int percent) =>
        Normalise(percent).ToString(CultureInfo.InvariantCulture) + "%";
}
