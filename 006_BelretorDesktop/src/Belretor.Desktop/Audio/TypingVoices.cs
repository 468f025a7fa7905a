using Avalonia.Input;

namespace Belretor.Desktop.Editing;

/// <summary>One sound to play: the kind of strike and the key that made it, which tunes it slightly.</summary>
public sealed record TypingNote(TypingStrike Strike, int Key = 0);

public static class TypingVoices
{
    private static readonly string[] Voices = ["off", "typewriter", "mechanical", "clicky", "soft"];

    /// <summary>The stored voice name, or "off" for anything else.</summary>
    public static string Canonical(string? value) =>
        Voices.FirstOrDefault(voice => string.Equals(voice, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "off";

    public static bool IsEnabled(EditorOptions options) => Canonical(options.TypingSound) != "off" && options.TypingVolume > 0;

    /// <summary>Keys that type no text: Return and the deletions. Shortcuts make no sound.</summary>
    public static TypingNote? FromKey(Key key, KeyModifiers modifiers)
    {
        if ((modifiers & ~KeyModifiers.Shift) != 0) return null;
        return key switch
        {
            Key.Enter => new TypingNote(TypingStrike.Return),
            Key.Back or Key.Delete => new TypingNote(TypingStrike.Delete),
            _ => null,
        };
    }

    /// <summary>Typed text: a space bar or a character key. Line breaks come through <see cref="FromKey"/>.</summary>
    public static TypingNote? FromText(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.Any(char.IsControl)) return null;
        return new TypingNote(string.IsNullOrWhiteSpace(text) ? TypingStrike.Space : TypingStrike.Character, text[0]);
    }
}
