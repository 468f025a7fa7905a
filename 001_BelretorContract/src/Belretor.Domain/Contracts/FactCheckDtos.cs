/*
 * Positional records carry fact-check results; as records they compare by value, and their
 * nullable Guid and int fields let a fact, chapter or scene reference be absent.
 */
namespace Belretor.Domain.Contracts;

/// <summary>
/// WithinBudget is a stored flag, not computed here from the token counts and Budget.
/// </summary>
public sealed record FactAskDto(string Answer, IReadOnlyList<FactAskEvidenceDto> Evidence, int PackTokens, int ManuscriptTokens, int Budget, bool WithinBudget, string Provider);
public sealed record FactWarningDto(Guid Id, string Kind, string Title, string Detail, string Status, Guid? LeftFactId, Guid? RightFactId, IReadOnlyList<string> Evidence);
public sealed record FactThreadDto(Guid Id, string Kind, string Title, string Detail, string Status, Guid? ChapterId, int? SceneIndex, IReadOnlyList<string> Evidence);
public sealed record FactImpactDto(Guid FactId, string Statement, string Evidence, string ChapterTitle, int? SceneIndex);
