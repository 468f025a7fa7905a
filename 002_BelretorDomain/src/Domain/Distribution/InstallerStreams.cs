/*
 * Copies exactly length bytes and throws EndOfStreamException if the source ends first; a length
 * of zero or less copies nothing.
 */
namespace Belretor.Domain.Distribution;

/// <summary>Copies an installer body with an idle watchdog that cancels a stalled transfer.</summary>
public static class InstallerStreams
{
    public static async Task CopyAsync(
        Stream source, Stream destination, long length, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        while (length > 0)
        {
            using var chunk = CancellationTokenSource.CreateLinkedTokenSource(token);
            // A fresh 2-minute timer for each chunk makes this an idle limit rather than a
            // whole-transfer limit, while the caller's token can still cancel.
            chunk.CancelAfter(TimeSpan.FromMinutes(2));
            var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length)), chunk.Token);
            if (read == 0) throw new EndOfStreamException("The installer transfer ended early.");
            await destination.WriteAsync(buffer.AsMemory(0, read), chunk.Token);
            length -= read;
        }
    }
}
