namespace Belretor.Domain;

/// <summary>
/// How a universe's dates are shown to readers.
///
/// Strings rather than an enum, for the same reason <see cref="TalkRoles"/> uses them: they travel
/// as JSON and are stored as text, where a label reads better in a dump than an integer.
///
/// <para>
/// <c>"made"</c>, <c>"invented"</c> and <c>"own"</c> are accepted as aliases for <see cref="Custom"/>.
/// </para>
/// </summary>
public static class CalendarKinds
{
    public const string Gregorian = "gregorian";
    public const string Custom = "custom";

    /// <summary>The recognised values, for validation.</summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { Gregorian, Custom };

    public static bool IsGregorian(string? value) => Normalise(value) == Gregorian;

    /// <summary>
    /// Map free text onto a recognised kind. Anything unrecognised becomes <see cref="Gregorian"/>,
    /// so a typo can never leave a universe with no calendar at all.
    /// </summary>
    public static string Normalise(string? value)
    {
        var lower = value?.Trim().ToLowerInvariant();
        return lower == Custom || lower == "made" || lower == "invented" || lower == "own"
            ? Custom
            : Gregorian;
    }

    public static string Label(string kind) => IsGregorian(kind) ? "Standard calendar" : "Custom calendar";
}
