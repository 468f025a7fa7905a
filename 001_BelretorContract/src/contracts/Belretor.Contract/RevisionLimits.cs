namespace Belretor.Domain;

public static class RevisionRetention
{
    /// <summary>At most this many autosave snapshots per chapter.</summary>
    public const int MaxAutosavesPerChapter = 30;
}
