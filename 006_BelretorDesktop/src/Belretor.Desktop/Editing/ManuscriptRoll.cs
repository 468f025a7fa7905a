/*
 * Lays chapters end to end on one vertical scroll axis and maps between scroll positions and
 * chapters. Layout turns per-chapter measurements into start and end offsets. ChapterInView and
 * ScrollTop then read those slices in both directions.
 */
namespace Belretor.Desktop.Editing;
/// <summary>Resolved offsets for chapters laid end to end in a scrollable manuscript.</summary>
public static class ManuscriptRoll
{
    public const double ReadingInset = 36;

    public static IReadOnlyList<ChapterScrollSlice> Layout(IReadOnlyList<ChapterScrollMeasure> chapters)
    {
        // An empty input gives an empty layout. ChapterInView throws on an empty layout.
        if (chapters.Count == 0) return [];

        var slices = new ChapterScrollSlice[chapters.Count];
        double top = 0;
        for (var i = 0; i < chapters.Count; i++)
        {
            var measure = chapters[i];
            var start = top;
            // Offsets accumulate, and negative heights clamp to zero. The first chapter's break is
            // ignored. For example, bodies of 100 and 200 with a break of 50 give the slices 0–100
            // and 100–350.
            top += (i == 0 ? 0 : Math.Max(0, measure.BreakHeight)) + Math.Max(0, measure.BodyHeight);
            slices[i] = new ChapterScrollSlice(measure.Id, measure.Title, start, top);
        }
        return slices;
    }

    public static Guid ChapterInView(IReadOnlyList<ChapterScrollSlice> slices, double scrollOffset, double viewportHeight)
    {
        if (slices.Count == 0) throw new ArgumentException("A manuscript needs a chapter.", nameof(slices));
        // The probe sits slightly below the viewport top: 36, or 20% of the height if that is
        // smaller. A 100-high viewport probes 20 below the offset.
        var inset = viewportHeight > 0 ? Math.Min(ReadingInset, viewportHeight * 0.2) : 0;
        var probe = Math.Max(0, scrollOffset) + inset;
        // End is exclusive, so a probe exactly at a boundary picks the next chapter. A probe past
        // every slice falls back to the last chapter.
        foreach (var slice in slices) if (probe < slice.End) return slice.Id;
        return slices[^1].Id;
    }

    public static double ScrollTop(IReadOnlyList<ChapterScrollSlice> slices, Guid chapterId) =>
        slices.First(slice => slice.Id == chapterId).Start;
}
