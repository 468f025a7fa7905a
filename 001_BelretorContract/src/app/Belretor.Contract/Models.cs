using System.Text;
using System.Security.Cryptography;

namespace Belretor.Domain;

/// One track segment: its pre-built paths and where it sits in the rendered SVG.
public sealed record PulseHeatLane(string Track, string Accent,
    int Top, int Height, string LinePath, string FillPath);

/// Heat-strip geometry: one lane per track, each value measured on the same
/// 0–10 scale as the metric labels.
public static class PulseHeatmap
{
    /// Lane height in user units.
    public const int LaneHeight = 28;
    public const int LaneGap = 6;

    public const int Pad = 6;

    /// The plot's vertical inset within a lane, so a 10/10 peak is not clipped.
    public const int PlotPad = 4;

    public static int Height(int laneCount)
        => Pad * 2 + Math.Max(laneCount, 0) * (LaneHeight + LaneGap) - LaneGap;

    public static int LaneTop(int index) => Pad + index * (LaneHeight + LaneGap);

    /// Each track as one lane, its values drawn as a smoothed trend across the
    /// full 1000-unit width and held flat out to both edges.
    ///
    /// A track with no readings draws a flat line through the middle of its lane
    /// rather than sitting on the floor, which would read as a value of 0.
    public static IReadOnlyList<PulseHeatLane> Lanes(PulseCanvasLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (layout.Bands.Count == 0 || layout.Rows.Count == 0)
        {
            return Array.Empty<PulseHeatLane>();
        }

        var (start, span) = PlotSpan(layout);
        var lanes = new List<PulseHeatLane>(layout.Rows.Count);
        for (var i = 0; i < layout.Rows.Count; i++)
        {
            var row = layout.Rows[i];
            var top = LaneTop(i);
            var plotTop = top + PlotPad;
            var bottom = top + LaneHeight - PlotPad;
            var plotHeight = Math.Max(bottom - plotTop, 1);

            var points = row.Vertices.OrderBy(v => v.X)
                .Select(v => (x: (v.X - start) / span * 1000,
                              y: plotTop + (1 - PulseTracks.Clamp(v.Value) / 10d) * plotHeight))
                .ToList();

            string line;
            string fill;
            if (points.Count == 0)
            {
                var y = plotTop + plotHeight * 0.5;
                line = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"M 0 {y:0.##} L 1000 {y:0.##}");
                fill = "";
            }
            else
            {
                if (points[0].x > 0) points.Insert(0, (0, points[0].y));
                if (points[^1].x < 1000) points.Add((1000, points[^1].y));
                line = PulseCanvasGeometry.SmoothPath(points);
                fill = line + string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $" L {points[^1].x:0.##} {bottom:0.##} L {points[0].x:0.##} {bottom:0.##} Z");
            }

            lanes.Add(new PulseHeatLane(row.Track, row.Accent, top, LaneHeight, line, fill));
        }
        return lanes;
    }

    /// The chapter boundaries, as heat-lane units, for ruling across every lane.
    public static IReadOnlyList<double> ChapterEdges(PulseCanvasLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (layout.Bands.Count <= 1)
        {
            return Array.Empty<double>();
        }

        var (start, span) = PlotSpan(layout);
        return layout.Bands.Skip(1).Select(band => (band.Left - start) / span * 1000).ToList();
    }

    /// Where the open chapter sits in the whole book, as (left, width) in 0–1.
    ///
    /// The width never drops below 0.04, so the handle does not shrink to a sliver.
    public static (double Left, double Width) Viewport(double scrollLeft, double clientWidth, double scrollWidth)
    {
        if (scrollWidth <= 1)
        {
            return (0, 1);
        }

        var width = Math.Clamp(clientWidth / scrollWidth, 0.04, 1);
        return (Math.Clamp(scrollLeft / scrollWidth, 0, 1 - width), width);
    }

    private static (double Start, double Span) PlotSpan(PulseCanvasLayout layout)
    {
        var start = layout.LabelWidth;
        var end = layout.Bands.Count == 0
            ? start + 1
            : layout.Bands[^1].Left + layout.Bands[^1].Width;
        return (start, Math.Max(end - start, 1));
    }
}

/// Statuses for an arc round.
public static class ArcRoundStatuses
{
    public const string Open = "open";
    public const string Revoked = "revoked";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(new[] { Open, Revoked }, StringComparer.Ordinal);

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    public static string Label(string status) => status switch
    {
        Open => "Open",
        Revoked => "Revoked",
        _ => status ?? ""
    };
}

/// Reader lifecycle on a round.
public static class ArcReaderStatuses
{
    public const string Invited = "invited";
    public const string Opened = "opened";
    public const string Reading = "reading";
    public const string Submitted = "submitted";
    public const string Declined = "declined";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        new[] { Invited, Opened, Reading, Submitted, Declined }, StringComparer.Ordinal);

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    public static string Label(string status) => status switch
    {
        Invited => "Invited",
        Opened => "Opened",
        Reading => "Reading",
        Submitted => "Submitted",
        Declined => "Declined",
        _ => status ?? ""
    };
}

/// Random opaque bearer tokens for reader links —
/// separate from auth session tokens, but the same shape and strength.
public static class ArcToken
{
    public const int ByteLength = 32;

    public static string Mint()
    {
        Span<byte> raw = stackalloc byte[ByteLength];
        RandomNumberGenerator.Fill(raw);
        return Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static string Hash(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var bytes = Encoding.UTF8.GetBytes(token.Trim());
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    public static bool LooksLikeToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        var t = token.Trim();
        if (t.Length < ByteLength || t.Length > 64) return false;
        foreach (var c in t)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') return false;
        }

        return true;
    }
}
