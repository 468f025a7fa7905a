namespace Belretor.Domain.Contracts;

/// <summary>Sanitised public projection of a user — never carries
/// password_hash, even hashed, or refresh_token_hash (ADR 0004: the
/// contract never round-trips a credential secret back to a client).
/// <see cref="Bio"/> and <see cref="Website"/> are the account's own
/// contact/public-profile fields, edited together through
/// UpdateProfileRequest; null for an account that has never set
/// either. <see cref="HasPhoto"/> is whether an account photo has been
/// uploaded (ADR 0006) — never the storage key itself.</summary>
public sealed record UserDto(
    Guid Id,
    string DisplayName,
    string Email,
    string Appearance,
    string SpellingLocale,
    bool EmailConfirmed,
    string? Bio = null,
    string? Website = null,
    bool HasPhoto = false
);

/// <summary>The account's email-activation state — also returned by a
/// profile-save that arrived alongside an email change (ADR 0026), so the
/// client can prompt for the new inbox's code immediately rather than only
/// learning about it on the next page reload.</summary>
public sealed record ActivationDto(
    bool EmailConfirmed,
    string Email,
    bool MailConfigured,
    bool CanConfirmLocally,
    string? PendingEmail = null
);

/// <summary>Returned by login/refresh — server-owned sessions (ADR 0002):
/// the refresh token is opaque, never a JWT, and rotates on every use.</summary>
public sealed record AuthTokenResponse(
    string TokenType,
    string AccessToken,
    long ExpiresIn,
    string RefreshToken
);
