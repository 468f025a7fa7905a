namespace Belretor.Domain;

/// <summary>Form fields for browser account registration (spec §45).</summary>
public sealed record CloudRegistrationRequest(
    string DisplayName,
    string Email,
    string Password,
    bool AcceptedTerms);

/// <summary>Whether hosted browser registration is permitted (spec §45.2).</summary>
public sealed record CloudRegistrationAvailability(bool Available);
