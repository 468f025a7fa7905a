namespace Belretor.Domain.Contracts;

/// <summary>The account page's view model — the profile plus the passkey list.</summary>
public sealed record AccountDto(
    string DisplayName,
    string Email,
    bool TwoFactorEnabled,
    int RecoveryRemaining,
    IReadOnlyList<AccountPasskeyDto> Passkeys,
    bool HasPassword,
    bool EmailConfirmed,
    string? Bio = null,
    string? Website = null,
    bool HasPhoto = false,
    bool MarketingOptIn = false,
    DateTimeOffset? TermsAcceptedAt = null,
    string? PendingEmail = null);

/// <summary>One registered passkey — the id and the nickname.</summary>
public sealed record AccountPasskeyDto(string Id, string Name);

/// <summary>Edits the account's contact data, with the current password when one is given.</summary>
public sealed record UpdateAccountProfileRequest(
    string DisplayName,
    string Email,
    string? CurrentPassword = null);

/// <summary>Opts the account in or out of marketing mail.</summary>
public sealed record UpdateMarketingConsentRequest(bool MarketingOptIn);

/// <summary>Edits the author "About" content — the bio and the optional website link.</summary>
public sealed record UpdateAuthorAboutRequest(string? Bio, string? Website);

/// <summary>Changes the account's own password.</summary>
public sealed record ChangeAccountPasswordRequest(string Current, string Next, string? Confirm = null);
