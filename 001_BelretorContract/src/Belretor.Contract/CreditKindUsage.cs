namespace Belretor.Domain;

/// <summary>
/// One kind's token spend for the desk ledger period.
/// </summary>
public sealed record CreditKindUsage(string Kind, int Calls, long PromptTokens, long CompletionTokens);
