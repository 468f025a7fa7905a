namespace Belretor.Domain.Contracts;

/// <summary>One month of a story calendar: its display name and length in days.</summary>
public sealed record CalendarMonthDto(int Index, string Name, string ShortName, int Days);

/// <summary>A point in story time: year (required) with optional month and day.</summary>
public sealed record StoryDateDto(int Year, int? Month = null, int? Day = null);
