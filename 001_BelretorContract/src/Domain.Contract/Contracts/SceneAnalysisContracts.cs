namespace Belretor.Domain.Contracts;

/// <summary>On-demand run of the analysis pipeline for one scene.</summary>
public sealed record AnalyseSceneRequest(int SceneIndex);

/// <summary>
/// "Analyse book" control. Full run without <c>ReviewOnly</c>; with
/// <c>ReviewOnly</c> only a review is requested. Optionally scoped to a
/// single chapter.
/// </summary>
public sealed record AnalyseBookRequest(Guid? ChapterId, bool ReviewOnly = false);

public sealed record AnalyseBookResult(int Queued, string Notice);

public sealed record AnalyseSceneDto(
    Guid AnalysisId,
    Guid ChapterId,
    int SceneIndex,
    string Status,
    string Hash);
