/*
 * Builds an editable preview of a book before it is added to the library, and then saves it.
 * Opening the window runs the supplied loader. The result fills in the title, the status text and
 * the chapter list. Selecting a chapter saves the edits from the previous chapter into its draft,
 * then shows the new one. Reorder, split and merge all go through one helper that keeps the
 * selection in step. The import runs the commit callback and closes the window with the created
 * book. The flags `updating`, `saving` and `saveAttempted` are shared by all handlers. They stop
 * handlers from running during code-driven edits, and they decide which controls are enabled and
 * whether the window may close.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Belretor.Core.Library;
using Belretor.Desktop.Import;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class ImportBookWindow : Window
{
    /// <summary>
    /// Cancelled when the window starts closing and again when it has closed. A load that finishes
    /// late then sees the request and leaves the controls alone.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Stays null when the parameterless constructor is used. LoadAsync then only shows a hint, and
    /// Import stays disabled.
    /// </summary>
    private readonly Func<CancellationToken, Task<BookImportPreview>>? load;
    private readonly Func<LocalBookImport, Task<LocalBook>>? commit;
    private BookImportPreview? preview;
    private ImportChapterDraft? selected;
    /// <summary>
    /// True while code sets the editor, the title box or the list selection. The change handlers
    /// then skip writing those values back into the drafts.
    /// </summary>
    private bool updating;
    private bool saving;
    /// <summary>
    /// Set on the first import attempt and never cleared. After a failed commit, Import stays
    /// disabled for the rest of the window's life.
    /// </summary>
    private bool saveAttempted;

    public ImportBookWindow()
    {
        InitializeComponent();
        Opened += Window_Opened;
        Closing += Window_Closing;
        Closed += Window_Closed;
        KeyDown += Window_KeyDown;
        PreviewEditor.TextChanged += PreviewEditor_TextChanged;
        // Moving the caret changes whether a split is possible, so the buttons are re-evaluated.
        PreviewEditor.TextArea.Caret.PositionChanged += Caret_PositionChanged;
    }

    public ImportBookWindow(
        Func<CancellationToken, Task<BookImportPreview>> load,
        IReadOnlyList<LocalSeries> series,
        Func<LocalBookImport, Task<LocalBook>> commit,
        Guid? seriesId = null) : this()
    {
        this.load = load;
        this.commit = commit;
        // The first entry has a null Id and stands for a standalone book. It is followed by every
        // series not marked standalone.
        var destinations = new[] { new ImportDestination(null, L10n.T("Standalone book")) }
            .Concat(series.Where(static s => !s.IsStandalone).Select(static s => new ImportDestination(s.Id, s.Title)))
            .ToArray();
        DestinationPicker.ItemsSource = destinations;
        // A null seriesId matches the standalone entry. An unknown Id also falls back to it.
        DestinationPicker.SelectedItem = destinations.FirstOrDefault(d => d.Id == seriesId) ?? destinations[0];
    }

    private async Task LoadAsync()
    {
        if (load is null)
        {
            StatusLabel.Text = L10n.T("Choose an EPUB, PDF or DOCX file.");
            ReadingProgress.IsVisible = false;
            return;
        }
        try
        {
            preview = await load(cancellation.Token);
            // The window may have been closed while the load was awaited. In that case the
            // controls are not filled in.
            if (cancellation.IsCancellationRequested) return;
            BookTitleInput.Text = preview.Title;
            SourceLabel.Text = preview.FileName;
            KeepMatterChoice.IsVisible = preview.HasPublicationStyle;
            ReviewHint.IsVisible = !preview.HasPublicationStyle;
            KeepMatterChoice.Content = L10n.T("Keep original front and back matter for export");
            KeepMatterChoice.IsChecked = preview.KeepPublicationMatter;
            StatusLabel.Text = preview.Format == "pdf"
                ? L10n.T("Check PDF paragraphs, page headers and chapter breaks carefully. Scanned pages need OCR before import.")
                : L10n.T("Check the chapter breaks and formatting. Page layout is not copied into the writing editor.");
            StatusLabel.Text += " " + L10n.T("The original file, including its images and layout, is saved with the book.");
            if (preview.HasPublicationStyle) StatusLabel.Text += " " + L10n.T(preview.PublicationWarning);
            // With 15 such pages, the first 12 page numbers are shown, followed by an ellipsis.
            if (preview.PagesWithoutText.Count > 0)
                StatusLabel.Text += "\n" + L10n.F("Pages without readable text: {0}. Check these pages in the original before importing.",
                    string.Join(", ", preview.PagesWithoutText.Take(12).Select(page => page.ToString(L10n.Current.Culture))) + (preview.PagesWithoutText.Count > 12 ? "…" : ""));
            ChapterList.ItemsSource = preview.Chapters;
            // Toggling or renaming a chapter then refreshes the count and the Import button.
            foreach (var chapter in preview.Chapters) Observe(chapter);
            PreviewLayout.IsVisible = true;
            ChapterList.SelectedIndex = 0;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Errors after a close are dropped because nobody is left to read them.
            if (!cancellation.IsCancellationRequested) StatusLabel.Text = L10n.Error(error).ToString();
        }
        finally
        {
            // Runs on success, failure and cancellation, so the progress bar always hides.
            ReadingProgress.IsVisible = false;
            UpdateControls();
        }
    }

    private void Observe(ImportChapterDraft chapter)
    {
        chapter.PropertyChanged += (_, _) => UpdateControls();
    }

    private void KeepMatter_Changed(object? sender, RoutedEventArgs e)
    {
        if (preview is not null) preview.KeepPublicationMatter = KeepMatterChoice.IsChecked == true;
    }

    private void UpdateControls()
    {
        // Handlers can fire before the named controls are assigned, so this returns early until
        // they exist.
        if (ImportButton is null) return;
        ImportButton.IsEnabled = commit is not null && !saving && !saveAttempted && preview is not null && preview.ValidationError() is null;
        if (preview is not null) CountLabel.Text = preview.ValidationError() ?? L10n.F("Selected chapters: {0:N0}", preview.Chapters.Count(c => c.Included));
        // The index is -1 when there is no selection or no preview. That disables Up, Merge and
        // Down.
        var index = selected is null || preview is null ? -1 : preview.Chapters.IndexOf(selected);
        UpButton.IsEnabled = MergeButton.IsEnabled = index > 0 && !saving;
        // `preview!` is only evaluated when index >= 0, which needs a non-null preview.
        DownButton.IsEnabled = index >= 0 && index < preview!.Chapters.Count - 1 && !saving;
        // The caret must be strictly inside the body. With a 100-character body, offsets 1 to 99
        // enable Split, while 0 and 100 do not.
        SplitButton.IsEnabled = !saving && selected is not null && PreviewEditor.CaretOffset > 0 && PreviewEditor.CaretOffset < selected.BodyMarkdown.Length;
    }

    private void BookTitle_Changed(object? sender, TextChangedEventArgs e)
    {
        if (preview is not null)
        {
            preview.Title = BookTitleInput.Text ?? "";
            UpdateControls();
        }
    }

    private void ChapterTitle_Changed(object? sender, TextChangedEventArgs e)
    {
        if (updating || selected is null) return;
        selected.Title = ChapterTitleInput.Text ?? "";
    }

    private void Chapter_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (updating) return;
        // At this point `selected` is still the previous chapter. Its edits must be captured
        // before DisplayChapter replaces it.
        CaptureInputs();
        DisplayChapter();
    }

    private void DisplayChapter()
    {
        selected = ChapterList.SelectedItem as ImportChapterDraft;
        updating = true;
        ChapterTitleInput.Text = selected?.Title ?? "";
        PreviewEditor.Text = selected?.BodyMarkdown ?? "";
        // Clearing the undo history stops Undo from bringing back the previous chapter's text in
        // this one.
        PreviewEditor.Document.UndoStack.ClearAll();
        updating = false;
        UpdateControls();
    }

    private void CaptureInputs()
    {
        if (updating || preview is null) return;
        preview.Title = BookTitleInput.Text ?? "";
        if (selected is { } chapter)
        {
            chapter.Title = ChapterTitleInput.Text ?? "";
            chapter.BodyMarkdown = PreviewEditor.Text;
        }
    }

    /// <summary>
    /// Saves the pending edits and applies the transform to the selected chapter. It then selects
    /// whatever the transform returns, or keeps the current selection on null. `updating`
    /// suppresses Chapter_Changed during the reselect, and DisplayChapter shows the result
    /// afterwards.
    /// </summary>
    private void ChangeStructure(Func<ImportChapterDraft, ImportChapterDraft?> transform)
    {
        CaptureInputs();
        if (selected is not { } chapter) return;
        updating = true;
        try
        {
            if (transform(chapter) is { } reselect)
                ChapterList.SelectedItem = reselect;
        }
        finally
        {
            updating = false;
        }
        DisplayChapter();
    }

    private void Up_Click(object? sender, RoutedEventArgs e) => ChangeStructure(chapter => { preview!.Move(chapter, -1); return chapter; });
    private void Down_Click(object? sender, RoutedEventArgs e) => ChangeStructure(chapter => { preview!.Move(chapter, 1); return chapter; });
    private void Split_Click(object? sender, RoutedEventArgs e) => ChangeStructure(chapter =>
    {
        // The caret offset is measured in the editor text. CaptureInputs has just copied that text
        // into BodyMarkdown, so the two match.
        var result = preview!.Split(chapter, PreviewEditor.CaretOffset);
        // The new chapter is subscribed like the loaded chapters so its changes update the
        // controls.
        if (result is not null) Observe(result);
        return result;
    });
    private void Merge_Click(object? sender, RoutedEventArgs e) => ChangeStructure(chapter => preview!.MergePrevious(chapter));
    private void Cancel_Click(object? sender, RoutedEventArgs e) { if (!saving) Close(); }

    private async void Import_Click(object? sender, RoutedEventArgs e)
    {
        CaptureInputs();
        // Repeats the checks behind the Import button's enabled state before anything is sent.
        if (commit is null || saving || saveAttempted || preview is null || preview.ValidationError() is not null) return;
        var request = preview.ToRequest((DestinationPicker.SelectedItem as ImportDestination)?.Id);
        // Both flags are set before the await. This blocks a second click and blocks closing while
        // the commit runs.
        saving = saveAttempted = true;
        PreviewLayout.IsEnabled = CancelButton.IsEnabled = false;
        ReadingProgress.IsVisible = true;
        UpdateControls();
        StatusLabel.Text = L10n.T("Adding the book to your library…");
        try
        {
            var created = await commit(request);
            // Cleared before Close, because Window_Closing cancels any close while saving is true.
            saving = false;
            Close(created);
        }
        catch (Exception error)
        {
            // After a failure, the preview stays disabled and saveAttempted stays set. Only Cancel
            // becomes usable again.
            StatusLabel.Text = L10n.T("Import could not finish. Close this window and reopen the library before trying again.") + "\n" + L10n.Error(error);
        }
        finally
        {
            saving = false;
            CancelButton.IsEnabled = true;
            ReadingProgress.IsVisible = false;
            UpdateControls();
        }
    }

    private void PreviewEditor_TextChanged(object? sender, EventArgs e)
    {
        // Keeps the draft body in step with user typing, which also keeps the Split range check
        // current.
        if (!updating && selected is not null) selected.BodyMarkdown = PreviewEditor.Text;
    }

    private void Caret_PositionChanged(object? sender, EventArgs e) => UpdateControls();

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Closing is refused while the commit is running, so the request cannot be abandoned
        // halfway.
        if (saving)
        {
            e.Cancel = true;
            return;
        }
        cancellation.Cancel();
    }

    private void Window_Closed(object? sender, EventArgs e) => cancellation.Cancel();

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !saving)
        {
            e.Handled = true;
            Close();
        }
    }

    /// <summary>
    /// LoadAsync catches its own exceptions, so this async void handler does not rethrow errors
    /// from the load.
    /// </summary>
    private async void Window_Opened(object? sender, EventArgs e) => await LoadAsync();

    private sealed record ImportDestination(Guid? Id, string Title)
    {
        /// <summary>
        /// The destination picker shows this text for each entry.
        /// </summary>
        public override string ToString() => Title;
    }
}
