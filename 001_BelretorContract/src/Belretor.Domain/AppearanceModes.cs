using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>
/// The UI's own appearance preference - how the *app* looks - distinct
/// from the reader's per-book night mode (<see cref="BookProjection.NightMode"/>).
/// </summary>
/// <remarks>
/// <para>
/// The two are easy to conflate, since both can be "dark". They are
/// deliberately two separate things and must never be merged: reader
/// night mode themes only the prose being read and defaults to luminous
/// (not dark), while this governs the authoring surface's own chrome.
/// Changing one never changes the other.
/// </para>
/// <para>
/// This holds the *modes*, not a theme catalogue: the app still has one
/// light and one dark palette, and this deliberately introduces no
/// themes to choose between. A mode that later wants real themes would
/// grow this object, which is why it is not inlined as two bare strings.
/// </para>
/// </remarks>
public static class AppearanceModes
{
    /// <summary>Follow the operating system (default).</summary>
    public const string System = "system";

    /// <summary>Always light.</summary>
    public const string Light = "light";

    /// <summary>Always dark.</summary>
    public const string Dark = "dark";

    /// <summary>
    /// All modes, in the order the settings page presents them and that
    /// the cookie may legitimately carry. Order is meaningful - the
    /// segmented control follows it.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [System, Light, Dark];

    /// <summary>
    /// True for a mode this build understands. The cookie is
    /// cross-device and can outlive a mode being renamed or retired, so
    /// this check is how anything that trusts it first stops trusting an
    /// unknown value.
    /// </summary>
    public static bool IsValid(string value) =>
        value == System || value == Light || value == Dark;

    /// <summary>
    /// <paramref name="value"/> if it is a valid mode; otherwise
    /// <see cref="System"/>, the documented default.
    /// </summary>
    public static string Normalise(string value) => IsValid(value) ? value : System;

    /// <summary>The label the settings page shows for a mode.</summary>
    public static string Label(string value) =>
        Normalise(value) switch
        {
            Light => "Light",
            Dark => "Dark",
            _ => "System",
        };

    /// <summary>
    /// True when <paramref name="resolved"/> (the already-resolved
    /// shell appearance, never the raw mode) is the dark palette.
    /// Resolved-only by design: testing the raw mode would call
    /// <c>system</c> dark on an OS that only reports dark through
    /// <c>prefers-color-scheme</c>, which a server cannot see, and
    /// would wrongly offer it the "switch to day" affordance on every
    /// reload.
    /// </summary>
    public static bool IsNight(string resolved) => resolved == Dark;

    /// <summary>
    /// The concrete palette a mode resolves to. <paramref name="systemPrefersDark"/>
    /// is the operating-system preference, which the caller reads from
    /// <c>prefers-color-scheme</c> (the cookie deliberately never stores
    /// it - see the cookie contract in the appearance script). Only
    /// <see cref="System"/> consults it; an explicit mode ignores it.
    /// </summary>
    public static string Resolve(string mode, bool systemPrefersDark) =>
        Normalise(mode) switch
        {
            Dark => Dark,
            Light => Light,
            _ => systemPrefersDark ? Dark : Light,
        };

    /// <summary>
    /// The value the night/day control writes on its next press, from
    /// the *currently resolved* palette rather than the raw mode: from a
    /// resolved dark that is <see cref="Light"/> even when the mode was
    /// <see cref="System"/>, because that is what the user is looking at
    /// and the two cookies must agree. Always an explicit mode - the
    /// control is a two-state choice by contract, so it never returns
    /// <see cref="System"/>.
    /// </summary>
    public static string NightDayTarget(string resolved) => IsNight(resolved) ? Light : Dark;

    /// <summary>The control's accessible name and tooltip now.</summary>
    public static string NightDayActionLabel(string resolved) =>
        IsNight(resolved) ? "Switch to day" : "Switch to night";
}
