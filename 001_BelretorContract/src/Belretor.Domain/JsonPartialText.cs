using System.Text;

namespace Belretor.Domain;

/// <summary>
/// <para>Lenient partial-JSON reading for streamed structured-output providers (the Anthropic-style
/// API providers): the visible answer is only valid JSON once the stream completes, so while
/// chunks accumulate we pull the string value out of a possibly truncated object.</para>
/// </summary>
public static class JsonPartialText
{
    public static string VisibleString(string accumulated, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(accumulated))
        {
            return "";
        }

        var trimmed = StripFence(accumulated.Trim());
        var afterWhitespace = trimmed.TrimStart();
        if (afterWhitespace.Length == 0)
        {
            return "";
        }

        // Only text whose first non-space character is '{' is read as JSON. Anything else, with
        // its fence already stripped, is returned whole as the visible answer.
        return afterWhitespace[0] == '{' ? ExtractString(trimmed, propertyName) : trimmed;
    }

    private static string ExtractString(string json, string propertyName)
    {
        var needle = $"\"{propertyName}\"";
        // Ordinal search for the first quoted occurrence of the name. Everything before it is
        // ignored.
        var keyStart = json.IndexOf(needle, StringComparison.Ordinal);
        if (keyStart < 0)
        {
            return "";
        }

        var pos = keyStart + needle.Length;
        pos = SkipWs(json, pos);
        if (pos >= json.Length || json[pos] != ':')
        {
            return "";
        }

        pos = SkipWs(json, pos + 1);
        if (pos >= json.Length)
        {
            return "";
        }

        // A null value shows nothing, even while only "n" or "nu" has arrived.
        if (json[pos] == 'n')
        {
            return "";
        }

        if (json[pos] != '"')
        {
            return "";
        }
        pos++;

        var sb = new StringBuilder();
        var escaping = false;
        // With no closing quote yet, the value is still streaming and the text received so far is
        // returned. A trailing lone backslash is held back until its escaped character arrives.
        for (; pos < json.Length; pos++)
        {
            var ch = json[pos];
            if (escaping)
            {
                sb.Append(ch switch
                {
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    '"' => '"',
                    '\\' => '\\',
                    '/' => '/',
                    _ => ch,
                });
                escaping = false;
                continue;
            }

            if (ch == '\\')
            {
                escaping = true;
                continue;
            }

            if (ch == '"')
            {
                break;
            }

            sb.Append(ch);
        }

        return sb.ToString();
    }

    private static int SkipWs(string text, int index)
    {
        while (index < text.Length && char.IsWhiteSpace(text[index]))
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// A fenced block whose closing ``` hasn’t streamed yet would otherwise swallow the JSON when we
    /// next look for a ``` open/close pair. Keep the well-closed-with-prose path in the Macro parser; this
    /// only handles the still-streaming case.
    /// </summary>
    private static string StripFence(string trimmed)
    {
        if (!trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            return trimmed;
        }

        // Drops the opening fence line along with any language tag, so "```json\n{...}" keeps
        // "{...}". With no newline received yet, the fence text stays.
        var firstNewline = trimmed.IndexOf('\n');
        if (firstNewline >= 0)
        {
            trimmed = trimmed[(firstNewline + 1)..];
        }

        // A closing fence is removed only when it is the last thing in the text.
        if (trimmed.EndsWith("```", StringComparison.Ordinal))
        {
            trimmed = trimmed[..^3].TrimEnd();
        }

        return trimmed;
    }
}
