/*
 * Builds the export window, fills its fixed pickers with localised choices, and hooks every text
 * box, picker and check box to shared change handlers. Controls are reached through properties
 * that match them by name, and small helpers convert between picker selections, culture-aware
 * numbers and the style's keys. Importing a reference EPUB, saving a template and loading one each
 * check the busy and ready flags first, do their work inside RunAsync, and finish by redisplaying
 * the inputs and invalidating the style.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Publishing;
using Belretor.Domain;
using Belretor.Domain.Entities;

namespace Belretor.Desktop.Views;

/// <summary>Joins the code-built layout (<see cref="BuildLayout"/>) to the export window's handlers.</summary>
public partial class ExportWindow : Window
{
    public ExportWindow()
    {
        BuildLayout();
        FillPickers();
        Opened += WindowOpened;
        Closing += WindowClosing;
        Closed += WindowClosed;
        KeyDown += WindowKeyDown;
        // The walk runs once, after BuildLayout and FillPickers, so only controls that exist at
        // that point get the change handlers.
        foreach (var control in this.GetLogicalDescendants())
        {
            if (control is TextBox input) input.TextChanged += FieldTextChanged;
            else if (control is ComboBox picker) picker.SelectionChanged += FieldSelectionChanged;
            else if (control is CheckBox choice) choice.IsCheckedChanged += OptionChanged;
        }
    }

    // The controls BuildLayout names.
    private T Part<T>([CallerMemberName] string name = "") where T : Control => this.Get<T>(name);
    /// <summary>
    /// Each property passes its own name through CallerMemberName, so its control is looked up on
    /// every access by a name equal to the property's; renaming only one side breaks the lookup.
    /// </summary>
    private ComboBox PresetPicker => Part<ComboBox>();
    private ComboBox BodyFontPicker => Part<ComboBox>();
    private ComboBox HeadingFontPicker => Part<ComboBox>();
    private ComboBox BodyAlignmentPicker => Part<ComboBox>();
    private ComboBox PageSizePicker => Part<ComboBox>();
    private ComboBox PaperPicker => Part<ComboBox>();
    private ComboBox HeaderPicker => Part<ComboBox>();
    private ComboBox FooterPicker => Part<ComboBox>();
    private ComboBox ChapterOpenerPicker => Part<ComboBox>();
    private ComboBox PrintContentsPicker => Part<ComboBox>();
    private ComboBox PreviewFormatPicker => Part<ComboBox>();
    private ComboBox RolePicker => Part<ComboBox>();
    private ComboBox RoleFontPicker => Part<ComboBox>();
    private ComboBox RoleWeightPicker => Part<ComboBox>();
    private ComboBox RoleAlignPicker => Part<ComboBox>();
    private ComboBox RoleCasePicker => Part<ComboBox>();
    private ComboBox GoogleFamilyPicker => Part<ComboBox>();
    private ComboBox CachedFontPicker => Part<ComboBox>();
    private TextBox BodySizeInput => Part<TextBox>();
    private TextBox BodyLeadingInput => Part<TextBox>();
    private TextBox MarginTopInput => Part<TextBox>();
    private TextBox MarginBottomInput => Part<TextBox>();
    private TextBox MarginInsideInput => Part<TextBox>();
    private TextBox MarginOutsideInput => Part<TextBox>();
    private TextBox SceneGlyphInput => Part<TextBox>();
    private TextBox AuthorInput => Part<TextBox>();
    private TextBox SubtitleInput => Part<TextBox>();
    private TextBox LanguageInput => Part<TextBox>();
    private TextBox FrontMatterInput => Part<TextBox>();
    private TextBox BackMatterInput => Part<TextBox>();
    private TextBox PrintFrontMatterInput => Part<TextBox>();
    private TextBox PrintBackMatterInput => Part<TextBox>();
    private TextBox PrintCssInput => Part<TextBox>();
    private TextBox EbookCssInput => Part<TextBox>();
    private TextBox FontNoticeInput => Part<TextBox>();
    private TextBox RoleSizeInput => Part<TextBox>();
    private TextBox RoleRelativeSizeInput => Part<TextBox>();
    private TextBox RoleLeadingInput => Part<TextBox>();
    private TextBox RoleTrackingInput => Part<TextBox>();
    private TextBox RoleBeforeInput => Part<TextBox>();
    private TextBox RoleAfterInput => Part<TextBox>();
    private TextBox RoleIndentInput => Part<TextBox>();
    private CheckBox ChapterNumberChoice => Part<CheckBox>();
    private CheckBox ChapterTitleChoice => Part<CheckBox>();
    private CheckBox DropCapChoice => Part<CheckBox>();
    private CheckBox SpecialBlocksChoice => Part<CheckBox>();
    private CheckBox ContentsChoice => Part<CheckBox>();
    private CheckBox PrintMatterChoice => Part<CheckBox>();
    private CheckBox AdvancedCssChoice => Part<CheckBox>();
    private CheckBox RoleItalicChoice => Part<CheckBox>();
    private Button PreviewButton => Part<Button>();
    private Button DownloadFontButton => Part<Button>();
    private Button UploadFontButton => Part<Button>();
    private Button RemoveFontButton => Part<Button>();
    private Button ImportReferenceButton => Part<Button>();
    private Button SaveStyleButton => Part<Button>();
    private Button PreviousPageButton => Part<Button>();
    private Button NextPageButton => Part<Button>();
    private Button OpenPdfButton => Part<Button>();
    private Button ExportPackButton => Part<Button>();
    private Button ExportEpubButton => Part<Button>();
    private Button ExportPdfButton => Part<Button>();
    private Button ExportDocxButton => Part<Button>();
    private Button CancelOperationButton => Part<Button>();
    private TextBlock BookTitleLabel => Part<TextBlock>();
    private TextBlock StatusLabel => Part<TextBlock>();
    private TextBlock PreviewHint => Part<TextBlock>();
    private TextBlock PageLabel => Part<TextBlock>();
    private TextBlock DocxCssNotice => Part<TextBlock>();
    private TextBlock TypeCssNotice => Part<TextBlock>();
    private StackPanel PrintMatterFields => Part<StackPanel>();
    private TabControl SettingsTabs => Part<TabControl>();
    private Image PdfPreviewImage => Part<Image>();
    private ProgressBar OperationProgress => Part<ProgressBar>();

    /// <summary>Fills the fixed pickers; fonts and cached faces follow the book in <see cref="DisplayInputs"/>.</summary>
    private void FillPickers()
    {
        // Of turns style keys into Choice items: the key stays unchanged and the label goes
        // through L10n.T.
        Choice[] Of(IEnumerable<string> keys, Func<string, string> label) => keys.Select(k => new Choice(k, L10n.T(label(k)))).ToArray();
        // Inheriting puts a Choice with an empty key first, and NullKey reads that back as null.
        Choice[] Inheriting(IEnumerable<Choice> choices) => new[] { Inherit() }.Concat(choices).ToArray();
        PresetPicker.ItemsSource = Of(BookStylePresets.All, BookStylePresets.Label);
        BodyAlignmentPicker.ItemsSource = Of(BookStyleAlignments.All, BookStyleAlignments.Label);
        PageSizePicker.ItemsSource = Of(BookStylePageSizes.All, BookStylePageSizes.Label);
        PaperPicker.ItemsSource = Of(BookStylePaper.All, BookStylePaper.Label);
        // Header and footer share one array, so both pickers list the same running-matter choices.
        HeaderPicker.ItemsSource = FooterPicker.ItemsSource = Of(BookStyleRunningMatter.All, BookStyleRunningMatter.Label);
        ChapterOpenerPicker.ItemsSource = Of(BookStyleOpeners.All, BookStyleOpeners.Label);
        PrintContentsPicker.ItemsSource = new[] { new Choice("inherit", L10n.T("Same as ebook")), new Choice("yes", L10n.T("Include contents")), new Choice("no", L10n.T("No contents")) };
        // The preview starts on PDF; no other picker here is given a default selection.
        PreviewFormatPicker.ItemsSource = new[] { new Choice("pdf", "PDF"), new Choice("ebook", L10n.T("Ebook")) };
        PreviewFormatPicker.SelectedIndex = 0;
        RolePicker.ItemsSource = Of(BookStyleRoles.All, BookStyleRoles.Label);
        // Weights run from 100 to 900 in steps of 100. The key always uses invariant digits, such
        // as "400", while the label is formatted in the current culture.
        RoleWeightPicker.ItemsSource = Inheriting(Enumerable.Range(1, 9).Select(w => new Choice((w * 100).ToString(CultureInfo.InvariantCulture), (w * 100).ToString(L10n.Current.Culture))));
        RoleAlignPicker.ItemsSource = Inheriting(Of(BookStyleTypeAlign.All, a => char.ToUpperInvariant(a[0]) + a[1..]));
        // Case labels are the key with its first character upper-cased and then localised, except
        // small caps, which gets its own label; alignment labels follow the same capitalising
        // rule.
        RoleCasePicker.ItemsSource = Inheriting(Of(BookStyleTransforms.All, t => t == BookStyleTransforms.SmallCaps ? "Small caps" : char.ToUpperInvariant(t[0]) + t[1..]));
        // Google families are plain strings rather than Choice items, so Key, NullKey and Select
        // do not apply to this picker.
        GoogleFamilyPicker.ItemsSource = GoogleFontCatalog.All.Select(f => f.Family).ToArray();
    }

    /// <summary>
    /// Returns an empty string when nothing is selected or the selected item is not a Choice, and
    /// also when the Inherit entry is selected.
    /// </summary>
    private static string Key(ComboBox picker) => (picker.SelectedItem as Choice)?.Key ?? "";

    private static string? NullKey(ComboBox picker) => Key(picker) is { Length: > 0 } key ? key : null;

    /// <summary>
    /// Keys match without regard to case. A key with no match, null included, leaves the picker
    /// with nothing selected, because FirstOrDefault yields null.
    /// </summary>
    private static void Select(ComboBox picker, string? key) =>
        picker.SelectedItem = picker.ItemsSource?.OfType<Choice>().FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));

    private static Choice Inherit() => new("", L10n.T("Inherit"));

    /// <summary>
    /// Shows up to three decimals in the current culture and drops trailing zeros. For example,
    /// 12.5 shows as 12.5, or as 12,5 where the comma is the decimal mark, and 1.23456 shows as
    /// 1.235; null gives an empty box.
    /// </summary>
    private static string Number(decimal? value) => value?.ToString("0.###", L10n.Current.Culture) ?? "";

    /// <summary>
    /// Blank input means no value; anything else must parse in the current culture's number style,
    /// or an ArgumentException naming the field is thrown.
    /// </summary>
    private static decimal? Optional(TextBox input, string label) =>
        string.IsNullOrWhiteSpace(input.Text) ? null
        : decimal.TryParse(input.Text, NumberStyles.Number, L10n.Current.Culture, out var value) ? value
        : throw new ArgumentException(L10n.F("{0}: enter a number.", L10n.T(label)));

    /// <summary>
    /// Uses the same parse, but blank input also fails, with the same message.
    /// </summary>
    private static decimal Required(TextBox input, string label) =>
        Optional(input, label) ?? throw new ArgumentException(L10n.F("{0}: enter a number.", L10n.T(label)));

    private static string Error(Exception exception) => L10n.Error(exception).ToString();

    private static string FileName(string title)
    {
        // Every character the platform forbids in file names becomes an underscore and the ends
        // are trimmed; an empty result falls back to Book, so a title of only spaces still gives a
        // usable name.
        var name = string.Concat(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        return name.Length == 0 ? "Book" : name;
    }

    private async Task<string?> OpenFileAsync(string title, IReadOnlyList<string> patterns)
    {
        // Returns null when the platform cannot open files, when the picker is cancelled, or when
        // the chosen file has no local path.
        if (!StorageProvider.CanOpen) return null;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L10n.T(title),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(L10n.T(title)) { Patterns = patterns }]
        });
        return files.Count == 0 ? null : files[0].TryGetLocalPath();
    }

    private static async Task<byte[]> ReadFileAsync(string path, int limit, CancellationToken token)
    {
        // The size is checked before reading, so an oversized file is never loaded, and again
        // after reading, since the file can change in between; a limit of 1048576 shows as 1,024
        // KB in the message.
        if (new FileInfo(path).Length > limit)
            throw new InvalidDataException(L10n.F("Choose a file no larger than {0:N0} KB.", limit / 1024));
        var bytes = await File.ReadAllBytesAsync(path, token);
        if (bytes.Length > limit)
            throw new InvalidDataException(L10n.F("Choose a file no larger than {0:N0} KB.", limit / 1024));
        return bytes;
    }

    private void CancelOperation_Click(object? sender, RoutedEventArgs e) => operation?.Cancel();

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private async void ImportReference_Click(object? sender, RoutedEventArgs e)
    {
        if (busy || !ready) return;
        var epub = await OpenFileAsync("Choose an EPUB whose style to copy", ["*.epub"]);
        if (epub == null) return;
        // The print PDF is optional: cancelling its picker passes null to the import, while
        // cancelling the EPUB picker ends the command.
        var pdf = await OpenFileAsync("Choose the matching print PDF (optional)", ["*.pdf"]);
        await RunAsync(async token =>
        {
            StatusLabel.Text = L10n.T("Reading the EPUB style…");
            // After the import writes to the library, the settings and fonts are read back and the
            // style is derived from those settings; all of this must happen before the inputs are
            // redisplayed.
            var warning = await ReferenceStyleImport.ApplyAsync(library!, book!.Id, epub, pdf, token);
            settings = CaptureMatter(await library!.ReadPublishingSettingsAsync(book.Id, token));
            fonts = await library.ReadPublishingFontsAsync(book.Id, token);
            style = LocalPublicationService.Style(settings, book.Id);
            // The elements are rebuilt from the new style with ordinal key comparison.
            elements = new(BookStyleElements.Parse(style.Elements), StringComparer.Ordinal);
            DisplayInputs();
            InvalidateStyle();
            StatusLabel.Text = L10n.T(warning);
        });
    }

    private async void SaveTemplate_Click(object? sender, RoutedEventArgs e)
    {
        if (busy || !ready || !StorageProvider.CanSave) return;
        var picked = await StorageProvider.SaveFilePickerAsync(new() { Title = L10n.T("Save style template"), SuggestedFileName = FileName(book!.Title) + " style.json", DefaultExtension = "json", FileTypeChoices = [new(L10n.T("Style template")) { Patterns = ["*.json"] }] });
        var path = picked?.TryGetLocalPath();
        if (path == null) return;
        await RunAsync(async token =>
        {
            CaptureInputs();
            var target = CanonicalPath(path);
            var libraryPath = CanonicalPath(library!.DirectoryPath);
            // The separator added after the library path stops a sibling such as /books/Lib2 from
            // matching /books/Lib, and the comparison ignores case; only destinations inside the
            // library folder are refused.
            if (target.StartsWith(libraryPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(L10n.T("Choose a template destination outside the library folder."));
            // The book id becomes empty and the preview fields are cleared, so the saved file is
            // tied neither to this book nor to its preview.
            var template = style with { BookId = Guid.Empty, PreviewHtml = "", PreviewSourceHash = "", PreviewBuiltAt = null };
            await File.WriteAllBytesAsync(target, JsonSerializer.SerializeToUtf8Bytes(template, LocalPublicationService.Json), token);
            StatusLabel.Text = L10n.T("Style template saved.");
        });
    }

    private async void LoadTemplate_Click(object? sender, RoutedEventArgs e)
    {
        if (busy || !ready) return;
        var path = await OpenFileAsync("Choose a style template", ["*.json"]);
        if (path == null) return;
        await RunAsync(async token =>
        {
            // Template files are limited to 1 MiB; a JSON literal null deserialises to null and is
            // reported as an empty template.
            var template = JsonSerializer.Deserialize<BookStyle>(await ReadFileAsync(path, 1048576, token), LocalPublicationService.Json)
                ?? throw new InvalidDataException(L10n.T("This style template is empty."));
            settings = CaptureMatter(settings!);
            // The template's book id is replaced with this book's id and its update time is set to
            // now, then the inputs are shown and the style invalidated, as after an import.
            style = template with { BookId = book!.Id, UpdatedAt = DateTimeOffset.UtcNow };
            elements = new(BookStyleElements.Parse(style.Elements), StringComparer.Ordinal);
            DisplayInputs();
            InvalidateStyle();
            // Nothing is written to the library here; the message asks the user to add fonts and
            // save the style.
            StatusLabel.Text = L10n.T("Style template loaded. Add any fonts it names, then save the style.");
        });
    }
}
