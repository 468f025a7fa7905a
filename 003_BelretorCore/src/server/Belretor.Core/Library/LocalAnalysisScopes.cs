/*
 * Describes one phase chunk of a book analysis plan, located by offset and length.
 */
namespace Belretor.Core.Library;

public sealed record LocalBookAnalysisPlanChunk(Guid Id, string Phase,
    Guid? ChapterId, string? ChapterTitle, string SourceHash, int Offset, int Length,
    string TextHash, IReadOnlyList<Guid> Inputs);
