/*
 * Loads a book's publishing settings and cached fonts into the export window's controls, and reads
 * per-element style edits back into an in-memory map. The constructor stores the library, book and
 * publication service. LoadAsync reads settings and fonts under the window's lifetime token,
 * derives the style and the element map, and then fills the controls through DisplayInputs.
 * DisplayInputs and DisplayRole raise the updating flag while they write to controls, and take a
 * new lastInputState snapshot when they finish. CaptureRole writes the role controls back into the
 * elements entry for the selected role.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Publishing;
using Belretor.Domain;
using Belretor.Domain.Entities;

namespace Belretor.Desktop.Views;

/// <summary>Controls for exporting the currently open book.</summary>
public partial class ExportWindow : Window
{
    private readonly ILocalLibrary? library;
    private readonly LocalBook? book;
    private readonly LocalPublicationService service;
    /// <summary>
    /// Supplies the token for the library reads in LoadAsync.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private CancellationTokenSource? operation;
    private CancellationTokenSource? previewOperation;
    private LocalPublishingSettings? settings;
    private BookStyle style = new();
    /// <summary>
    /// Maps a role name to its type settings using case-sensitive ordinal keys. LoadAsync replaces
    /// the whole map, and CaptureRole replaces single entries.
    /// </summary>
    private Dictionary<string, BookStyleType> elements = new(StringComparer.Ordinal);
    private IReadOnlyList<LocalPublishingFont> fonts = [];
    private string? role;
    private bool ready;
    private bool busy;
    /// <summary>
    /// True while DisplayInputs or DisplayRole are writing values into controls.
    /// </summary>
    private bool updating;
    private bool closed;
    private long editVersion;
    /// <summary>
    /// Snapshot from ReadInputState, taken after each display pass from the freshly filled
    /// controls.
    /// </summary>
    private object?[]? lastInputState;
    private byte[]? previewPdf;
    private Bitmap? previewBitmap;
    private int previewPage;
    private int previewPages;
    private string? previewDirectory;

    public Func<CancellationToken, Task<bool>>? BeforeCapture { get; set; }

    public ExportWindow(ILocalLibrary library, LocalBook book, LocalPublicationService? service = null) : this()
    {
        this.library = library;
        this.book = book;
        // When no service is given, one is built over the same library.
        this.service = service ?? new LocalPublicationService(library);
        BookTitleLabel.Text = book.Title;
        Title = L10n.F("Export — {0}", book.Title);
    }

    /// <summary>
    /// Without a library or book, only a message is shown and ready stays false. Settings are read
    /// before the style is derived, because Style takes them as input.
    /// </summary>
    private async Task LoadAsync()
    {
        if (library is null || book is null)
        {
            StatusLabel.Text = L10n.T("Open a book to export it.");
            OperationProgress.IsVisible = false;
            return;
        }

        try
        {
            settings = await library.ReadPublishingSettingsAsync(book.Id, lifetime.Token);
            fonts = await library.ReadPublishingFontsAsync(book.Id, lifetime.Token);
            style = LocalPublicationService.Style(settings, book.Id);
            elements = new(BookStyleElements.Parse(style.Elements), StringComparer.Ordinal);
            DisplayInputs();
            // Set only after every control has been filled without an exception.
            ready = true;
            StatusLabel.Text = L10n.T("Ready to style and export this book.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!closed) StatusLabel.Text = Error(ex); }
        finally
        {
            // The closed guard keeps controls untouched once the window has gone.
            if (!closed)
            {
                OperationProgress.IsVisible = false;
                UpdateControls();
            }
        }
    }

    private void DisplayInputs()
    {
        updating = true;
        try
        {
            // Font pickers are filled first so the Select calls below can find the saved font
            // families.
            FillFontPickers();
            Select(PresetPicker, style.Preset); Select(PageSizePicker, style.PageSize);
            Select(BodyFontPicker, style.BodyFont); Select(HeadingFontPicker, style.HeadingFont);
            Select(BodyAlignmentPicker, style.Alignment); Select(PaperPicker, style.PaperStock);
            Select(HeaderPicker, style.RunningHeader); Select(FooterPicker, style.RunningFooter);
            Select(ChapterOpenerPicker, style.ChapterOpener);
            BodySizeInput.Text = Number(style.BodySizePt); BodyLeadingInput.Text = Number(style.LineHeight);
            MarginTopInput.Text = Number(style.MarginTopIn); MarginBottomInput.Text = Number(style.MarginBottomIn);
            MarginInsideInput.Text = Number(style.MarginInsideIn); MarginOutsideInput.Text = Number(style.MarginOutsideIn);
            ChapterNumberChoice.IsChecked = style.ShowChapterNumber; ChapterTitleChoice.IsChecked = style.ShowChapterTitle;
            DropCapChoice.IsChecked = style.DropCap; SpecialBlocksChoice.IsChecked = style.SpecialBlocks;
            SceneGlyphInput.Text = style.SceneBreakGlyph;
            AdvancedCssChoice.IsChecked = BookStyleModes.IsAdvanced(style.StyleMode);
            PrintCssInput.Text = style.ExtraCss; EbookCssInput.Text = style.EbookCss;
            // settings is assigned in LoadAsync before this method runs, which the null-forgiving
            // operator relies on.
            AuthorInput.Text = settings!.AuthorName; SubtitleInput.Text = settings.Subtitle; LanguageInput.Text = settings.Language;
            FrontMatterInput.Text = settings.FrontMatterMarkdown; BackMatterInput.Text = settings.BackMatterMarkdown;
            ContentsChoice.IsChecked = settings.IncludeContents;
            // The nullable flag maps to three keys: null becomes "inherit", true becomes "yes" and
            // false becomes "no".
            Select(PrintContentsPicker, settings.PrintIncludeContents is null ? "inherit" : settings.PrintIncludeContents.Value ? "yes" : "no");
            // The print option is on when either print-specific text is set. Each print field
            // falls back to the shared text.
            PrintMatterChoice.IsChecked = settings.PrintFrontMatterMarkdown is not null || settings.PrintBackMatterMarkdown is not null;
            PrintFrontMatterInput.Text = settings.PrintFrontMatterMarkdown ?? settings.FrontMatterMarkdown;
            PrintBackMatterInput.Text = settings.PrintBackMatterMarkdown ?? settings.BackMatterMarkdown;
            PrintMatterFields.IsVisible = PrintMatterChoice.IsChecked == true;
            CachedFontPicker.ItemsSource = fonts.Select(f => new FontChoice(f)).ToArray();
            // Selects the first cached font, or nothing (-1) when the list is empty.
            CachedFontPicker.SelectedIndex = fonts.Count == 0 ? -1 : 0;
            if (RolePicker.SelectedIndex < 0) RolePicker.SelectedIndex = 0;
            // Falls back to "body" when the selected item is not a Choice.
            role = (RolePicker.SelectedItem as Choice)?.Key ?? "body";
            DisplayRole();
        }
        finally { updating = false; lastInputState = ReadInputState(); UpdateDocxNotice(); }
    }

    private void FillFontPickers()
    {
        // Merges built-in families, cached fonts, families used by the style and the current
        // picker keys, so an existing selection stays listed. Duplicates are removed
        // case-insensitively, keeping the first occurrence; for example "Garamond" and "garamond"
        // give one entry. The result is sorted by display label in the current culture.
        var choices = BookStyleFonts.All.Concat(fonts.Select(x => x.Family)).Concat(BookStyleElements.FamiliesUsed(style))
            .Concat(new[] { Key(BodyFontPicker), Key(HeadingFontPicker), Key(RoleFontPicker) }.Where(x => !string.IsNullOrWhiteSpace(x)))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(BookStyleFonts.Label, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => new Choice(x, BookStyleFonts.Label(x))).ToArray();
        BodyFontPicker.ItemsSource = HeadingFontPicker.ItemsSource = choices;
        // Only the role picker gets the leading inherit entry.
        RoleFontPicker.ItemsSource = new[] { Inherit() }.Concat(choices).ToArray();
    }

    private void DisplayRole()
    {
        // Restores the previous flag rather than clearing it, so a call from inside DisplayInputs
        // leaves updating true until DisplayInputs finishes.
        var old = updating; updating = true;
        try
        {
            // A null role, or a role with no entry, is displayed from a new BookStyleType.
            var type = role is not null && elements.TryGetValue(role, out var v) ? v : new BookStyleType();
            // The weight is formatted with invariant culture so it matches the picker keys and
            // parses back the same way in CaptureRole.
            Select(RoleFontPicker, type.Font ?? ""); Select(RoleWeightPicker, type.Weight?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
            Select(RoleAlignPicker, type.Align ?? ""); Select(RoleCasePicker, type.Transform ?? "");
            RoleSizeInput.Text = Number(type.SizePt); RoleRelativeSizeInput.Text = Number(type.SizeEm); RoleLeadingInput.Text = Number(type.LineHeight);
            RoleItalicChoice.IsChecked = type.Italic; RoleTrackingInput.Text = Number(type.LetterSpacingEm);
            RoleBeforeInput.Text = Number(type.SpaceBeforeEm); RoleAfterInput.Text = Number(type.SpaceAfterEm);
            RoleIndentInput.Text = Number(type.FirstLineIndentEm);
        }
        finally { updating = old; lastInputState = ReadInputState(); }
    }

    private void CaptureRole()
    {
        // Nothing is captured until a role exists.
        if (role is null) return;
        var size = Optional(RoleSizeInput, "Element size");
        var relative = Optional(RoleRelativeSizeInput, "Relative size");
        // Filling both the size and the relative size throws before the elements map is touched.
        if (size is not null && relative is not null)
            throw new ArgumentException(L10n.T("Choose a point size or a relative size for this element, leaving the other blank."));
        // An empty weight key becomes null. Otherwise it is parsed with invariant culture, so
        // "700" becomes 700.
        var weight = Key(RoleWeightPicker);
        // Replaces the role's whole entry instead of merging, so any field left blank is cleared.
        elements[role] = new()
        {
            Font = NullKey(RoleFontPicker), SizePt = size, SizeEm = relative, Weight = weight.Length == 0 ? null : int.Parse(weight, System.Globalization.CultureInfo.InvariantCulture),
            LineHeight = Optional(RoleLeadingInput, "Line height"), Italic = RoleItalicChoice.IsChecked, LetterSpacingEm = Optional(RoleTrackingInput, "Tracking"),
            Align = NullKey(RoleAlignPicker), Transform = NullKey(RoleCasePicker),
            SpaceBeforeEm = Optional(RoleBeforeInput, "Space before"), SpaceAfterEm = Optional(RoleAfterInput, "Space after"), FirstLineIndentEm = Optional(RoleIndentInput, "First line indent"),
        };
    }
}
