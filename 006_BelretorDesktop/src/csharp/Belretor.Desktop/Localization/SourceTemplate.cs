/*
 * Reverses a composite-format template against a finished message to recover each placeholder's
 * text. TrySplit cuts the template into literals around plain "{n}" placeholders. Match then walks
 * the message, recursing at each candidate position of the next literal and backtracking on
 * failure. The captures are strings stored by placeholder number. A template without placeholders
 * matches only an identical message.
 */
namespace Belretor.Desktop.Localization;

internal static class SourceTemplate
{
    public static bool TryCapture(string message, string template, out object[] arguments)
    {
        arguments = [];
        if (!TrySplit(template, out List<string> literals, out List<int> slots)) return message == template;
        // Sized by the highest index, so "{1} of {0}" fills slots out of order. Unused indices
        // stay null, and a repeated index keeps its last capture.
        object[] values = new object[slots.Max() + 1];
        if (!Match(message, 0, literals, slots, 0, values)) return false;
        arguments = values;
        return true;
    }

    private static bool TrySplit(string template, out List<string> literals, out List<int> slots)
    {
        literals = []; slots = [];
        int start = 0;
        for (int index = 0; index < template.Length; index++)
        {
            if (template[index] != '{') continue;
            int close = index + 1;
            while (close < template.Length && char.IsAsciiDigit(template[close])) close++;
            // Empty braces and formatted forms such as "{0:N0}" are not placeholders. They stay
            // inside the surrounding literal and must appear verbatim in the message.
            if (close == index + 1 || close >= template.Length || template[close] != '}') continue;
            int number = 0;
            for (int digit = index + 1; digit < close; digit++) number = number * 10 + template[digit] - '0';
            literals.Add(template[start..index]); slots.Add(number); index = close; start = close + 1;
        }
        literals.Add(template[start..]);
        return slots.Count > 0;
    }

    private static bool Match(string message, int index, List<string> literals, List<int> slots, int position, object[] values)
    {
        string literal = literals[position];
        if (literal.Length > 0)
        {
            if (!message.AsSpan(index).StartsWith(literal.AsSpan())) return false;
            index += literal.Length;
        }
        if (position == slots.Count) return index == message.Length;
        string next = literals[position + 1];
        // The last placeholder takes everything between the current index and the trailing
        // literal, anchored at the end. For "Matches: {0}" against "Matches: 12", the index is 9
        // after the literal, the trailing literal is empty, and the capture is "12".
        if (position + 1 == slots.Count)
        {
            if (message.Length < index + next.Length || !message.AsSpan(message.Length - next.Length).StartsWith(next.AsSpan())) return false;
            values[slots[position]] = message[index..(message.Length - next.Length)]; return true;
        }
        // Adjacent placeholders have no separator, so every length is tried, shortest first, until
        // the rest of the message matches.
        if (next.Length == 0)
        {
            for (int length = 0; index + length <= message.Length; length++)
            {
                values[slots[position]] = message[index..(index + length)];
                if (Match(message, index + length, literals, slots, position + 1, values)) return true;
            }
            return false;
        }
        // Each occurrence of the next literal is tried from the earliest, giving this placeholder
        // the shortest capture that still lets the rest of the message match.
        for (int found = message.IndexOf(next, index, StringComparison.Ordinal); found >= 0; found = message.IndexOf(next, found + 1, StringComparison.Ordinal))
        {
            values[slots[position]] = message[index..found];
            if (Match(message, found, literals, slots, position + 1, values)) return true;
        }
        return false;
    }
}
