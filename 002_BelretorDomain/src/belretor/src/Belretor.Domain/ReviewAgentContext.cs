/*
 * Carries the inputs for one review agent pass, including optional series and book titles and a
 * chunk position that defaults to chunk 1 of 1.
 */
namespace Belretor.Domain;

public sealed record ReviewAgentContext(
    string Agent,
    string Scope,
    IReadOnlyList<TalkBibleEntry> Bible,
    IReadOnlyList<string> NeighbouringTitles,
    IReadOnlyList<ReviewChapterText> Chapters,
    string PromptManuscript,
    string AnchorManuscript,
    string? SeriesTitle = null,
    string? BookTitle = null,
    int ChunkIndex = 1,
    int ChunkTotal = 1);
