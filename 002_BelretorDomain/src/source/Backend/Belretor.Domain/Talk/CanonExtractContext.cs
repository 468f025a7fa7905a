namespace Belretor.Domain;

/// <summary>What the extractor is shown, and how the prompt is built. The model is asked only to turn prose
/// into candidate facts the author can accept or ignore — it writes no prose, and the client never applies
/// what comes back without a server check that the evidence is present.</summary>
public sealed record CanonExtractContext(
    string SeriesTitle,
    string BookTitle,
    string ChapterTitle,
    int SceneIndex,
    string SceneBody,
    IReadOnlyList<TalkBibleEntry> Bible,
    IReadOnlyList<string> KnownEntityNames,
    string Grounding = "",
    string ReadingContext = "",
    bool PartialRead = false);
