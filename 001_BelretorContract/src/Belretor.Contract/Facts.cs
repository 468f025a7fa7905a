using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

/// <summary>One fact's full state: the subject, predicate, (optional) object/value, status,
/// and its evidence links.</summary>
public sealed record FactDto(
    Guid Id,
    Guid SubjectEntityId,
    string SubjectName,
    string Predicate,
    Guid? ObjectEntityId,
    string ObjectName,
    string Value,
    string Status,
    bool Inferred,
    IReadOnlyList<FactEvidenceDto> Evidence,
    string? Statement = null,
    string Scope = "series",
    Guid? ChapterId = null,
    string BookTitle = "",
    string TruthType = "",
    string? BelieverName = null,
    bool ReaderKnows = true,
    bool Reveal = false,
    int NarrativeOrder = 0,
    Guid? BookId = null,
    bool AuthorEdited = false,
    bool SourceStale = false);

/// <summary>Fact Q&amp;A request, with an optional PoV character and/or reading position
/// (ChapterId + SceneIndex).</summary>
public sealed record FactAskRequest(
    string Question,
    Guid? PovEntityId = null,
    Guid? ChapterId = null,
    int? SceneIndex = null);

/// <summary>One fact the answer was drawn from, for the client's evidence list.</summary>
public sealed record FactAskEvidenceDto(
    Guid FactId,
    string Text,
    string Evidence,
    string ChapterTitle,
    int? SceneIndex,
    string Layer);
