/*
 * Turns typing notes into short synthesized sounds and mixes them for audio output. Strike builds
 * a note's whole waveform up front and queues it with a start position. Render is called for
 * consecutive buffers and sums each queued sound into the buffer before moving it on. One lock
 * guards the shared list, so Strike and Render can run on different threads.
 */
namespace Belretor.Desktop.Editing;

/// <summary>Synthesises each voice's strikes and mixes the ones still sounding into 16-bit mono at <see cref="SampleRate"/>.</summary>
public sealed class TypingMixer
{
    public const int SampleRate = 48_000;
    private readonly object gate = new();
    /// <summary>
    /// Each entry holds a finished waveform and the index of its next sample. A negative index is a
    /// delay still to run, e.g. -6720 waits 0.14 s at 48 kHz.
    /// </summary>
    private readonly List<(float[] Sound, int Position)> playing = [];

    /// <summary>Queues the note in the options' voice and volume, starting after <paramref name="delay"/> seconds.</summary>
    public void Strike(EditorOptions options, TypingNote note, double delay = 0)
    {
        var sound = Synthesise(TypingVoices.Canonical(options.TypingSound), note, Math.Clamp(options.TypingVolume, 0, 100) / 100f);
        if (sound.Length == 0) return;
        lock (gate) playing.Add((sound, -(int)(delay * SampleRate)));
    }

    public void Render(Span<short> mono)
    {
        mono.Clear();
        lock (gate)
        {
            // Walks backwards so RemoveAt does not shift entries still to visit.
            for (var p = playing.Count - 1; p >= 0; p--)
            {
                var (sound, position) = playing[p];
                // Starts past any remaining delay; while the delay covers the whole buffer,
                // nothing is mixed and only the position moves on. Samples scale from -1..1 to 16
                // bits, and the sum is clamped rather than wrapped.
                for (var i = Math.Max(0, -position); i < mono.Length && position + i < sound.Length; i++)
                    mono[i] = (short)Math.Clamp(mono[i] + sound[position + i] * short.MaxValue, short.MinValue, short.MaxValue);
                position += mono.Length;
                if (position >= sound.Length) playing.RemoveAt(p);
                else playing[p] = (sound, position);
            }
        }
    }

    private static float[] Synthesise(string voice, TypingNote note, float volume)
    {
        // Key click: decay (s) and level; key body: pitch (Hz), decay (s) and level.
        (float Click, float ClickLevel, float Body, float BodyDecay, float BodyLevel)? shape = voice switch
        {
            "typewriter" => (0.004f, 0.8f, 170f, 0.035f, 0.7f),
            "mechanical" => (0.003f, 0.5f, 320f, 0.020f, 0.5f),
            "clicky" => (0.0015f, 0.8f, 2_800f, 0.006f, 0.4f),
            "soft" => (0.006f, 0.1f, 140f, 0.025f, 0.4f),
            _ => null,
        };
        if (shape is not { } s || volume <= 0) return [];
        // Seeded from key and strike, so the same key gives the same noise every time.
        var random = new Random(note.Key * 31 + (int)note.Strike);
        // Each key shifts the pitch by up to 3%: key 84 gives 84 % 7 - 3 = -3, so 0.97.
        var pitch = (1 + (note.Key % 7 - 3) / 100f) * note.Strike switch
        {
            TypingStrike.Space => 0.75f,
            TypingStrike.Delete => 0.9f,
            _ => 1f,
        };
        var bell = voice == "typewriter" && note.Strike == TypingStrike.Margin;
        // A typewriter margin bell lasts 0.8 s (38,400 samples) and delays the key sound by a
        // quarter second; other notes last 0.25 s.
        var sound = new float[(int)(SampleRate * (bell ? 0.8 : 0.25))];
        var at = 0;
        if (bell)
        {
            Add(sound, 0, 2_093f, 0.45f, 0.35f, 0, random);
            Add(sound, 0, 5_230f, 0.2f, 0.1f, 0, random);
            at = SampleRate / 4;
        }
        Add(sound, at, 0, s.Click, s.ClickLevel, 1, random);
        Add(sound, at, s.Body * pitch, s.BodyDecay, s.BodyLevel, 0.1f, random);
        if (voice == "clicky") Add(sound, at + SampleRate * 35 / 1000, 0, s.Click, s.ClickLevel / 2, 1, random);
        if (note.Strike is TypingStrike.Return or TypingStrike.Margin)
        {
            // The carriage or the wide key lands a moment after the press.
            Add(sound, at + SampleRate * 9 / 100, 0, s.Click * 2, s.ClickLevel, 1, random);
            Add(sound, at + SampleRate * 9 / 100, s.Body * 0.7f, s.BodyDecay * 2, s.BodyLevel, 0.2f, random);
        }
        // Volume 50 scales every sample by 0.5 × 0.6 = 0.3.
        for (var i = 0; i < sound.Length; i++) sound[i] *= volume * 0.6f;
        return sound;
    }

    // A decaying tone mixed with noise (noise 1 is a pure click).
    private static void Add(float[] sound, int at, float frequency, float decay, float level, float noise, Random random)
    {
        for (var i = 0; at + i < sound.Length; i++)
        {
            var t = i / (float)SampleRate;
            var envelope = MathF.Exp(-t / decay);
            // Stops once the envelope falls below 0.001, after about 6.9 decay times, e.g. about
            // 0.24 s for a 0.035 s body.
            if (envelope < 0.001f) break;
            sound[at + i] += level * envelope * ((1 - noise) * MathF.Sin(2 * MathF.PI * frequency * t) + noise * (random.NextSingle() * 2 - 1));
        }
    }
}
