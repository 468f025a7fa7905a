/*
 * Gathers one book's publishing form into a style record and settings, saves them, and drives
 * previews, exports and font management for that book. Each long action runs through RunAsync,
 * which refuses to start while busy, not ready or closed, links a cancellation token to the window
 * lifetime and restores the controls afterwards. Edits are detected by comparing a snapshot of the
 * inputs with the last snapshot. A difference bumps editVersion, cancels a running preview and
 * clears the shown PDF. Previews and exports save the captured settings before capturing the
 * book's content, and preview files share one temporary directory per window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Publishing;
using Belretor.Domain;
using Belretor.Domain.Entities;

namespace Belretor.Desktop.Views;

/// <summary>Advanced publication editor and local exports for one book.</summary>
public partial class ExportWindow : Window
{
    /// <summary>
    /// Builds the style record from the controls, validates it and returns settings carrying it as
    /// JSON plus the matter fields. The style field is assigned before validation, so when
    /// validation throws, style already holds the new values while settings keeps its previous
    /// ones.
    /// </summary>
    LocalPublishingSettings CaptureInputs()
    {
        // Runs before the record is built, so any change it makes to elements is part of the
        // serialised Elements value.
        CaptureRole();
        style = style with
        {
            BookId = book.Id,
            Preset = Key(PresetPicker),
            BodyFont = Key(BodyFontPicker),
            HeadingFont = Key(HeadingFontPicker),
            BodySizePt = Required(BodySizeInput, "Body size"),
            LineHeight = Required(BodyLeadingInput, "Body line height"),
            Alignment = Key(BodyAlignmentPicker),
            PageSize = Key(PageSizePicker),
            MarginTopIn = Required(MarginTopInput, "Top margin"),
            MarginBottomIn = Required(MarginBottomInput, "Bottom margin"),
            MarginInsideIn = Required(MarginInsideInput, "Inside margin"),
            MarginOutsideIn = Required(MarginOutsideInput, "Outside margin"),
            PaperStock = Key(PaperPicker),
            RunningHeader = Key(HeaderPicker),
            RunningFooter = Key(FooterPicker),
            ChapterOpener = Key(ChapterOpenerPicker),
            ShowChapterNumber = ChapterNumberChoice.IsChecked == true,
            ShowChapterTitle = ChapterTitleChoice.IsChecked == true,
            DropCap = DropCapChoice.IsChecked == true,
            SpecialBlocks = SpecialBlocksChoice.IsChecked == true,
            SceneBreakGlyph = SceneGlyphInput.Text ?? "",
            StyleMode = AdvancedCssChoice.IsChecked == true ? "advanced" : "standard",
            ExtraCss = PrintCssInput.Text ?? "",
            EbookCss = EbookCssInput.Text ?? "",
            Elements = BookStyleElements.Serialise(elements),
            UpdatedAt = DateTimeOffset.UtcNow
        };
        // Validate returns null when the style passes and a message otherwise. The message becomes
        // an ArgumentException, which RunAsync shows in StatusLabel.
        var problem = BookStyleRules.Validate(style, fonts.Select(x => x.Family));
        if (problem != null)
            throw new ArgumentException(problem);
        // Only returns the new settings; the settings field is left for SaveAsync to replace after
        // a successful save.
        return CaptureMatter(settings with { StyleJson = JsonSerializer.Serialize(style, LocalPublicationService.Json) });
    }

    /// <summary>
    /// When PrintMatterChoice is unchecked, the print front and back matter become null rather than
    /// empty. PrintIncludeContents is three-state: "yes" gives true, "no" gives false and any other
    /// key gives null.
    /// </summary>
    LocalPublishingSettings CaptureMatter(LocalPublishingSettings value) => value with
    {
        AuthorName = AuthorInput.Text ?? "",
        Subtitle = SubtitleInput.Text ?? "",
        Language = LanguageInput.Text ?? "",
        FrontMatterMarkdown = FrontMatterInput.Text ?? "",
        BackMatterMarkdown = BackMatterInput.Text ?? "",
        IncludeContents = ContentsChoice.IsChecked == true,
        PrintFrontMatterMarkdown = PrintMatterChoice.IsChecked == true ? PrintFrontMatterInput.Text ?? "" : null,
        PrintBackMatterMarkdown = PrintMatterChoice.IsChecked == true ? PrintBackMatterInput.Text ?? "" : null,
        PrintIncludeContents = Key(PrintContentsPicker) switch { "yes" => true, "no" => false, _ => null }
    };

    /// <summary>
    /// settings is replaced only after the library save completes, so a failed or cancelled save
    /// leaves it at the last saved value.
    /// </summary>
    async Task SaveAsync(CancellationToken token)
    {
        var captured = CaptureInputs();
        await library.SavePublishingSettingsAsync(book.Id, captured, token);
        settings = captured;
    }

    async Task<PublicationContent> CaptureAsync(CancellationToken token)
    {
        // BeforeCapture is an optional hook. When it is set and returns false, capture stops with
        // an error instead of exporting from an unsaved draft.
        if (BeforeCapture != null && !await BeforeCapture(token))
            throw new InvalidOperationException(L10n.T("The draft could not be saved. Resolve the chapter conflict before exporting."));
        // Settings are stored first, so they are in the library before service.CaptureAsync reads
        // the book.
        await SaveAsync(token);
        return await service.CaptureAsync(book.Id, token);
    }

    /// <summary>
    /// Shared wrapper for every long action. A call made while another action runs, before ready,
    /// or after closing returns at once and is dropped, not queued.
    /// </summary>
    async Task RunAsync(Func<CancellationToken, Task> action, bool preview = false)
    {
        if (busy || !ready || closed)
            return;
        busy = true;
        // Linked to lifetime.Token, so cancelling either source cancels the action. The using
        // disposes the source only after the finally block has run.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        operation = cancellation;
        if (preview)
        {
            // Recording the preview's source lets InvalidateStyle cancel it. Re-reading the input
            // snapshot here makes Changed compare later edits against the state the preview
            // started from.
            previewOperation = cancellation;
            lastInputState = ReadInputState();
        }
        UpdateControls();
        OperationProgress.IsVisible = true;
        try
        {
            await action(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // A window that closed mid-operation gets no status text; the cancellation and error
            // handlers both check this.
            if (!closed)
                StatusLabel.Text = L10n.T("Cancelled. Your draft is unchanged.");
        }
        catch (Exception exception)
        {
            if (!closed)
                StatusLabel.Text = Error(exception);
        }
        finally
        {
            // Only clears previewOperation if it still belongs to this run, so a newer preview's
            // source is never dropped.
            if (ReferenceEquals(previewOperation, cancellation))
                previewOperation = null;
            operation = null;
            busy = false;
            if (!closed)
            {
                OperationProgress.IsVisible = false;
                UpdateControls();
            }
            else
            {
                // When the action ends after the window has closed, this cleanup removes the
                // preview files.
                CleanPreviewFiles();
            }
        }
    }

    void CleanPreviewFiles()
    {
        // Deletes the whole directory recursively. IO and permission errors are ignored, and
        // previewDirectory keeps its path, so a later preview recreates the same directory.
        if (previewDirectory != null)
        {
            try { Directory.Delete(previewDirectory, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    void Changed()
    {
        // updating suppresses this while code fills the controls, so programmatic changes are not
        // treated as edits.
        if (updating || !ready)
            return;
        UpdateDocxNotice();
        PrintMatterFields.IsVisible = PrintMatterChoice.IsChecked == true;
        var current = ReadInputState();
        // SequenceEqual compares element by element with Equals, so strings, picker keys and
        // nullable booleans compare by value. Any differing control counts as an edit.
        if (current.SequenceEqual(lastInputState))
            return;
        lastInputState = current;
        InvalidateStyle();
    }

    void InvalidateStyle()
    {
        // Preview_Click compares this counter before and after a build and discards a PDF made
        // from older inputs.
        editVersion++;
        previewOperation?.Cancel();
        ClearPdf();
        PreviewHint.Text = L10n.T("Style changed. Choose Preview to refresh.");
        if (!busy)
            StatusLabel.Text = L10n.T("Style has unsaved changes.");
    }

    object?[] ReadInputState()
    {
        var values = new List<object?>();
        // Order matters for the comparison: editable text boxes in logical-tree order, then 14
        // picker keys, then 8 checkbox states. RolePicker and PreviewFormatPicker are not
        // included, so switching role or preview format alone never invalidates the style.
        foreach (var input in this.GetLogicalDescendants().OfType<TextBox>().Where(x => !x.IsReadOnly))
            values.Add(input.Text);
        foreach (var picker in new ComboBox[] { RoleFontPicker, RoleWeightPicker, RoleAlignPicker, RoleCasePicker, BodyFontPicker, HeadingFontPicker, PresetPicker, BodyAlignmentPicker, PageSizePicker, PaperPicker, HeaderPicker, FooterPicker, ChapterOpenerPicker, PrintContentsPicker })
            values.Add(Key(picker));
        foreach (var choice in new CheckBox[] { RoleItalicChoice, ChapterNumberChoice, ChapterTitleChoice, DropCapChoice, SpecialBlocksChoice, ContentsChoice, AdvancedCssChoice, PrintMatterChoice })
            values.Add(choice.IsChecked);
        return values.ToArray();
    }

    void UpdateControls()
    {
        SettingsTabs.IsEnabled = ready;
        // Action buttons need both ready and not busy. The preview format picker only needs not
        // busy. For the page buttons, previewPage 2 with previewPages 3 disables Next, because 3 <
        // 3 is false.
        foreach (var button in new Button[] { SaveStyleButton, PreviewButton, ExportPackButton, ExportEpubButton, ExportPdfButton, ExportDocxButton, DownloadFontButton, UploadFontButton, ImportReferenceButton })
            button.IsEnabled = ready && !busy;
        PreviewFormatPicker.IsEnabled = !busy;
        CancelOperationButton.IsVisible = busy;
        PreviousPageButton.IsEnabled = !busy && previewPdf != null && previewPage > 0;
        NextPageButton.IsEnabled = !busy && previewPdf != null && previewPage + 1 < previewPages;
        RemoveFontButton.IsEnabled = ready && !busy && CachedFontPicker.SelectedItem is FontChoice;
    }

    void UpdateDocxNotice()
    {
        // The DOCX and type notices show whenever advanced mode is on or either CSS box has
        // non-whitespace text.
        DocxCssNotice.IsVisible = AdvancedCssChoice.IsChecked == true || !string.IsNullOrWhiteSpace(PrintCssInput.Text) || !string.IsNullOrWhiteSpace(EbookCssInput.Text);
        TypeCssNotice.IsVisible = DocxCssNotice.IsVisible;
    }

    void ClearPdf()
    {
        // The image source is detached before the bitmap is disposed, so the control never holds a
        // disposed bitmap. The page counters then reset to 0.
        previewPdf = null;
        PdfPreviewImage.Source = null;
        previewBitmap?.Dispose();
        previewBitmap = null;
        previewPages = previewPage = 0;
        PageLabel.Text = "";
        PreviewHint.IsVisible = true;
        OpenPdfButton.IsVisible = false;
        PreviousPageButton.IsEnabled = NextPageButton.IsEnabled = false;
    }

    /// <summary>
    /// Exceptions thrown by the save are caught inside RunAsync and shown in StatusLabel.
    /// </summary>
    async void SaveStyle_Click(object? sender, RoutedEventArgs e) => await RunAsync(async token => { await SaveAsync(token); StatusLabel.Text = L10n.T("Style saved."); });
    void Role_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (updating || !ready)
            return;
        // The new selection is read before CaptureRole runs. If capturing the current role throws,
        // role still names the old one and the picker is set back to it, or to "body" when none
        // was set.
        var selected = (RolePicker.SelectedItem as Choice)?.Key;
        try
        {
            CaptureRole();
            Changed();
            role = selected;
            DisplayRole();
        }
        catch (Exception exception)
        {
            // updating is set around the reselect so the selection change does not re-enter this
            // handler.
            updating = true;
            Select(RolePicker, role ?? "body");
            updating = false;
            StatusLabel.Text = Error(exception);
        }
    }

    void ResetRole_Click(object? sender, RoutedEventArgs e)
    {
        // Dropping the role's entry from elements returns it to whatever DisplayRole shows without
        // an override. InvalidateStyle is called directly, so the reset counts as a change whether
        // or not the input snapshot differs.
        if (role != null)
            elements.Remove(role);
        DisplayRole();
        InvalidateStyle();
    }

    void Preset_Click(object? sender, RoutedEventArgs e)
    {
        if (!ready || busy)
            return;
        // Replaces the whole style with the chosen preset and discards all element overrides.
        style = BookStyleRules.FromPreset(Key(PresetPicker), book.Id, DateTimeOffset.UtcNow);
        elements.Clear();
        // Copies the typed matter fields into settings before DisplayInputs refreshes the form, so
        // unsaved matter text is held in settings.
        settings = CaptureMatter(settings);
        DisplayInputs();
        InvalidateStyle();
    }

    async void Preview_Click(object? sender, RoutedEventArgs e) => await RunAsync(async token =>
    {
        StatusLabel.Text = L10n.T("Capturing the book…");
        var content = await CaptureAsync(token);
        // The version is taken after capture, which also saves. Any edit made while the PDF builds
        // changes editVersion, and the finished PDF is silently dropped.
        var version = editVersion;
        if (Key(PreviewFormatPicker) == "ebook")
        {
            // The ebook path writes the HTML into the preview directory and opens it in the
            // browser. It never touches the in-window PDF preview.
            var html = await Task.Run(() => PublicationDocuments.BuildEbookHtml(content), token);
            var preview = await PreviewFileAsync("ebook.html", Encoding.UTF8.GetBytes(html), token);
            token.ThrowIfCancellationRequested();
            if (!await Launcher.LaunchUriAsync(new Uri(preview)))
                throw new InvalidOperationException(L10n.T("The ebook preview could not open. Check your default browser."));
            StatusLabel.Text = L10n.T("Ebook preview opened in your browser.");
            return;
        }
        StatusLabel.Text = L10n.T("Building the PDF preview…");
        var pdf = await service.BuildContentAsync(content, "pdf", token);
        token.ThrowIfCancellationRequested();
        if (version != editVersion)
            return;
        ClearPdf();
        previewPdf = pdf;
        // A new PDF always opens on its first page.
        previewPage = 0;
        await DisplayPdfPageAsync(token);
    }, true);

    async Task DisplayPdfPageAsync(CancellationToken token)
    {
        var pdf = previewPdf;
        if (pdf == null)
            return;
        try
        {
            // Renders the current page on the thread pool with 900 as the size argument.
            var page = await Task.Run(() => PdfPages.Render(pdf, previewPage, 900), token);
            // The render is discarded and its image disposed if the token was cancelled, the
            // window closed, or previewPdf was replaced while rendering.
            if (token.IsCancellationRequested || closed || !ReferenceEquals(previewPdf, pdf))
            {
                page.Image.Dispose();
                token.ThrowIfCancellationRequested();
                return;
            }
            // The new bitmap is shown before the old one is disposed, so the image control always
            // holds a live bitmap.
            var old = previewBitmap;
            previewBitmap = page.Image;
            PdfPreviewImage.Source = page.Image;
            old?.Dispose();
            previewPages = page.PageCount;
            PreviewHint.IsVisible = false;
            OpenPdfButton.IsVisible = true;
            PageLabel.Text = L10n.F("{0} / {1}", previewPage + 1, previewPages);
            StatusLabel.Text = L10n.T("Preview shows the generated PDF.");
        }
        catch (Exception exception) when (exception is PlatformNotSupportedException or InvalidDataException or InvalidOperationException or DllNotFoundException)
        {
            OpenPdfButton.IsVisible = true;
            PreviewHint.Text = L10n.T("Open the generated PDF to view this preview.");
            PreviewHint.IsVisible = true;
            StatusLabel.Text = L10n.T("The PDF was generated. Open it to view the preview.");
        }
    }

    async void PreviousPage_Click(object? sender, RoutedEventArgs e)
    {
        // The bound is checked before starting. previewPage only changes inside the action, so a
        // click that RunAsync ignores while busy leaves the page unchanged.
        if (previewPage > 0)
            await RunAsync(async token => { previewPage--; await DisplayPdfPageAsync(token); });
    }

    async void NextPage_Click(object? sender, RoutedEventArgs e)
    {
        if (previewPage + 1 < previewPages)
            await RunAsync(async token => { previewPage++; await DisplayPdfPageAsync(token); });
    }

    async void OpenPdf_Click(object? sender, RoutedEventArgs e) => await RunAsync(async token =>
    {
        if (previewPdf == null)
            return;
        // Writes to the same preview.pdf name each time, overwriting the earlier copy, then opens
        // it through its file path as a Uri.
        var file = await PreviewFileAsync("preview.pdf", previewPdf, token);
        if (!await Launcher.LaunchUriAsync(new Uri(file)))
            throw new InvalidOperationException(L10n.T("The PDF preview could not open. Check your default PDF application."));
    });

    async Task<string> PreviewFileAsync(string fileName, byte[] bytes, CancellationToken token)
    {
        // One directory per window, created lazily, with a 32-character hex GUID in the name.
        previewDirectory ??= Path.Combine(Path.GetTempPath(), "belretor-publication-preview-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(previewDirectory);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(previewDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Path.Combine(previewDirectory, fileName);
        await File.WriteAllBytesAsync(path, bytes, token);
        return path;
    }

    async Task ExportAsync(string format)
    {
        // The file picker opens outside RunAsync, so the window is not busy while the dialog is
        // open. A cancelled dialog or a non-local location makes path null and ends the export.
        if (busy || !ready || !StorageProvider.CanSave) return;
        // Only "pack" changes extension: it becomes "zip". The other formats use their own name,
        // for example "epub" suggests FileName(title) + ".epub".
        var extension = format == "pack" ? "zip" : format;
        var picked = await StorageProvider.SaveFilePickerAsync(new() { Title = L10n.T("Save publication export"), SuggestedFileName = FileName(book.Title) + "." + extension, DefaultExtension = extension, FileTypeChoices = [new(format == "pack" ? L10n.T("Export pack") : format.ToUpperInvariant()) { Patterns = ["*." + extension] }] });
        var path = picked?.TryGetLocalPath();
        if (path == null) return;
        await RunAsync(async token =>
        {
            StatusLabel.Text = L10n.T("Capturing the book…");
            var content = await CaptureAsync(token);
            StatusLabel.Text = L10n.T("Building the export…");
            await service.ExportContentAsync(content, format, path, token);
            StatusLabel.Text = L10n.T("Export saved.");
        });
    }

    async void ExportPack_Click(object? sender, RoutedEventArgs e) => await ExportAsync("pack");
    async void ExportEpub_Click(object? sender, RoutedEventArgs e) => await ExportAsync("epub");
    async void ExportPdf_Click(object? sender, RoutedEventArgs e) => await ExportAsync("pdf");
    async void ExportDocx_Click(object? sender, RoutedEventArgs e) => await ExportAsync("docx");

    async void DownloadFont_Click(object? sender, RoutedEventArgs e) => await RunAsync(async token =>
    {
        if (GoogleFamilyPicker.SelectedItem is not string family)
            return;
        StatusLabel.Text = L10n.T("Downloading the font and its original licence…");
        using var http = LocalGoogleFonts.CreateHttpClient();
        // Each downloaded item is saved separately. The font list is then reread from the library,
        // so the pickers reflect what was actually stored.
        foreach (var item in await new LocalGoogleFonts(http).DownloadAsync(family, token))
            await library.SavePublishingFontAsync(book.Id, item, token);
        fonts = await library.ReadPublishingFontsAsync(book.Id, token);
        RefreshFonts();
        StatusLabel.Text = L10n.T("Font family saved with this book.");
    });

    async void UploadFont_Click(object? sender, RoutedEventArgs e)
    {
        if (busy || !ready) return;
        // Two dialogs run in order, font first and then licence. Cancelling either one ends
        // without changes.
        var path = await OpenFileAsync("Choose a TrueType or OpenType font", ["*.ttf", "*.otf"]);
        if (path == null) return;
        var licencePath = await OpenFileAsync("Choose the font's original licence", ["*.txt", "*.md", "*.license", "OFL*", "LICENSE*"]);
        if (licencePath == null) return;
        await RunAsync(async token =>
        {
            // Reads are capped at 20971520 bytes (20 MiB) for the font and 1048576 bytes (1 MiB)
            // for the licence.
            var bytes = await ReadFileAsync(path, 20971520, token);
            // With throwOnInvalidBytes set, a licence file that is not valid UTF-8 throws, and the
            // upload ends with an error status.
            var licence = new UTF8Encoding(false, true).GetString(await ReadFileAsync(licencePath, 1048576, token));
            var item = PublishingFontInspector.Read(bytes, Path.GetFileName(path), licence, "Author-provided font: " + Path.GetFileName(path) + "; original licence: " + Path.GetFileName(licencePath));
            await library.SavePublishingFontAsync(book.Id, item, token);
            fonts = await library.ReadPublishingFontsAsync(book.Id, token);
            RefreshFonts();
            StatusLabel.Text = L10n.T("Font and original licence saved with this book.");
        });
    }

    void RefreshFonts()
    {
        // Current picker keys are remembered so they can be reselected after the pickers are
        // refilled.
        var body = Key(BodyFontPicker);
        var heading = Key(HeadingFontPicker);
        var role = Key(RoleFontPicker);
        var wasUpdating = updating;
        // updating is forced on while the lists are refilled and then restored to its prior value,
        // so a caller that was already updating keeps that state.
        updating = true;
        try
        {
            FillFontPickers();
            Select(BodyFontPicker, body);
            Select(HeadingFontPicker, heading);
            Select(RoleFontPicker, role);
            CachedFontPicker.ItemsSource = fonts.Select(f => new FontChoice(f)).ToArray();
            CachedFontPicker.SelectedIndex = fonts.Count == 0 ? -1 : 0;
        }
        finally
        {
            updating = wasUpdating;
            // The snapshot is reread so the refill is not seen as a user edit. InvalidateStyle
            // still runs afterwards because the available fonts changed.
            lastInputState = ReadInputState();
        }
        InvalidateStyle();
    }

    void CachedFont_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (CachedFontPicker.SelectedItem is FontChoice installed)
            FontNoticeInput.Text = installed.Font.Source + "\n\n" + installed.Font.LicenceText;
        else
            FontNoticeInput.Text = L10n.T("No added font faces yet.");
        RemoveFontButton.IsEnabled = ready && !busy && CachedFontPicker.SelectedItem is FontChoice;
    }

    async void RemoveFont_Click(object? sender, RoutedEventArgs e) => await RunAsync(async token =>
    {
        if (CachedFontPicker.SelectedItem is not FontChoice installed)
            return;
        // The face is removed by its FileName, and the font list is reread from the library.
        await library.RemovePublishingFontAsync(book.Id, installed.Font.FileName, token);
        fonts = await library.ReadPublishingFontsAsync(book.Id, token);
        RefreshFonts();
        StatusLabel.Text = L10n.T("Font face removed. Add its replacement or choose another font before exporting.");
    });

    async void ImportPrintCss_Click(object? sender, RoutedEventArgs e) => await ImportCssAsync(PrintCssInput);
    async void ImportEbookCss_Click(object? sender, RoutedEventArgs e) => await ImportCssAsync(EbookCssInput);

    async Task ImportCssAsync(TextBox input)
    {
        if (busy || !ready) return;
        var path = await OpenFileAsync("Choose a stylesheet", ["*.css"]);
        if (path == null) return;
        await RunAsync(async token =>
        {
            // Stylesheets are limited to 64000 bytes and must be valid UTF-8. The text from
            // WithoutFontFaces is what gets stored.
            var source = new UTF8Encoding(false, true).GetString(await ReadFileAsync(path, 64000, token));
            var clean = PublicationStyleRecovery.WithoutFontFaces(source);
            if (ReferenceEquals(input, PrintCssInput))
            {
                // The current form is captured into style and settings before recovery, so Recover
                // starts from the latest inputs. settings gets the new StyleJson without being
                // saved.
                settings = CaptureInputs();
                var recovered = PublicationStyleRecovery.Recover(style, clean, fonts.Select(f => new BookStyleFontFile(f.Family, f.Weight, f.Italic, f.Bytes, f.Format)).ToArray());
                // The recovered style is forced into advanced mode with the cleaned CSS. Its
                // Elements are then parsed back into elements with ordinal key comparison.
                style = recovered.Style with { ExtraCss = clean, StyleMode = "advanced" };
                elements = new Dictionary<string, BookStyleType>(BookStyleElements.Parse(style.Elements), StringComparer.Ordinal);
                DisplayInputs();
            }
            else
            {
                // Ebook CSS only replaces the text and turns on advanced mode. No recovery of
                // element styles takes place.
                input.Text = clean;
                AdvancedCssChoice.IsChecked = true;
            }
            InvalidateStyle();
            StatusLabel.Text = L10n.T("Stylesheet loaded. Fonts are managed in Fonts. Review element styles for DOCX, then save the style.");
        });
    }
}
