using System;

namespace Belretor.Contract.Schema;

public static partial class MarkdownConventions
{
    // ---- Lists: "- " and "* " ----------------------------------------------------

    // A bullet line: an unordered list item ("- x" or "* x").
    public static bool IsBulletLine(string line) =>
        line.StartsWith("- ", StringComparison.Ordinal) ||
        line.StartsWith("* ", StringComparison.Ordinal);

    public static bool TryMatchNumberedItem(string line, out int number) =>
        int.TryParse(NumberedItemRegex().Match(line).Value, out number);
}
