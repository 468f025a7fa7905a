namespace Belretor.Domain;

/// <summary>
/// A story date in a universe's own terms.
/// </summary>
/// <remarks>
/// <para>
/// Kept as three numbers rather than one <see cref="System.DateOnly"/>: an invented calendar has
/// months of its own names which do not map onto 1-12, and an author usually knows the year before
/// they know the day.
/// </para>
/// </remarks>
public sealed record StoryDate(int Year, int? Month = null, int? Day = null)
{
    /// <summary>How precisely this date is known - see <see cref="StoryPrecisions"/>.</summary>
    public string Precision => StoryPrecisions.Of(Year, Month, Day);
}
