/*
 * Turns a byte count into a short size label, choosing GB, MB, KB or bytes by the largest
 * 1024-based step reached; negative counts print as zero.
 */
namespace Belretor.Desktop.Storage;

/// <summary>Restrained byte sizes without native floating-point artifacts.</summary>
public static class ByteText
{
    /// <summary>Formats using binary units with at most one decimal.</summary>
    public static string Format(long bytes)
    {
        if (bytes < 0)
        {
            bytes = 0;
        }
        if (bytes >= 1024L * 1024 * 1024)
        {
            var value = bytes / (1024d * 1024 * 1024);
            // GB keeps a decimal at any size unless within 0.05 of a whole number: 2.02 GB prints
            // "2 GB", 1.5 GB prints "1.5 GB".
            return Math.Abs(value - Math.Round(value)) < .05
                ? $"{Math.Round(value):0} GB"
                : $"{value:0.#} GB";
        }
        if (bytes >= 1024L * 1024)
        {
            var value = bytes / (1024d * 1024);
            // MB and KB show a decimal only below 10: 1536 bytes prints "1.5 KB", while 15,360
            // prints "15 KB".
            return value < 10 && Math.Abs(value - Math.Round(value)) >= .05
                ? $"{value:0.#} MB"
                : $"{Math.Round(value):0} MB";
        }
        if (bytes >= 1024)
        {
            var value = bytes / 1024d;
            return value < 10 && Math.Abs(value - Math.Round(value)) >= .05
                ? $"{value:0.#} KB"
                : $"{Math.Round(value):0} KB";
        }
        return bytes == 1 ? "1 byte" : $"{bytes} bytes";
    }
}
