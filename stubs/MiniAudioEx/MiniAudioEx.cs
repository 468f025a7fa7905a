// Stand-in for the MiniAudioEx audio library (MiniAudioExNET, NuGet id JAJ.Packages.MiniAudioEx), which the package
// registry here does not serve. It has only the members Belretor's MiniAudioTypingDevice calls. The device has no
// speaker: a background timer pulls each playing source's Read callback at the device's rate and drops the frames.
using System.Diagnostics;
using MiniAudioEx.Native;

namespace MiniAudioEx.Native
{
    /// <summary>A frame buffer handed to Read callbacks (managed memory here).</summary>
    public readonly struct NativeArray<T>(int length) where T : unmanaged
    {
        private readonly T[] items = new T[length];
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
    }
}

namespace MiniAudioEx.Core.StandardAPI
{
    public delegate void AudioReadEvent(NativeArray<float> framesOut, ulong frameCount, int channels);

    public static class AudioContext
    {
        internal static uint SampleRate, Channels;
        internal static readonly List<AudioSource> Sources = [];

        public static void Initialize(uint sampleRate, uint channels)
        {
            if (SampleRate != 0) return;
            SampleRate = sampleRate;
            Channels = channels;
        }

        public static void Deinitialize()
        {
            lock (Sources)
            {
                foreach (var source in Sources.ToArray()) source.Stop();
                SampleRate = Channels = 0;
            }
        }
    }

    public sealed class AudioSource
    {
        private const int Period = 2048;
        private readonly Stopwatch clock = new();
        private Timer? timer;
        private long pulled;

        public event AudioReadEvent? Read;

        /// <summary>The library mixes up to <paramref name="maxSources"/> clips; Read is the only sound here.</summary>
        public AudioSource(int maxSources = 16) { }

        public void Play()
        {
            lock (AudioContext.Sources)
            {
                if (AudioContext.SampleRate == 0 || timer is not null) return;
                AudioContext.Sources.Add(this);
                pulled = 0;
                clock.Restart();
                var rate = AudioContext.SampleRate;
                var channels = (int)AudioContext.Channels;
                var frames = new NativeArray<float>(Period * channels);
                timer = new Timer(_ =>
                {
                    lock (clock)
                        while (pulled + Period <= clock.Elapsed.TotalSeconds * rate)
                        {
                            Read?.Invoke(frames, Period, channels);
                            pulled += Period;
                        }
                }, null, 0, (int)(1000L * Period / rate));
            }
        }

        public void Stop()
        {
            lock (AudioContext.Sources)
            {
                timer?.Dispose();
                timer = null;
                AudioContext.Sources.Remove(this);
            }
        }
    }
}
