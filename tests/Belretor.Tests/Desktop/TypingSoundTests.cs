/*
 * Checks that the typing mixer renders an audible strike for the Enter key with the "typewriter"
 * voice, and silence for "off" or an unknown voice name, judged by whether any sample exceeds a
 * magnitude of 1,000.
 */
using Avalonia.Input;
using Belretor.Desktop.Editing;
using Xunit;

namespace Belretor.Tests.Desktop;

public class TypingSoundTests
{
	[Theory]
	[InlineData("typewriter", true)]
	[InlineData("off", false)]
	[InlineData("kazoo", false)]
	public void Mixer_renders_a_strike_for_a_key_and_silence_for_off(string voice, bool audible)
	{
		var mixer = new TypingMixer();
		var samples = new short[4_800];
		mixer.Strike(new EditorOptions(TypingSound: voice), TypingVoices.FromKey(Key.Enter, KeyModifiers.None)!);

		mixer.Render(samples);

		// The cast to int comes before Math.Abs because Math.Abs(short.MinValue) throws
		// OverflowException.
		Assert.Equal(audible, samples.Any(s => Math.Abs((int)s) > 1_000));
	}
}
