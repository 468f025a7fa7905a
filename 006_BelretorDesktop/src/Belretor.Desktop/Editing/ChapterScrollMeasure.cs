namespace Belretor.Desktop.Editing;
/// <summary>Measurements of one chapter body and the break preceding it.</summary>
public readonly record struct ChapterScrollMeasure(Guid Id, string Title, double BreakHeight, double BodyHeight);
