/*
 * Holds the editor's settings as an immutable record with defaults, and persists them through
 * EditorPreferences. The constructor loads a JSON file once and snaps every stored value back into
 * its allowed set, so a hand-edited or stale file cannot produce out-of-range settings. Set writes
 * to disk before replacing Current; with no path, both steps stay in memory only.
 */
namespace Belretor.Desktop.Editing;

public sealed record EditorOptions(
    bool Enhanced = false, bool Characters = true, bool Places = true, bool Lore = true,
    bool BreakShortcuts = true, bool LiveSpelling = false,
    string SpellingLanguage = "en-GB",
    bool FormattingBar = false,
    string TypingSound = "off", int TypingVolume = 60,
    string ParagraphMode = ParagraphModes.Novel, double LineHeight = EditorTypography.DefaultLineHeight,
    double ParagraphSpacingEm = 0, double FirstLineIndentEm = 0,
    double FontSize = EditorTypography.DefaultFontSize,
    string FontFamily = EditorTypography.Georgia,
    double ColumnWidth = EditorTypography.DefaultColumnWidth)
{
    /// <summary>
    /// True only when Enhanced is on and the flag for that entity type is set. Any type other than
    /// the three listed gives false, and with Enhanced off even "character" gives false.
    /// </summary>
    public bool Includes(string type) => Enhanced && type switch
    {
        "character" => Characters,
        "place" => Places,
        "lore" => Lore,
        _ => false,
    };
}

public sealed class EditorPreferences
{
    private readonly string? path;

    public EditorPreferences(string? path = null) { this.path = path; Current = Read(this.path); }

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belretor", "desktop-editor.json");

    public EditorOptions Current { get; private set; }

    public void Set(EditorOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (path is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The JSON goes to a uniquely named temp file beside the target, which is then moved
            // over it, so the target is replaced only after the full text is written. The finally
            // removes the temp file if the write or the move throws.
            try { File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(options)); File.Move(temporaryPath, path, overwrite: true); }
            finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        }
        // Reached only after a successful write, so a failed save leaves Current unchanged and the
        // exception reaches the caller.
        Current = options;
    }

    private static EditorOptions Read(string? path)
    {
        if (path is null) return new EditorOptions();
        try
        {
            var value = System.Text.Json.JsonSerializer.Deserialize<EditorOptions>(File.ReadAllText(path)) ?? new EditorOptions();
            // Each field is normalised independently; for example, a stored TypingVolume of -5
            // becomes 0, and an unknown paragraph mode becomes "novel".
            return value with
            {
                SpellingLanguage = Spelling.SpellingEngine.Languages.Contains(value.SpellingLanguage) ? value.SpellingLanguage : "en-GB",
                TypingSound = TypingVoices.Canonical(value.TypingSound),
                TypingVolume = Math.Clamp(value.TypingVolume, 0, 100),
                ParagraphMode = ParagraphModes.Canonical(value.ParagraphMode),
                LineHeight = EditorTypography.ClampLineHeight(value.LineHeight),
                ParagraphSpacingEm = EditorTypography.ClampSpacing(value.ParagraphSpacingEm),
                FirstLineIndentEm = EditorTypography.ClampIndent(value.FirstLineIndentEm),
                FontSize = EditorTypography.ClampFontSize(value.FontSize),
                FontFamily = EditorTypography.CanonicalFont(value.FontFamily),
                ColumnWidth = EditorTypography.ClampColumn(value.ColumnWidth),
            };
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return new EditorOptions(); }
    }
}
