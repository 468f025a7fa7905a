/*
 * Holds a character's structured sheet fields and converts them to and from sections of the body
 * markdown. The record carries four short demographic fields and five long sections.
 * CharacterProfileRules checks each field against its length cap. Render writes a Demographics
 * block of "Label: value" lines followed by one "## " section per non-blank field. Split reverses
 * this by cutting each known heading out of the raw text and leaving the rest as free notes, and
 * Compose hands the full body layout to BibleProfileMarkdown.Render.
 */
namespace Belretor.Domain;

/// <summary>Structured sheet fields for a character.</summary>
public sealed record CharacterProfile(
    string Gender = "",
    string Age = "",
    string Origin = "",
    string Lives = "",
    string Appearance = "",
    string Background = "",
    string Personality = "",
    string Skills = "",
    string Flaws = "")
{
    /// <summary>
    /// Shared instance with every field empty.
    /// </summary>
    public static CharacterProfile Empty { get; } = new();

    /// <summary>
    /// Whitespace-only fields count as empty, so Render outputs nothing for a profile made only of
    /// spaces.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Gender) &&
        string.IsNullOrWhiteSpace(Age) &&
        string.IsNullOrWhiteSpace(Origin) &&
        string.IsNullOrWhiteSpace(Lives) &&
        string.IsNullOrWhiteSpace(Appearance) &&
        string.IsNullOrWhiteSpace(Background) &&
        string.IsNullOrWhiteSpace(Personality) &&
        string.IsNullOrWhiteSpace(Skills) &&
        string.IsNullOrWhiteSpace(Flaws);

    /// <summary>
    /// Demographic fields go through the shared BibleProfileRules.Normalise, while the long
    /// sections are only trimmed at their ends.
    /// </summary>
    public CharacterProfile Normalised()
        => new(
            BibleProfileRules.Normalise(Gender),
            BibleProfileRules.Normalise(Age),
            BibleProfileRules.Normalise(Origin),
            BibleProfileRules.Normalise(Lives),
            Appearance.Trim(),
            Background.Trim(),
            Personality.Trim(),
            Skills.Trim(),
            Flaws.Trim());
}

public static class CharacterProfileRules
{
    /// <summary>Cap for each rich section (Appearance, Background, …). Not the demographics short fields.</summary>
    public const int SectionMaxChars = 8_000;

    /// <summary>
    /// The checks are chained with ??, so the result is the first non-null ValidateField message in
    /// field order, demographics first. It is null when every check passes or the profile is null.
    /// </summary>
    public static string? Validate(CharacterProfile? profile)
    {
        if (profile is null) return null;
        return BibleProfileRules.ValidateField(profile.Gender, "Gender", BibleProfileRules.FieldMaxChars)
               ?? BibleProfileRules.ValidateField(profile.Age, "Age", BibleProfileRules.FieldMaxChars)
               ?? BibleProfileRules.ValidateField(profile.Origin, "Origin", BibleProfileRules.FieldMaxChars)
               ?? BibleProfileRules.ValidateField(profile.Lives, "Lives", BibleProfileRules.FieldMaxChars)
               ?? BibleProfileRules.ValidateField(profile.Appearance, "Appearance", SectionMaxChars)
               ?? BibleProfileRules.ValidateField(profile.Background, "Background", SectionMaxChars)
               ?? BibleProfileRules.ValidateField(profile.Personality, "Personality", SectionMaxChars)
               ?? BibleProfileRules.ValidateField(profile.Skills, "Skills", SectionMaxChars)
               ?? BibleProfileRules.ValidateField(profile.Flaws, "Flaws", SectionMaxChars);
    }
}

/// <summary>Renders and parses the structured character body markdown.</summary>
public static class CharacterProfileMarkdown
{
    /// <summary>
    /// Split matches these headings case-sensitively and only on a line of their own. Render writes
    /// every heading except Other notes, which only Split reads.
    /// </summary>
    public const string DemographicsHeading = "## Demographics";
    public const string AppearanceHeading = "## Appearance";
    public const string BackgroundHeading = "## Background";
    public const string PersonalityHeading = "## Personality";
    public const string SkillsHeading = "## Skills";
    public const string FlawsHeading = "## Flaws";
    public const string OtherNotesHeading = "## Other notes";

    /// <summary>
    /// Blank fields are skipped and parts are joined by blank lines. For example, Age "30" and
    /// Skills "fencing" give "## Demographics\n\nAge: 30\n\n## Skills\n\nfencing".
    /// </summary>
    public static string Render(CharacterProfile? profile)
    {
        if (profile is null || profile.IsEmpty) return "";

        var parts = new List<string>();
        var demo = new List<string>();
        AddField(demo, "Gender", profile.Gender);
        AddField(demo, "Age", profile.Age);
        AddField(demo, "Origin", profile.Origin);
        AddField(demo, "Lives", profile.Lives);
        if (demo.Count > 0)
            parts.Add($"{DemographicsHeading}\n\n{string.Join('\n', demo)}");

        AddSection(parts, AppearanceHeading, profile.Appearance);
        AddSection(parts, BackgroundHeading, profile.Background);
        AddSection(parts, PersonalityHeading, profile.Personality);
        AddSection(parts, SkillsHeading, profile.Skills);
        AddSection(parts, FlawsHeading, profile.Flaws);
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Passes "" and null for the remaining parameters; BibleProfileMarkdown decides the layout.
    /// </summary>
    public static string Compose(
        string? body,
        string? voiceNotes,
        string? role,
        string? aliases,
        CharacterProfile? profile)
        => BibleProfileMarkdown.Render(body, voiceNotes, role, aliases, "", "", null, profile, null);

    /// <summary>
    /// Each known section is removed from the text and stored in the profile, and whatever is left
    /// becomes the remainder. A null raw gives an empty remainder and an empty profile.
    /// </summary>
    public static void Split(
        string? raw,
        out string remainder,
        out CharacterProfile profile)
    {
        remainder = raw ?? "";
        var gender = "";
        var age = "";
        var origin = "";
        var lives = "";

        // The Demographics block is broken into label lines by ParseDemo instead of being kept as
        // one text.
        CutHeading(ref remainder, DemographicsHeading, out var demo);
        ParseDemo(demo, ref gender, ref age, ref origin, ref lives);

        CutHeading(ref remainder, AppearanceHeading, out var appearance);
        CutHeading(ref remainder, BackgroundHeading, out var background);
        CutHeading(ref remainder, PersonalityHeading, out var personality);
        CutHeading(ref remainder, SkillsHeading, out var skills);
        CutHeading(ref remainder, FlawsHeading, out var flaws);
        // Text under Other notes is returned to the remainder without its heading, placed before
        // any unheaded leftovers.
        CutHeading(ref remainder, OtherNotesHeading, out var other);
        if (!string.IsNullOrWhiteSpace(other))
            remainder = string.IsNullOrWhiteSpace(remainder)
                ? other
                : other + "\n\n" + remainder;

        profile = new CharacterProfile(
            gender, age, origin, lives,
            appearance, background, personality, skills, flaws);
    }

    private static void AddField(List<string> lines, string label, string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) lines.Add($"{label}: {value.Trim()}");
    }

    private static void AddSection(List<string> parts, string heading, string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) parts.Add($"{heading}\n\n{value.Trim()}");
    }

    /// <summary>
    /// Cuts the first instance of the heading, together with its section, out of raw and rejoins
    /// the text before and after it with one blank line. The section ends at the next line starting
    /// with "## ". If the heading is absent, raw stays unchanged and the section is empty.
    /// </summary>
    private static void CutHeading(ref string raw, string heading, out string section)
    {
        var needle = "\n" + heading + "\n";
        var at = raw.IndexOf(needle, StringComparison.Ordinal);
        // A heading on the first line has no newline before it, so the start is checked only when
        // no later match exists.
        if (at < 0 && raw.StartsWith(heading + "\n", StringComparison.Ordinal)) at = 0;
        if (at < 0)
        {
            section = "";
            return;
        }

        // At the start, the content begins at the newline after the heading, which Trim later
        // removes; elsewhere it begins after the needle's trailing newline.
        var contentStart = at == 0 ? heading.Length : at + needle.Length;
        var rest = raw[contentStart..];
        // Any "## " line ends the section, so an unknown heading such as "## Scars" stops
        // Appearance and stays in raw.
        var next = rest.IndexOf("\n## ", StringComparison.Ordinal);
        section = (next < 0 ? rest : rest[..next]).Trim();
        var afterSection = next < 0 ? "" : rest[next..].TrimStart();
        var before = at == 0 ? "" : raw[..at].TrimEnd();
        raw = string.IsNullOrWhiteSpace(before)
            ? afterSection
            : string.IsNullOrWhiteSpace(afterSection)
                ? before
                : before + "\n\n" + afterSection;
    }

    /// <summary>
    /// Labels match case-insensitively, a later line with the same label overwrites an earlier one,
    /// and lines with no known label are discarded.
    /// </summary>
    private static void ParseDemo(
        string block,
        ref string gender,
        ref string age,
        ref string origin,
        ref string lives)
    {
        foreach (var line in block.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("Gender:", StringComparison.OrdinalIgnoreCase))
                gender = trimmed["Gender:".Length..].Trim();
            else if (trimmed.StartsWith("Age:", StringComparison.OrdinalIgnoreCase))
                age = trimmed["Age:".Length..].Trim();
            else if (trimmed.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase))
                origin = trimmed["Origin:".Length..].Trim();
            else if (trimmed.StartsWith("Lives:", StringComparison.OrdinalIgnoreCase) ||
                     trimmed.StartsWith("Current base:", StringComparison.OrdinalIgnoreCase))
            {
                // Splits at the first colon because the label can be either "Lives" or "Current
                // base".
                var colon = trimmed.IndexOf(':');
                lives = colon < 0 ? "" : trimmed[(colon + 1)..].Trim();
            }
        }
    }
}
