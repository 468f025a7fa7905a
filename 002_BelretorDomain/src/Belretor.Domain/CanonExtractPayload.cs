/*
 * Holds extracted entities and subject-predicate-object facts, along with an outcome that carries
 * either a payload or an error.
 */
namespace Belretor.Domain;

public sealed record CanonExtractedEntity(string Name, string Type, IReadOnlyList<string> Aliases);

public sealed record CanonExtractedFact(
    string Subject,
    string Predicate,
    string Object,
    string Value,
    bool Inferred,
    string Evidence);

public sealed record CanonExtractPayload(
    IReadOnlyList<CanonExtractedEntity> Entities,
    IReadOnlyList<CanonExtractedFact> Facts);

public sealed record CanonExtractOutcome(
    bool Ok,
    CanonExtractPayload? Payload,
    string? Error)
{
    /// <summary>
    /// Valid sets Ok with no error, while Reject leaves Payload null and sets only Error.
    /// </summary>
    public static CanonExtractOutcome Valid(CanonExtractPayload payload) => new(true, payload, null);

    public static CanonExtractOutcome Reject(string error) => new(false, null, error);
}
