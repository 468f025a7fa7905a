/*
 * Snaps typography settings to fixed lists and turns them into Avalonia values. EditorPreferences
 * passes stored numbers through the Clamp methods, which all share Nearest, and passes font names
 * through CanonicalFont. Face then maps a canonical name to a FontFamily with fallbacks, and the
 * newline helpers reuse the line-ending style already present in a body.
 */
using Avalonia.Media;

namespace Belretor.Desktop.Editing;

/// <summary>
/// Prose typography: each setting is snapped to one of a fixed list of allowed values.
/// </summary>
public static class EditorTypography
{
    public const string Georgia = "Georgia";

    public const double DefaultLineHeight = 1.4, DefaultFontSize = 18, DefaultColumnWidth = 656;

    public static readonly IReadOnlyList<string> Fonts = ["Georgia", "Palatino", "Times New Roman", "Garamond", "Inter", "serif"];

    public static readonly IReadOnlyList<double> LineHeights = [1.2, 1.4, 1.6, 1.8, 2];

    public static readonly IReadOnlyList<double> FontSizes = [14, 16, 18, 20, 22, 24];

    public static readonly IReadOnlyList<double> Spacings = [0, 0.25, 0.5, 0.75, 1, 1.5];

    public static readonly IReadOnlyList<double> Indents = [0, 0.5, 1, 1.5, 2];

    /// <summary>0 means the editorial full width.</summary>
    public static readonly IReadOnlyList<double> Columns = [520, DefaultColumnWidth, 780, 0];

    /// <summary>
    /// Matching trims and ignores case but returns the list's own spelling, so " inter " gives
    /// "Inter"; blank or unknown names give Georgia.
    /// </summary>
    public static string CanonicalFont(string? value)
        => string.IsNullOrWhiteSpace(value) ? Georgia
            : Fonts.FirstOrDefault(name => string.Equals(name, value.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Georgia;

    public static double ClampLineHeight(double value) => Nearest(value, LineHeights, DefaultLineHeight);

    public static double ClampFontSize(double value) => Nearest(value, FontSizes, DefaultFontSize);

    public static double ClampSpacing(double value) => Nearest(value, Spacings, 0);

    public static double ClampIndent(double value) => Nearest(value, Indents, 0);

    /// <summary>
    /// Because 0 is an allowed column, small widths can snap to full width: 300 is 220 from 520 but
    /// 300 from 0, so it gives 520, while 200 gives 0.
    /// </summary>
    public static double ClampColumn(double value) => Nearest(value, Columns, DefaultColumnWidth);

    /// <summary>Fallback chains cover hosts without the face.</summary>
    public static FontFamily Face(string? family) => CanonicalFont(family) switch
    {
        "Palatino" => new FontFamily("Palatino, Palatino Linotype, Book Antiqua, serif"),
        "Times New Roman" => new FontFamily("Times New Roman, Times, serif"),
        "Garamond" => new FontFamily("Garamond, Palatino Linotype, serif"),
        "Inter" => new FontFamily("Inter, Segoe UI, Helvetica Neue, Arial"),
        "serif" => new FontFamily("serif"),
        _ => new FontFamily("Georgia, Times New Roman, serif"),
    };

    public static FontFamily SourceFace { get; } = new("Menlo, Cascadia Mono, Consolas, Liberation Mono, monospace");

    /// <summary>
    /// Negative inputs count as 0; fontSize 18 with spacingEm 0.5 gives a gap of 9.
    /// </summary>
    public static double ParagraphGap(double fontSize, double spacingEm) => Math.Max(0, fontSize) * Math.Max(0, spacingEm);

    /// <summary>A blank-line break in the body's newline style.</summary>
    public static string ParagraphBreak(string body) => Newline(body) + Newline(body);

    /// <summary>CRLF when the body contains any, otherwise LF.</summary>
    public static string Newline(string body) => body.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

    /// <summary>
    /// A linear scan for the allowed value closest to value. For example, 1.65 against LineHeights
    /// is 0.05 from 1.6 but 0.15 from 1.8, so the result is 1.6.
    /// </summary>
    private static double Nearest(double value, IReadOnlyList<double> allowed, double fallback)
    {
        // NaN or infinite input has no meaningful nearest value, so the caller's default is
        // returned instead.
        if (allowed.Count == 0 || double.IsNaN(value) || double.IsInfinity(value)) return fallback;
        var best = allowed[0];
        var at = Math.Abs(value - best);
        for (var index = 1; index < allowed.Count; index++)
        {
            var candidate = Math.Abs(value - allowed[index]);
            // Using <= lets a later entry win a tie, so a value exactly midway between two entries
            // takes the one listed later.
            if (candidate <= at) { best = allowed[index]; at = candidate; }
        }

        return best;
    }
}
