namespace Belretor.Desktop.Editing;

/// <summary>
/// Plays typing notes through the mixer on the audio device, opened on first use. Without a device (or once it fails)
/// it stays silent until <see cref="AllowAgain"/>; writing never waits on sound.
/// </summary>
public sealed class TypingPlayback : IDisposable
{
    private static readonly TypingNote[] PreviewNotes =
    [
        new(TypingStrike.Character, 'T'), new(TypingStrike.Character, 'y'), new(TypingStrike.Character, 'p'),
        new(TypingStrike.Character, 'e'), new(TypingStrike.Space, ' '), new(TypingStrike.Return),
    ];

    private readonly TypingMixer mixer = new();
    private ITypingOutput? output;
    private bool unavailable;

    public void Play(EditorOptions options, TypingNote note)
    {
        if (TypingVoices.IsEnabled(options) && Open()) mixer.Strike(options, note);
    }

    /// <summary>A few keys and a return in the chosen voice and volume.</summary>
    public void Preview(EditorOptions options)
    {
        if (!TypingVoices.IsEnabled(options) || !Open()) return;
        for (var i = 0; i < PreviewNotes.Length; i++) mixer.Strike(options, PreviewNotes[i], i * 0.14);
    }

    /// <summary>Lets the next note try the audio device again.</summary>
    public void AllowAgain() => unavailable = false;

    public void Dispose()
    {
        output?.Dispose();
        output = null;
        unavailable = true;
    }

    private bool Open()
    {
        if (output is { Healthy: false })
        {
            output.Dispose();
            output = null;
            unavailable = true;
        }
        if (output is null && !unavailable)
        {
            output = TypingDevices.TryOpen(mixer);
            unavailable = output is null;
        }
        return output is not null;
    }
}
