namespace Belretor.Domain;

/// <summary>Structured output from the review model pass.</summary>
public sealed record ReviewAgentPayload(
    string Summary,
    IReadOnlyList<ReviewNoteDraft> Notes);
