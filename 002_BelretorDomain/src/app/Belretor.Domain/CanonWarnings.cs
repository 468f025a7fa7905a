namespace Belretor.Domain;

/// <summary>
/// A warning about a clash in the canon's memory, with the facts involved and the evidence behind it.
/// </summary>
public sealed record CanonWarningDraft(
    string Kind,
    string Title,
    string Detail,
    Guid? LeftFactId,
    Guid? RightFactId,
    bool IntentionalReveal,
    IReadOnlyList<string> Evidence);
