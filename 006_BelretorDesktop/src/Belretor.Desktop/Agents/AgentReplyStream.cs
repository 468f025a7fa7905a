/*
 * Pulls the first "reply" string value out of JSON text that may be cut off mid-stream. It decodes
 * characters after the opening quote and stops at a closing quote, an unescaped control character
 * or a truncated escape, returning whatever was decoded up to that point.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Belretor.Desktop.Agents;

internal static class AgentReplyStream
{
    internal static string Read(string json)
    {
        // The pattern can match anywhere, including nested objects.
        var key = Regex.Match(json, "\\\"reply\\\"\\s*:\\s*\\\"");
        if (!key.Success) return "";
        var reply = new StringBuilder();
        for (int index = key.Index + key.Length; index < json.Length; index++)
        {
            var ch = json[index];
            if (ch == '\"') break;
            if (ch == '\\')
            {
                if (++index >= json.Length) break;
                ch = json[index];
                if (ch == 'u')
                {
                    if (index + 4 >= json.Length
                        || !ushort.TryParse(json.AsSpan(index + 1, 4), NumberStyles.HexNumber,
                            null, out var code)) break;
                    reply.Append((char)code); index += 4;
                }
                else
                {
                    // Other escapes, such as \" \\ and \/, append the escaped character itself.
                    reply.Append(ch switch { 'n' => '\n', 'r' => '\r', 't' => '\t',
                        'b' => '\b', 'f' => '\f', _ => ch });
                }
                continue;
            }
            if (ch < 32) break;
            reply.Append(ch);
        }
        // A stream cut between surrogate halves would otherwise end in an unpaired high surrogate.
        if (reply.Length > 0 && char.IsHighSurrogate(reply[^1])) reply.Length--;
        return reply.ToString();
    }
}
