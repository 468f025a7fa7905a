namespace Belretor.Domain.Contracts;

/// <summary>Add an ARC reader to a round.</summary>
public sealed record CreateArcReaderRequest(string Name, string Email);
