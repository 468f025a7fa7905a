namespace Belretor.Domain;

/// <summary>
/// ISBN validation and normalisation (ISBN-10 and ISBN-13).
///
/// Optional everywhere: no network fetch, just format and check digit, so a writer who
/// pastes a garbled number gets a clear message instead of a broken EPUB or printed mark.
/// </summary>
public static class Isbn
{
    public const int MaxStoredLength = 32;

    /// <summary>
    /// Blank is fine. Anything else must pass <see cref="TryParse"/>, else a message the UI
    /// can show without inventing its own wording.
    /// </summary>
    public static string? ValidateOptional(string? value, string label)
    {
        var raw = (value ?? "").Trim();
        if (raw.Length == 0) return null;
        if (raw.Length > MaxStoredLength)
            return $"{label} is too long. Paste the ISBN you bought, or leave it blank.";
        return TryParse(raw, out _)
            ? null
            : $"{label} is not a valid ISBN-10 or ISBN-13. Check the digits, or leave it blank.";
    }

    /// <summary>Trim for storage; empty, whitespace or invalid input returns null.</summary>
    public static string? NormaliseOrEmpty(string? value, string label, out string? error)
    {
        var raw = (value ?? "").Trim();
        if (raw.Length == 0)
        {
            error = null;
            return null;
        }
        error = ValidateOptional(raw, label);
        return error == null ? raw : null;
    }

    /// <summary>Parse compact digits and market hyphens/spaces. Returns 10 or 13 digits, or "".</summary>
    public static bool TryParse(string? value, out string digits)
    {
        digits = "";
        var compact = Compact(value);
        if (compact.Length == 0) return false;

        if (compact.Length == 10 && IsIsbn10(compact))
        {
            digits = compact;
            return true;
        }
        if (compact.Length == 13
            && compact.All(char.IsAsciiDigit)
            && IsIsbn13(compact))
        {
            digits = compact;
            return true;
        }
        return false;
    }

    public static string Compact(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var sb = new System.Text.StringBuilder(13);
        foreach (var ch in value)
        {
            if (char.IsAsciiDigit(ch)) sb.Append(ch);
            else if ((ch == 'X' || ch == 'x') && sb.Length == 9) sb.Append('X');
        }
        return sb.ToString();
    }

    public static string Urn(string? value)
    {
        if (!TryParse(value, out var digits)) return "";
        return "urn:isbn:" + digits;
    }

    private static bool IsIsbn10(string compact)
    {
        int sum = 0;
        for (int i = 0; i < 9; i++)
        {
            if (!char.IsAsciiDigit(compact[i])) return false;
            sum += (compact[i] - '0') * (10 - i);
        }
        int check = compact[9] == 'X' ? 10 : compact[9] - '0';
        if (check < 0 || check > 10) return false;
        sum += check;
        return sum % 11 == 0;
    }

    private static bool IsIsbn13(string compact)
    {
        int sum = 0;
        for (int i = 0; i < 12; i++)
            sum += (compact[i] - '0') * (i % 2 == 0 ? 1 : 3);
        int expected = (10 - sum % 10) % 10;
        return expected == compact[12] - '0';
    }
}
