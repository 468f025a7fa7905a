namespace Belretor.Desktop.Editing;

/// A single plain replacement on a typing Return.
public sealed record ReturnBreakEdit(int Offset, int Length, string Divider, bool IsChapter);
