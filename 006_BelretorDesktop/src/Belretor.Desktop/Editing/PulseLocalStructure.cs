using Belretor.Domain;

namespace Belretor.Desktop.Editing;

/// <summary>
/// The inputs a Pulse run was built from: the book's structure, the source hashes
/// and each scene's dialogue share.
/// </summary>
public sealed record LocalPulseStructureSnapshot(
    Guid BookId, PulseBookStructure Structure, IReadOnlyDictionary<Guid, string> SourceHashes)
{
    /// <summary>Keyed by (chapter id, scene number).</summary>
    public IReadOnlyDictionary<(Guid ChapterId, int SceneNumber), double> SceneDialogueShares { get; init; } = new Dictionary<(Guid, int), double>();

    public int SceneCount => Structure.Chapters.Sum(c => c.Scenes.Count(s => s.WordCount > 0));

    /// <summary>Word-weighted across chapters.</summary>
    public double DialogueShare => Structure.WordCount == 0 ? 0 : Structure.Chapters.Sum(c => c.WordCount * c.DialogueShare) / Structure.WordCount;
}
