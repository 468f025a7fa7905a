/*
 * Builds a plain-text prompt for a single character portrait. Build writes fixed guard lines
 * first, then name, role and aliases, then trimmed excerpts of appearance and sheet, and last the
 * author's brief or a default one. ValidateAuthorPrompt checks the brief's length on its own, and
 * Build does not call it.
 */
namespace Belretor.Domain;

/// <summary>
/// Character portrait prompt built from the author's sheet.
/// Not a chapter. Never copy-lifts protected IPs.
/// </summary>
public static class CharacterImaginePrompt
{
    /// <summary>
    /// Applies to the trimmed author prompt, so surrounding whitespace does not count toward the
    /// limit.
    /// </summary>
    public const int PromptMaxChars = 1200;
    /// <summary>
    /// Also caps the appearance text, because Excerpt serves both sections.
    /// </summary>
    public const int SheetExcerptChars = 400;
    public const string AuthorWritesRule = "This is a character portrait, not a chapter. Do not generate manuscript text. Do not imitate copyrighted faces or Helian-looking art.";

    /// <summary>
    /// Returns an error message when the prompt is invalid and null when it is acceptable. For
    /// example, 1201 trimmed characters gives the message and 1200 passes.
    /// </summary>
    public static string? ValidateAuthorPrompt(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return null; // empty is fine — we build one
        }

        return prompt.Trim().Length > PromptMaxChars
            ? $"Portrait prompt must be {PromptMaxChars} characters or fewer."
            : null;
    }

    public static string Build(
        string? authorPrompt,
        string name,
        string? role,
        string? aliases,
        string? sheet,
        string? appearance = null)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Fiction character portrait. Single person. No text, no title lettering, no watermark.");
        sb.AppendLine(AuthorWritesRule);
        sb.AppendLine("Stay inside this series and the book in front of you. Use the names, places, and facts the author already wrote. If the bible or the draft is silent, say so — do not invent canon, borrow from other stories, or fall back on generic tropes.");
        sb.AppendLine();

        sb.Append("Character: ").AppendLine(name.Trim());
        if (!string.IsNullOrWhiteSpace(role))
        {
            sb.Append("Role: ").AppendLine(role.Trim());
        }

        if (!string.IsNullOrWhiteSpace(aliases))
        {
            sb.Append("Also known as: ").AppendLine(aliases.Trim());
        }

        if (!string.IsNullOrWhiteSpace(appearance))
        {
            sb.AppendLine();
            sb.AppendLine("Appearance (author-owned):");
            sb.AppendLine(Excerpt(appearance));
        }

        // Excerpt returns "" for blank input, so a whitespace-only sheet adds no section.
        var sheetExcerpt = Excerpt(sheet);
        if (!string.IsNullOrWhiteSpace(sheetExcerpt))
        {
            sb.AppendLine();
            sb.AppendLine("From the author’s sheet (mood and looks only):");
            sb.AppendLine(sheetExcerpt);
        }

        var authorTrim = authorPrompt?.Trim();
        // A null or whitespace-only brief falls back to "A portrait of <name>.", so the Author
        // prompt section always appears.
        var portraitBrief = string.IsNullOrWhiteSpace(authorTrim)
            ? "A portrait of " + name.Trim() + "."
            : authorTrim;

        sb.AppendLine();
        sb.AppendLine("Author prompt:");
        sb.AppendLine(portraitBrief);

        return sb.ToString();
    }

    private static string Excerpt(string? sheet)
    {
        if (string.IsNullOrWhiteSpace(sheet)) return "";
        var s = sheet.Trim();
        // A 500-character sheet is cut to 400 characters, trailing whitespace is trimmed, and one
        // ellipsis is added, for at most 401 characters.
        return s.Length <= SheetExcerptChars ? s : s[..SheetExcerptChars].TrimEnd() + "…";
    }
}
