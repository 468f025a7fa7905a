namespace Belretor.Domain.Contracts;

// One credit-spend row per kind: the kind key, its display label, the number of calls
// and the credits they used. Primitives only.
public sealed record CreditKindSpendDto(string Kind, string Label, int Calls, int Credits);
