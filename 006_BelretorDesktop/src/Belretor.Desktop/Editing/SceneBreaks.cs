namespace Belretor.Desktop.Editing;

/// <summary>A chapter's span along the editor's scroll extent, identified by
/// the chapter's id and title.</summary>
public readonly record struct ChapterScrollSlice(Guid Id, string Title, double Start, double End);
