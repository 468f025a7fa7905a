/*
 * Opens a MiniAudioEx context at the mixer's sample rate and starts a streaming source whose read
 * callback pulls mono samples from the mixer and copies each one to every output channel. TryOpen
 * turns native-load and initialization failures into null so callers carry on without audio.
 * Dispose sets a stopping flag that the callback checks before teardown. Healthy turns false once
 * Dispose starts or a callback throws.
 */
using MiniAudioEx.Core.StandardAPI;
using MiniAudioEx.Native;

namespace Belretor.Desktop.Editing;

internal static class TypingDevices
{
    /// <summary>No audio service is acceptable on headless/driverless systems; the editor remains live.</summary>
    public static ITypingOutput? TryOpen(TypingMixer mixer)
    {
        try { return MiniAudioTypingDevice.Open(mixer); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or BadImageFormatException or InvalidOperationException or IOException or TypeInitializationException) { return null; }
    }
}

/// <summary>Plays the typing mixer's mono output on every channel of the default audio device.</summary>
internal sealed class MiniAudioTypingDevice : ITypingOutput
{
    private readonly TypingMixer mixer;
    private readonly AudioSource source;
    private int stopping, failed;
    /// <summary>
    /// Scratch buffer reused on every callback; requests longer than it are rendered in chunks of
    /// its length.
    /// </summary>
    private readonly short[] mono = new short[2048];

    private MiniAudioTypingDevice(TypingMixer mixer, AudioSource source) { this.mixer = mixer; this.source = source; }
    public bool Healthy => Volatile.Read(ref failed) == 0 && Volatile.Read(ref stopping) == 0;

    // Throws when no native backend or converter is available.
    public static MiniAudioTypingDevice Open(TypingMixer mixer)
    {
        AudioContext.Initialize(TypingMixer.SampleRate, 2);
        // If setup after initialization throws, the catch deinitializes the context before
        // rethrowing.
        try
        {
            var source = new AudioSource(16);
            var device = new MiniAudioTypingDevice(mixer, source);
            source.Read += device.OnRead;
            source.Play();
            return device;
        }
        catch { AudioContext.Deinitialize(); throw; }
    }

    public void Dispose()
    {
        // Only the first call gets past the exchange, so repeated Dispose calls do nothing.
        if (Interlocked.Exchange(ref stopping, 1) != 0) return;
        // Give the native callback time to see the stop flag before tearing the device down.
        Thread.Sleep(40);
        try { source.Stop(); } catch (ObjectDisposedException) { }
        try { AudioContext.Deinitialize(); } catch (ObjectDisposedException) { }
    }

    private void OnRead(NativeArray<float> frames, ulong frameCount, int channels)
    {
        // A zero-filled buffer makes the device play silence instead of stale data.
        if (Volatile.Read(ref stopping) != 0 || channels <= 0) { Silence(frames); return; }
        try
        {
            var total = (int)frameCount;
            for (var frame = 0; frame < total;)
            {
                // Example: 5000 frames render as 2048, 2048, then 904.
                var count = Math.Min(mono.Length, total - frame);
                mixer.Render(mono.AsSpan(0, count));
                for (var i = 0; i < count; i++)
                {
                    // Scales 16-bit samples to about -1..1.
                    var sample = mono[i] / 32_767f;
                    // Interleaved layout: with 2 channels, frame 3 starts at index 6.
                    var offset = (frame + i) * channels;
                    for (var channel = 0; channel < channels; channel++) frames[offset + channel] = sample;
                }
                frame += count;
            }
        }
        catch (Exception) { Volatile.Write(ref failed, 1); Silence(frames); }
    }

    private static void Silence(NativeArray<float> frames) { for (var i = 0; i < frames.Length; i++) frames[i] = 0; }
}
