/*
 * Immutable request and response records for authenticator setup, recovery codes and passkey
 * registration.
 */
namespace Belretor.Domain.Contracts;

public sealed record AuthenticatorSetupDto(string Key, string FormattedKey, string Uri);
public sealed record EnableAuthenticatorRequest(string Code);
public sealed record RecoveryCodesDto(IReadOnlyList<string> Codes);
public sealed record AddPasskeyRequest(string CredentialJson, string? Name);
