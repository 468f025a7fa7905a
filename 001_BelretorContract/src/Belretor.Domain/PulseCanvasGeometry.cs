using System.Globalization;
using System.Text;
using Belretor.Domain.Contracts;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>The serialized Pulse canvas: where every published chapter, scene, and mark lands.</summary>
/// <remarks>
/// Everything here is pure word-count arithmetic over values the domain already owns. Chapters
/// are laid out left to right in reading order, each as wide as its word count allows, and every
/// mark is placed by its chapter and word offset.
/// </remarks>
public static class PulseCanvasGeometry
{
    /// <summary>Left gutter before the first band; every band's x starts after it.</summary>
    public const int LabelWidth = 96;

    /// <summary>The narrowest a chapter ever draws, however short it is.</summary>
    public const int MinChapterPx = 96;

    /// <summary>
    /// Horizontal scale. At 1.0 a 3,000-word chapter would be 3,000px of canvas.
    /// </summary>
    public const double PxPerWord = 0.16;

    /// <summary>One band row (140px) and the gap between bands.</summary>
    public const int RowHeight = 140;
    public const int RowGap = 14;

    /// <summary>Vertical inset of the plot area inside a band (18px top and bottom).</summary>
    public const int RowPad = 18;

    /// <summary>The full chapter ribbon below the track rows.</summary>
    public const int BandHeight = 56;

    /// <summary>The tick strip's text baseline sits this far below the ribbon.</summary>
    public const int TickRow = 16;

    /// <summary>Blank to the right of the last band.</summary>
    public const int PadRight = 28;

    /// <summary>Blank above the first band row.</summary>
    public const int TopPad = 8;

    /// <summary>
    /// Top edge of a track's gutter row. One formula, so a lane label, its rule, and its
    /// plotted points cannot drift against each other.
    /// </summary>
    public static int RowTop(int index) => TopPad + index * (RowHeight + RowGap);

    /// <summary>
    /// Where a 0..10 level sits inside a track's plot area, with 10 at the top.
    /// </summary>
    public static int YForValue(int rowTop, int value)
    {
        // 140 - 2*18 = 104px of plot height, so 10 sits at rowTop+18, 5 at rowTop+70 and 0 at
        // rowTop+122.
        const int plotHeight = RowHeight - RowPad * 2;
        var level = PulseTracks.Clamp(value) / 10d;
        return rowTop + RowPad + (int)Math.Round((1 - level) * plotHeight);
    }

    /// <summary>
    /// Smooths a polyline with Catmull-Rom and serializes it as bezier path data.
    /// </summary>
    /// <remarks>
    /// Coordinates are written with at most two decimals, in the invariant culture.
    /// </remarks>
    public static string SmoothPath(IReadOnlyList<(double X, double Y)> points)
    {
        if (points.Count == 0)
        {
            return "";
        }
        if (points.Count == 1)
        {
            // A single mark yields only a move, with no drawn segment.
            return string.Create(
                CultureInfo.InvariantCulture,
                $"M {points[0].X:0.##} {points[0].Y:0.##}");
        }
        if (points.Count == 2)
        {
            // Two marks give a straight line, because smoothing needs a neighbour on at least one
            // side.
            return string.Create(
                CultureInfo.InvariantCulture,
                $"M {points[0].X:0.##} {points[0].Y:0.##} L {points[1].X:0.##} {points[1].Y:0.##}");
        }

        var builder = new StringBuilder();
        builder.Append(CultureInfo.InvariantCulture, $"M {points[0].X:0.##} {points[0].Y:0.##}");

        for (var i = 0; i < points.Count - 1; i++)
        {
            // At the ends the missing neighbour is the end point itself, so the first and last
            // segments get a tangent only from the one point beside them.
            var p0 = points[Math.Max(i - 1, 0)];
            var p1 = points[i];
            var p2 = points[i + 1];
            var p3 = points[Math.Min(i + 2, points.Count - 1)];

            // Catmull-Rom to cubic Bezier: each control point is the neighbour-to-neighbour span
            // divided by 6. For example, p0=(0,0) and p2=(60,30) put c1 at p1 plus (10,5).
            var c1x = p1.X + (p2.X - p0.X) / 6;
            var c1y = p1.Y + (p2.Y - p0.Y) / 6;
            var c2x = p2.X - (p3.X - p1.X) / 6;
            var c2y = p2.Y - (p3.Y - p1.Y) / 6;

            builder.Append(
                CultureInfo.InvariantCulture,
                $" C {c1x:0.##} {c1y:0.##} {c2x:0.##} {c2y:0.##} {p2.X:0.##} {p2.Y:0.##}");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Builds the canvas from the wire shape the web fetches. Exists so every consumer goes
    /// through one mapping instead of re-spelling it.
    /// </summary>
    public static PulseCanvasLayout FromDto(
        IReadOnlyList<PulseChapterStructureDto> chapters,
        IReadOnlyList<PulsePointDto> points,
        IEnumerable<PulseTimelineTickDto>? ticks = null,
        bool showTicks = true,
        IReadOnlySet<string>? visibleTracks = null)
    {
        var structure = new PulseBookStructure(
            chapters
                .Select(chapter => new PulseChapterStructure(
                    chapter.Id, chapter.SortOrder, chapter.Title, chapter.Label, chapter.Kind,
                    chapter.Number, chapter.WordCount, chapter.Id, chapter.DialogueShare,
                    chapter.MeanSentenceWords,
                    chapter.Scenes
                        .Select(scene => new PulseScene(scene.OffsetWords, scene.WordCount, 0, ""))
                        .ToList()))
                .ToList(),
            chapters.Sum(chapter => chapter.WordCount),
            "");

        var kept = points.Select(point => new PulsePoint
        {
            Id = point.Id,
            BookId = point.BookId,
            RunId = point.RunId,
            ChapterId = point.ChapterId,
            Track = point.Track,
            Value = point.Value,
            OffsetWords = point.OffsetWords,
            Quote = point.Quote,
            Note = point.Note,
            Source = point.Source
        });

        return Build(structure, kept, ticks, showTicks, visibleTracks);
    }

    /// <summary>
    /// Builds the canvas from the book's real chapters.
    /// </summary>
    /// <param name="structure">Position of every published chapter, in reading order.</param>
    /// <param name="points">The run's assigned marks. A mark whose chapter is not in the
    /// structure is skipped because there is nowhere to put it.</param>
    /// <param name="ticks">Timeline events. <paramref name="showTicks"/> false suppresses the
    /// whole strip.</param>
    /// <param name="visibleTracks">
    /// Lanes to draw. Null, or a set that matches no track, means all of them. A lane with no
    /// marks is drawn as a flat rule across the whole spine rather than dropped.
    /// </param>
    public static PulseCanvasLayout Build(
        PulseBookStructure structure,
        IEnumerable<PulsePoint> points,
        IEnumerable<PulseTimelineTickDto>? ticks = null,
        bool showTicks = true,
        IReadOnlySet<string>? visibleTracks = null)
    {
        ArgumentNullException.ThrowIfNull(structure);

        var chapters = structure.Chapters;
        // With no chapters there is nowhere to place anything, so any points and ticks are
        // ignored.
        if (chapters.Count == 0)
        {
            return PulseCanvasLayout.Empty;
        }

        // Order always follows PulseTracks.All, whatever order visibleTracks has.
        var tracks = PulseTracks.All.Where(track => visibleTracks is null || visibleTracks.Contains(track)).ToList();
        // A filter that matches nothing falls back to every track instead of drawing an empty
        // canvas.
        if (tracks.Count == 0)
        {
            tracks = PulseTracks.All.ToList();
        }

        var bands = new List<PulseCanvasBand>(chapters.Count);
        var left = LabelWidth;
        var bandByChapter = new Dictionary<Guid, PulseCanvasBand>();

        foreach (var chapter in chapters)
        {
            // 3,000 words gives 480px. 500 words gives 80px, which is raised to 96. A zero-word
            // chapter counts as one word and so also draws at 96.
            var width = Math.Max(MinChapterPx, (int)Math.Round(Math.Max(chapter.WordCount, 1) * PxPerWord));
            // Scene 0 opens the chapter and gets no seam. Seams are absolute canvas x values, not
            // offsets within the band.
            var seams = chapter.Scenes
                .Skip(1)
                .Select(scene => left + XInBand(scene.OffsetWords, chapter.WordCount, width))
                .ToList();

            var band = new PulseCanvasBand(
                chapter.Id,
                chapter.Label,
                left,
                width,
                chapter.WordCount,
                chapter.DialogueShare,
                seams);

            bands.Add(band);
            bandByChapter[chapter.Id] = band;
            left += width;
        }

        var bandsEnd = left;
        var viewWidth = bandsEnd + PadRight;

        // The strip appears if any tick exists, even if none of them matches a band.
        var showStrip = showTicks && ticks is not null && ticks.Any();
        // The ribbon starts TopPad below the last track row. With three tracks that is 8 + 3*154 -
        // 14 + 8 = 464.
        var tracksTop = RowTop(tracks.Count) - RowGap + TopPad;
        // Extra bottom room is reserved only when the tick strip will be drawn.
        var viewHeight = tracksTop + BandHeight + (showStrip ? 24 : 10);

        // Materialized once because every row scans the full list.
        var keptPoints = points.ToList();
        var rows = new List<PulseCanvasRow>(tracks.Count);

        for (var row = 0; row < tracks.Count; row++)
        {
            var track = tracks[row];
            var rowTop = RowTop(row);
            var baseline = rowTop + RowHeight - RowPad;

            var vertices = new List<PulseCanvasVertex>();
            foreach (var point in keptPoints)
            {
                if (point.Track != track)
                {
                    continue;
                }
                if (!bandByChapter.TryGetValue(point.ChapterId, out var band))
                {
                    continue;
                }

                // This always finds a match, since bandByChapter only holds keys from chapters.
                // The chapter's raw word count is used so a mark lands where its seams do.
                var chapter = chapters.First(c => c.Id == point.ChapterId);
                var x = band.Left + XInBand(point.OffsetWords, chapter.WordCount, band.Width);
                vertices.Add(new PulseCanvasVertex(
                    point.Id,
                    point.ChapterId,
                    track,
                    PulseTracks.Clamp(point.Value),
                    point.Source,
                    x,
                    YForValue(rowTop, point.Value)));
            }

            // The path must run left to right. Sorting by Y as well keeps marks at the same x in a
            // stable order.
            var ordered = vertices
                .OrderBy(vertex => vertex.X)
                .ThenBy(vertex => vertex.Y)
                .ToList();

            string plotPath;
            string fillPath;

            if (ordered.Count == 0)
            {
                // A lane with no recorded beat is a flat rule at the middle level. Inventing
                // a value here would plot a claim that is nowhere in the data.
                var rule = YForValue(rowTop, 5);
                plotPath = string.Create(
                    CultureInfo.InvariantCulture,
                    $"M {LabelWidth} {rule} L {bandsEnd} {rule}");
                // A flat rule gets no area beneath it.
                fillPath = "";
            }
            else
            {
                var line = ordered
                    .Select(vertex => ((double)vertex.X, (double)vertex.Y))
                    .ToList();

                // Pin the line to both ends of the spine so a track that starts in chapter
                // three still reaches across chapters one and two instead of stopping where
                // its first mark happens to fall.
                if (line[0].Item1 > LabelWidth)
                {
                    // The added end points reuse the neighbouring Y, so the lead-in and tail stay
                    // flat.
                    line.Insert(0, (LabelWidth, line[0].Item2));
                }
                if (line[^1].Item1 < bandsEnd)
                {
                    line.Add((bandsEnd, line[^1].Item2));
                }

                plotPath = SmoothPath(line);

                // The fill drops from the curve's last x to the row baseline (rowTop+122) and
                // closes back along it.
                var edge = line[^1];
                var origin = line[0];
                fillPath = plotPath +
                           string.Create(
                               CultureInfo.InvariantCulture,
                               $" L {edge.Item1:0.##} {baseline} L {origin.Item1:0.##} {baseline} Z");
            }

            rows.Add(new PulseCanvasRow(
                track,
                PulseTracks.Accent(track),
                rowTop,
                RowHeight,
                baseline,
                plotPath,
                fillPath,
                ordered));
        }

        var drawnTicks = new List<PulseCanvasTick>();
        if (showStrip && ticks is not null)
        {
            foreach (var tick in ticks)
            {
                if (!bandByChapter.TryGetValue(tick.ChapterId, out var band))
                {
                    continue;
                }

                drawnTicks.Add(new PulseCanvasTick(
                    tick.EventId,
                    tick.ChapterId,
                    tick.Title,
                    tick.WhenLabel,
                    band.Left + band.Width / 2));
            }
        }

        return new PulseCanvasLayout(
            Width: viewWidth,
            Height: viewHeight,
            LabelWidth: LabelWidth,
            BandTop: tracksTop,
            BandHeight: BandHeight,
            Bands: bands,
            Rows: rows,
            Ticks: drawnTicks);
    }

    private static int XInBand(int offsetWords, int chapterWords, int width)
    {
        // A zero-word chapter would divide by zero, so every offset in it sits at the band's left
        // edge.
        if (chapterWords <= 0 || width <= 0)
        {
            return 0;
        }

        var fraction = Math.Clamp(offsetWords / (double)chapterWords, 0, 1);
        // The usable width is 4px in from each side of the band. In a 96px band, offset 0 lands at
        // 4, half-way at 48 and the end at 92. The Max keeps the span at least 1 when width is 8
        // or less.
        return (int)Math.Round(fraction * Math.Max(width - 8, 1)) + 4;
    }
}

public sealed record PulseCanvasLayout(
    int Width,
    int Height,
    int LabelWidth,
    int BandTop,
    int BandHeight,
    IReadOnlyList<PulseCanvasBand> Bands,
    IReadOnlyList<PulseCanvasRow> Rows,
    IReadOnlyList<PulseCanvasTick> Ticks)
{
    public static readonly PulseCanvasLayout Empty = new(0, 0, 0, 0, 0,
        Array.Empty<PulseCanvasBand>(), Array.Empty<PulseCanvasRow>(), Array.Empty<PulseCanvasTick>());
}
