namespace Belretor.Domain;

/// <summary>Structured output from the Pulse model pass.</summary>
public sealed record PulseAgentPayload(
    string Summary,
    IReadOnlyList<PulseSampleDraft> Samples);
