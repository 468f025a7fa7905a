namespace Belretor.Desktop.Editing;

/// <summary>Pure state machine for preserving Return and converting a completed Shift+Return gesture.</summary>
public sealed class ReturnBreakGesture
{
    private bool held, awaitingNewline;
    private string? before, expected, newline, divider;
    private int offset;

    public void Reset() { before = expected = newline = divider = null; awaitingNewline = false; }
    /// <summary>Ends a physical key cycle and discards any pending gesture.</summary>
    public void LoseFocus() { Reset(); held = false; }
    /// <summary>External, rebuild or caret changes discard the gesture state unless a key is held.</summary>
    public void DocumentOrCaretChanged() { if (!held) Reset(); }

    public ReturnBreakEdit? Press(string body, int caret, bool hasSelection)
    {
        // Armed repeat or a device with a missing/reordered Up: no certified new gesture can start.
        if (held)
        {
            Reset();
            return null;
        }
        held = true;

        // A replacement selection cannot tell a real insertion from typed replacement.
        if (hasSelection) { Reset(); return null; }
        // An idle release is new state, never a second action.
        if (expected == body && newline is not null)
        {
            if (divider is not null && caret == offset + divider.Length)
            {
                var convert = new ReturnBreakEdit(offset, divider.Length, divider, true);
                Reset();
                return convert;
            }
            // Only the newline created by this completed gesture can start conversion; an earlier or
            // restored line break beside the caret is valid prose, not an accidental insertion.
            if (divider is null && caret == offset + newline.Length)
            {
                var ownedNewline = newline.StartsWith("\r\n", StringComparison.Ordinal) ? "\r\n" : newline.StartsWith('\r') ? "\r" : "\n";
                divider = $"{ownedNewline}{ownedNewline}* * *{ownedNewline}{ownedNewline}";
                expected = body.Remove(offset, newline.Length).Insert(offset, divider);
                return new(offset, newline.Length, divider, false);
            }
        }
        // Any separate external/rebuild body from now until this key pair finishes is the safe intent.
        Reset(); before = body; offset = caret; awaitingNewline = true;
        return null;
    }

    public void Release(string body, int caret, bool hasSelection)
    {
        held = false;
        if (!awaitingNewline) return;
        awaitingNewline = false;
        if (!hasSelection && before is not null)
        {
            // Test Windows, Unix and Macintosh line breaks in width order; empty paragraphs may be
            // separated by several physical lines and remain one unambiguous gesture. The editor may also
            // drop the spaces or tabs that followed the caret.
            foreach (var candidate in new[] { "\r\n\r\n", "\n\n", "\r\r", "\r\n", "\n", "\r" })
                if (caret == offset + candidate.Length && (body == before.Insert(offset, candidate)
                    || body == before[..offset] + candidate + before[offset..].TrimStart(' ', '\t')))
                { newline = candidate; expected = body; return; }
        }
        // TextArea can reject or reposition Return. Never arm merely because Shift was involved.
        Reset();
    }
}
