using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>How Pulse summaries are split for the reader’s measured column.</summary>
public static partial class PulseCopy
{
    /// <summary>
    /// Split core text into display paragraphs: blank lines first, then sentence pairs when the
    /// model returned one long blob.
    /// </summary>
    public static IReadOnlyList<string> Paragraphs(string? summary)
    {
        if (string.IsNullOrWhiteSpace(summary)) return Array.Empty<string>();
        var text = summary.Replace("\r\n", "\n").Trim();
        if (text.Contains('\n'))
            return text.Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToList();

        var sentences = SentenceEnd().Split(text)
            .Select(part => part.Trim())
            .Where(part => part.Length > 0)
            .ToList();
        if (sentences.Count <= 2)
            return new[] { text };

        var paragraphs = new List<string>();
        for (var i = 0; i < sentences.Count; i += 2)
        {
            var count = Math.Min(2, sentences.Count - i);
            paragraphs.Add(string.Join(" ", sentences.GetRange(i, count)));
        }

        return paragraphs;
    }

    [GeneratedRegex(@"(?<=[.?!])\s+")]
    private static partial Regex SentenceEnd();
}
