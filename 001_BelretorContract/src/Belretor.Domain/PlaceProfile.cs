/*
 * Holds a place's type, look and atmosphere, with the same empty check, normalising and validation
 * pattern as the character profile.
 */
namespace Belretor.Domain;

/// <summary>Structured body-write fields for a place.</summary>
public sealed record PlaceProfile(
    string Type = "",
    string Look = "",
    string Atmosphere = "")
{
    public static PlaceProfile Empty { get; } = new();

    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Type) &&
        string.IsNullOrWhiteSpace(Look) &&
        string.IsNullOrWhiteSpace(Atmosphere);

    public PlaceProfile Normalised()
        => new(
            BibleProfileRules.Normalise(Type),
            Look.Trim(),
            Atmosphere.Trim());
}

public static class PlaceProfileRules
{
    /// <summary>
    /// Returns the first failing message in the order Type, Look, Atmosphere. It returns null for a
    /// null profile or when every field passes.
    /// </summary>
    public static string? Validate(PlaceProfile? profile)
    {
        if (profile is null) return null;
        return BibleProfileRules.ValidateField(profile.Type, "Type", BibleProfileRules.FieldMaxChars)
               ?? BibleProfileRules.ValidateField(profile.Look, "Look", 8_000)
               ?? BibleProfileRules.ValidateField(profile.Atmosphere, "Atmosphere", 8_000);
    }
}
