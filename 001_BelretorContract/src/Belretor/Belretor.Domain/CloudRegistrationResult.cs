namespace Belretor.Domain;

/// <summary>
/// Whether a Belretor Cloud account was created, and why not when it was not.
///
/// <paramref name="Error"/> is one of the
/// <see cref="RegistrationErrors"/> codes, null when the account was created.
/// </summary>
public sealed record CloudRegistrationResult(bool Accepted, string Error = null);
