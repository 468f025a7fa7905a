namespace Belretor.Domain.Contracts;

/// <summary>A relevant fact retrieved for evidence injection.</summary>
public sealed record FactEvidenceDto(
    Guid Id,
    Guid? ChapterId,
    int? SceneIndex,
    string Text,
    string ChapterTitle,
    Guid? BookId = null);
