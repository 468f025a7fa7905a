/*
 * Runs the desktop app's main window under Avalonia's headless platform and drives it as a user
 * would, with key chords, button clicks, menu choices and answers typed into dialogs. It then
 * asserts on the desk view model, the visible controls or the files left in a temporary library.
 * Each test gets a window and desk from the statically imported ShellTests helpers, runs one job,
 * waits for the desk to stop being busy and closes the window. The tests share the xUnit
 * collection "MainWindow", so they run one after another rather than in parallel. The helpers near
 * the top find dialogs, named controls and labelled buttons, and send keys to the focused element.
 * Picker swaps a window's storage provider through reflection, so file and folder dialogs return a
 * path the test chose; each test sets it before the job that opens the dialog.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit.Search;
using Belretor.Core.Library;
using Belretor.Desktop;
using Belretor.Desktop.Appearance;
using Belretor.Desktop.Diagnostics;
using Belretor.Desktop.Localization;
using Belretor.Desktop.ViewModels;
using Belretor.Desktop.Views;
using Belretor.Persistence.Sqlite;
using Belretor.Tests.Persistence;
using Xunit;
using static Belretor.Tests.Desktop.ShellTests;

namespace Belretor.Tests.Desktop;

/// <summary>The desk's library, shelf, manuscript, reference and settings jobs, as the user runs them in MainWindow.</summary>
[Collection("MainWindow")]
public sealed class DeskJobTests
{
    // The dialog the job opened over the window: type into its text box, then press its button.
    internal static async Task AnswerAsync(Window window, string button, string? text = null)
    {
        // Dialogs are separate windows owned by the main one, so the wait is on OwnedWindows
        // rather than on the main window's visual tree, and the last owned window is taken as the
        // dialog to answer.
        await Until(() => window.OwnedWindows.Count > 0);
        var dialog = window.OwnedWindows[^1];
        // Only the first text box in the dialog's visual tree receives the text; a dialog with
        // several boxes gets the answer in whichever comes first.
        if (text is not null) dialog.GetVisualDescendants().OfType<TextBox>().First().Text = text;
        // Running the queued dispatcher jobs lets the typed text reach the dialog's bindings
        // before the button is clicked, so the click sees the answer.
        Dispatcher.UIThread.RunJobs();
        Press(dialog, button);
    }

    /// <summary>
    /// Matches only buttons whose Content is a string equal to the label, so buttons with other
    /// content are skipped; First throws when nothing matches, which fails the test at the click
    /// rather than later.
    /// </summary>
    internal static void Press(Visual root, string label) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Raises Click directly, so the button's handler runs without pointer input or keyboard focus.
    /// </summary>
    internal static void Press(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // A ⋯ menu: open its flyout, then choose the item with this translation key.
    static void Choose(Button menu, string key)
    {
        // Showing the flyout first makes its items live before one is clicked; each item is found
        // by its header compared with the current translation of the key, so the match follows the
        // selected language.
        menu.Flyout!.ShowAt(menu);
        ((MenuFlyout)menu.Flyout).Items.OfType<MenuItem>().First(i => i.Header as string == L10n.Current[key])
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    /// <summary>
    /// Searches the main window plus every window it owns, or only under scope when one is given,
    /// so a control inside a dialog can be found and a same-named control elsewhere can be
    /// excluded.
    /// </summary>
    internal static async Task<T> Named<T>(Window window, string name, Control? scope = null) where T : Control
    {
        T? found = null;
        // The search is repeated inside the awaited condition and each hit is stored in found as a
        // side effect, so the control returned is the one that satisfied the wait; invisible
        // controls with the name are passed over.
        await Until(() => (found = (scope is null ? [window, .. window.OwnedWindows] : new Visual[] { scope }).SelectMany(r => r.GetVisualDescendants()).OfType<T>().FirstOrDefault(c => c.Name == name && c.IsEffectivelyVisible)) is not null);
        return found!;
    }

    // The bookshelf once it has listed the library and the desk has settled: a busy desk ignores commands.
    static async Task ShelfShownAsync(Window window, DeskViewModel desk)
    {
        // A non-empty library caption is taken as the sign that the bookshelf has listed the
        // library.
        await Until(() => window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Name == "LibraryCaption" && !string.IsNullOrEmpty(t.Text)));
        // The counter drops back to zero whenever the desk is busy and otherwise climbs by one per
        // 10 ms pass, so the loop ends only after 30 passes in a row with Busy false, roughly 300
        // ms; a desk that turns busy at pass 25 needs another 30 idle passes.
        for (var idle = 0; idle < 30; idle = desk.Busy ? 0 : idle + 1) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
    }

    // Every notice the desk shows from now on (a later action clears the one shown).
    static List<string> Notices(DeskViewModel desk)
    {
        var shown = new List<string>();
        // The current Notice is recorded on every property change, not only changes of Notice, so
        // the list holds repeats and empty strings; callers search it for any matching entry.
        desk.PropertyChanged += (_, _) => shown.Add(desk.Notice);
        return shown;
    }

    internal static void Keys(Window window, PhysicalKey key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // Other test classes show windows too: keys go where the keyboard focus is.
        window.Activate();
        // When nothing inside this window has focus, the first focusable, visible and enabled
        // input element is focused; First throws if the window has none.
        if (!window.IsKeyboardFocusWithin)
            window.GetVisualDescendants().OfType<InputElement>().First(e => e.Focusable && e.IsEffectivelyVisible && e.IsEffectivelyEnabled).Focus();
        // The physical key is mapped through a QWERTY layout, so tests name keys by their position
        // on the keyboard.
        window.KeyPressQwerty(key, modifiers);
    }

    [AvaloniaFact]
    public async Task TheIntroductionKeepsTheCrashReportChoice()
    {
        // The first start shows the introduction with the crash-report choice; unticking it and
        // continuing must write a disabled preference to reports.json under the temp root.
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _) = Start(temp.Root);
        (await Named<CheckBox>(window, "ReportingChoice")).IsChecked = false;
        Press(await Named<Button>(window, "ContinueButton"));
        Assert.False(new ReportingPreferences(Path.Combine(temp.Root, "reports.json")).Enabled);
        window.Close();
        (window, _) = Start(temp.Root);
        // A second start on the same root shows the choice again, and it must come back unticked
        // from the saved preference.
        Assert.False((await Named<CheckBox>(window, "ReportingChoice")).IsChecked);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CreatesANewLibraryInAnEmptyFolder()
    {
        await using var temp = await TempLibrary.CreateAsync();
        // The test's own handle on the library is disposed before the app is started on that
        // folder.
        await temp.Library.DisposeAsync();
        var (window, desk) = Start(temp.Root, "--library", temp.Folder);
        var folder = Directory.CreateDirectory(Path.Combine(temp.Root, "new")).FullName;
        // The folder dialog opened by the new-library command will return this freshly created,
        // empty folder.
        Picker.Answer(window, folder);
        await ShelfShownAsync(window, desk);
        Keys(window, PhysicalKey.N, RawInputModifiers.Control | RawInputModifiers.Shift);
        // Ctrl+Shift+N asks for the new library's name in a dialog; "Novels" is typed and Create
        // is pressed.
        await AnswerAsync(window, L10n.T("Create"), "Novels");
        await Until(() => desk.Library?.DirectoryPath == folder && !desk.Busy && window.FindControl<Control>("Bookshelf")!.IsVisible);
        // A library.json file in the chosen folder shows that a library was written there, not
        // just switched to.
        Assert.True(File.Exists(Path.Combine(folder, "library.json")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task OpensAnExistingLibrary()
    {
        await using var temp = await TempLibrary.CreateAsync();
        // The chapter gives the temp library a book, so a jacket can appear on its shelf once it
        // is opened.
        await temp.ChapterAsync("");
        await temp.Library.DisposeAsync();
        var other = Path.Combine(temp.Root, "other");
        await (await LocalLibrary.CreateAsync(other, "Other")).DisposeAsync();
        // The app starts on a second, empty library, so any jacket can only come from the library
        // picked with Ctrl+O.
        var (window, desk) = Start(temp.Root, "--library", other);
        Picker.Answer(window, temp.Folder);
        await ShelfShownAsync(window, desk);
        Keys(window, PhysicalKey.O, RawInputModifiers.Control);
        await Until(() => desk.HasLibrary && !desk.Busy && FindJacket(window) is not null);
        window.Close();
    }

    [AvaloniaFact]
    public async Task RefusesToOpenAFolderThatIsNotALibrary()
    {
        await using var temp = await TempLibrary.CreateAsync();
        await temp.Library.DisposeAsync();
        var (window, desk) = Start(temp.Root, "--library", temp.Folder);
        // The temp root holds the library folder but is not a library itself.
        Picker.Answer(window, temp.Root);
        await ShelfShownAsync(window, desk);
        var notices = Notices(desk);
        Keys(window, PhysicalKey.O, RawInputModifiers.Control);
        // Notices are compared on the first 20 characters of the translated message, so the desk
        // may append detail after it; the translation must be at least 20 characters long or the
        // range throws.
        await Until(() => notices.Any(n => n.StartsWith(L10n.T("This folder is not a Belretor library.")[..20])) && !desk.Busy);
        // After the refusal, the desk still has the library it started with.
        Assert.Equal(temp.Folder, desk.Library!.DirectoryPath);
        window.Close();
    }

    [AvaloniaFact]
    public async Task BacksUpTheLibraryFromSettings()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, _) = await OpenChapterAsync(temp);
        var zip = Path.Combine(temp.Root, "backup.zip");
        // The save dialog of the backup job will return this zip path.
        Picker.Answer(window, zip);
        Keys(window, PhysicalKey.Comma, RawInputModifiers.Control);
        var settings = window.FindControl<SettingsView>("Settings")!;
        // Index 2 of the section picker is the section that holds the backup button, which is
        // found by its Tag rather than by its label.
        settings.FindControl<ListBox>("SectionPicker")!.SelectedIndex = 2;
        Press(settings.GetVisualDescendants().OfType<Button>().First(b => b.Tag as string == "Backup"));
        await Until(() => File.Exists(zip) && !desk.Busy);
        // The zip must be non-empty, not just present.
        Assert.True(new FileInfo(zip).Length > 0);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SetsAShelfCover()
    {
        await using var temp = await TempLibrary.CreateAsync();
        await temp.ChapterAsync("");
        await temp.Library.DisposeAsync();
        var png = Path.Combine(temp.Root, "cover.png");
        // The decoded bytes are written as cover.png for the picker to hand to the cover job.
        File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));
        var (window, desk) = Start(temp.Root, "--library", temp.Folder);
        Picker.Answer(window, png);
        await Until(() => FindJacket(window) is not null && !desk.Busy);
        // The first button tagged with a BookJacket is the book's jacket; the choose-shelf-cover
        // item in its menu opens the file dialog.
        Choose(window.GetVisualDescendants().OfType<Button>().First(b => b.Tag is BookJacket), "choose-shelf-cover");
        // The wait ends once a jacket reports HasCoverReference.
        await Until(() => window.GetVisualDescendants().OfType<Button>().Any(b => b.Tag is BookJacket { HasCoverReference: true }));
        window.Close();
    }

    [AvaloniaFact]
    public async Task RefusesACoverThatIsNotAnImage()
    {
        await using var temp = await TempLibrary.CreateAsync();
        await temp.ChapterAsync("");
        await temp.Library.DisposeAsync();
        var (window, desk) = Start(temp.Root, "--library", temp.Folder);
        // library.json is handed over as the cover: a file that exists but is not an image.
        Picker.Answer(window, Path.Combine(temp.Folder, "library.json"));
        await Until(() => FindJacket(window) is not null && !desk.Busy);
        var notices = Notices(desk);
        Choose(window.GetVisualDescendants().OfType<Button>().First(b => b.Tag is BookJacket), "choose-shelf-cover");
        // Any non-empty notice counts as the refusal; its wording is not checked.
        await Until(() => notices.Any(n => n.Length > 0) && !desk.Busy);
        // The library must hold no cover for its one book; Single fails if the shelf holds any
        // other number of books.
        Assert.Null(await desk.Library!.ReadBookCoverAsync(desk.Books.Single().Id));
        window.Close();
    }

    [AvaloniaFact]
    public async Task CreatesASeriesAndABookInIt()
    {
        await using var temp = await TempLibrary.CreateAsync();
        await temp.Library.DisposeAsync();
        var (window, desk) = Start(temp.Root, "--library", temp.Folder);
        await Until(() => desk.HasLibrary && !desk.Busy && window.FindControl<Control>("Bookshelf")!.IsVisible);
        // The library menu's new-series item and the shelf menu's add-book item each open a name
        // dialog that is answered with Create.
        Choose(await Named<Button>(window, "LibraryMenuButton"), "new-series");
        await AnswerAsync(window, L10n.T("Create"), "Saga");
        // Waiting for the dialog to close as well keeps the next AnswerAsync from picking up the
        // series dialog a second time.
        await Until(() => window.OwnedWindows.Count == 0 && desk.Series.Any(s => s.Title == "Saga") && !desk.Busy);
        Choose(await Named<Button>(window, "ShelfMenuButton"), "add-book");
        await AnswerAsync(window, L10n.T("Create"), "Volume One");
        await Until(() => desk.Book?.Title == "Volume One" && !desk.Busy);
        // The new book must belong to the series just created.
        Assert.Equal("Saga", desk.Series.Single(s => s.Id == desk.Book!.SeriesId).Title);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AddsAChapter()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, _) = await OpenChapterAsync(temp);
        Keys(window, PhysicalKey.N, RawInputModifiers.Control);
        await AnswerAsync(window, L10n.T("Create"), "Two");
        // Ctrl+N adds a chapter after a name dialog, and the new chapter becomes the session's
        // current one.
        await Until(() => desk.Chapters.Count == 2 && desk.Session?.Current?.Title == "Two" && !desk.Busy);
        window.Close();
    }

    [AvaloniaFact]
    public async Task MovesToAnotherChapter()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, editor) = await OpenChapterAsync(temp);
        // Text put into chapter One before switching away must still be there when the test
        // returns to it.
        editor.Document.Insert(0, "Chapter one.");
        Keys(window, PhysicalKey.N, RawInputModifiers.Control);
        await AnswerAsync(window, L10n.T("Create"), "Two");
        await Until(() => desk.Session?.Current?.Title == "Two" && !desk.Busy);
        // Ctrl+1 toggles the library pane, which holds the chapter picker that Named waits to see.
        Keys(window, PhysicalKey.Digit1, RawInputModifiers.Control);
        (await Named<ListBox>(window, "ChapterPicker")).SelectedItem = desk.Chapters.First(c => c.Title == "One");
        await Until(() => desk.Session?.Current?.Title == "One" && editor.Text == "Chapter one." && !desk.Busy);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ShortChaptersAtTheEndStayOpenWhenChosenFromTheIndex()
    {
        await using var temp = await TempLibrary.CreateAsync();
        // Chapter One gets six paragraphs separated by blank lines, so it is longer than the three
        // chapters added after it.
        var (window, desk, editor) = await OpenChapterAsync(temp, string.Join("\n\n", Enumerable.Repeat("Maren Voss walked the long road home.", 6)));
        foreach (var title in new[] { "Two", "Three", "Four" })
        {
            Keys(window, PhysicalKey.N, RawInputModifiers.Control);
            await AnswerAsync(window, L10n.T("Create"), title);
            await Until(() => desk.Session?.Current?.Title == title && !desk.Busy);
            editor.Focus();
            window.KeyTextInput($"{title} begins.");
            // Each new chapter is typed into and waited on until the session is no longer dirty,
            // so its text is on disk before the next chapter is made.
            await Until(() => !desk.Busy && desk.Session?.IsDirty == false);
        }
        Keys(window, PhysicalKey.Digit1, RawInputModifiers.Control);
        var index = await Named<ListBox>(window, "ChapterPicker");
        // Chapters are picked out of order, moving both backwards and forwards through the index.
        foreach (var title in new[] { "Three", "One", "Four" })
        {
            index.SelectedItem = desk.Chapters.First(c => c.Title == title);
            await Until(() => desk.Session?.Current?.Title == title && !desk.Busy);
            editor.Focus();
            // The caret moves to the end of the document, so the appended sentence lands after the
            // chapter's last text.
            editor.CaretOffset = editor.Document.TextLength;
            window.KeyTextInput(" The rain came late.");
            await Task.Delay(2500); // the roll's follow timer waits 1.6 s
            await Until(() => !desk.Busy && desk.Session?.IsDirty == false);
            // The picked chapter must still be current after the wait. The file named after its
            // id, found anywhere under the library folder, must end with the appended sentence,
            // and Single fails unless exactly one such file exists.
            Assert.Equal(title, desk.Session?.Current?.Title);
            Assert.EndsWith(". The rain came late.",
                File.ReadAllText(Directory.GetFiles(temp.Folder, $"{desk.Session!.Current!.Id}.md", SearchOption.AllDirectories).Single()));
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task SplitsTheChapterOnTheThirdReturn()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, editor) = await OpenChapterAsync(temp);
        // Offset 7 is just past "Before.", so the caret sits between the two sentences.
        editor.Document.Insert(0, "Before.After.");
        editor.CaretOffset = 7;
        for (var i = 0; i < 3; i++)
        {
            // Each Enter is pressed and released as a separate keystroke; three in a row at the
            // caret trigger the split.
            window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            window.KeyReleaseQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        }
        await Until(() => desk.Chapters.Count == 2 && !desk.Busy);
        // The editor ends up on the new second chapter, which holds only the text that followed
        // the caret.
        Assert.Equal("After.", editor.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task RestoresAnEarlierRevision()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, editor) = await OpenChapterAsync(temp);
        editor.Document.Insert(0, "First draft.");
        // Each Ctrl+S is expected to add a revision with the saved body; waiting for the first one
        // keeps the two saves apart.
        Keys(window, PhysicalKey.S, RawInputModifiers.Control);
        await Until(() => desk.Revisions.Any(r => r.BodyMarkdown == "First draft.") && !desk.Busy);
        // Replacing the five characters of "First" turns the text into "Second draft.".
        editor.Document.Replace(0, 5, "Second");
        Keys(window, PhysicalKey.S, RawInputModifiers.Control);
        await Until(() => desk.Revisions.Any(r => r.BodyMarkdown == "Second draft.") && !desk.Busy);
        Keys(window, PhysicalKey.P, RawInputModifiers.Control | RawInputModifiers.Shift);
        // The command palette is a dialog answered with the translated name of the command.
        await AnswerAsync(window, L10n.T("Run command"), L10n.T("Revisions"));
        var revisions = await Named<ListBox>(window, "RevisionPicker");
        revisions.SelectedItem = desk.Revisions.First(r => r.BodyMarkdown == "First draft.");
        Press(window.FindControl<Button>("RestoreRevisionButton")!);
        // The confirmation is owned by the revisions window rather than the main window, so that
        // window is passed to AnswerAsync.
        await AnswerAsync(window.OwnedWindows[^1], L10n.T("Restore revision"));
        await Until(() => editor.Text == "First draft." && !desk.Busy);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ReloadsTheDiskVersionAfterAConflict()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, editor) = await OpenChapterAsync(temp);
        // The chapter's only Markdown file is rewritten behind the app's back before the edit, so
        // the save finds different text on disk.
        File.WriteAllText(Directory.GetFiles(temp.Folder, "*.md", SearchOption.AllDirectories).Single(), "Disk text.");
        editor.Document.Insert(0, "Mine.");
        Keys(window, PhysicalKey.S, RawInputModifiers.Control);
        await Until(() => desk.HasConflict && !desk.Busy);
        // The reload button is found by the translation of its key, and then the confirmation
        // dialog is answered.
        Press(window, L10n.Current["reload-disk-version-bffba5"]);
        await AnswerAsync(window, L10n.T("Reload disk version"));
        await Until(() => editor.Text == "Disk text." && !desk.HasConflict && !desk.Busy);
        window.Close();
    }

    [AvaloniaFact]
    public async Task InsertsABenchPassageBack()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, editor) = await OpenChapterAsync(temp);
        editor.Document.Insert(0, "Keep this. Move this.");
        // Offset 11 with length 10 selects "Move this.", leaving "Keep this. " behind when
        // Ctrl+Shift+D takes it away.
        editor.Select(11, 10);
        Keys(window, PhysicalKey.D, RawInputModifiers.Control | RawInputModifiers.Shift);
        (await Named<ListBox>(window, "SavedPassagePicker")).SelectedIndex = 0;
        editor.CaretOffset = 0;
        Press(await Named<Button>(window, "InsertSavedPassageButton"));
        // Inserting the saved passage at offset 0 puts it before the remaining text, and the
        // passage stays in the saved list, so the count is still 1.
        await Until(() => editor.Text == "Move this.Keep this. " && desk.SavedPassages.Count == 1);
        window.Close();
    }

    [AvaloniaFact]
    public async Task FindSelectsTheNextMatch()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, editor) = await OpenChapterAsync(temp);
        editor.Document.Insert(0, "It was a dark night.");
        // With the caret at 0, the next match is the only "night" in the text.
        editor.CaretOffset = 0;
        Keys(window, PhysicalKey.F, RawInputModifiers.Control);
        var panel = window.GetVisualDescendants().OfType<SearchPanel>().Single();
        // Typed text goes wherever keyboard focus is, so the wait also requires the search panel
        // to hold focus.
        await Until(() => panel.IsOpened && panel.IsKeyboardFocusWithin);
        window.KeyTextInput("night");
        Keys(window, PhysicalKey.Enter);
        await Until(() => editor.SelectedText == "night");
        window.Close();
    }

    [AvaloniaFact]
    public async Task FocusModeHidesAndRestoresThePanes()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, _) = await OpenChapterAsync(temp);
        var chapters = window.FindControl<Button>("ChaptersButton")!;
        Keys(window, PhysicalKey.F11);
        // F11 hides the chapters button and both side panes together.
        await Until(() => !chapters.IsVisible && !window.FindControl<Control>("LibraryPane")!.IsVisible
            && !window.FindControl<Control>("GuidancePane")!.IsVisible);
        Keys(window, PhysicalKey.F11);
        // Only the chapters button is checked on the way back.
        await Until(() => chapters.IsVisible);
        window.Close();
    }

    [AvaloniaTheory]
    [InlineData(PhysicalKey.Digit1, "LibraryPane")]
    [InlineData(PhysicalKey.Digit2, "GuidancePane")]
    public async Task ShowsAndHidesADeskPane(PhysicalKey key, string pane)
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, _) = await OpenChapterAsync(temp);
        var control = window.FindControl<Control>(pane)!;
        // The starting visibility is recorded rather than assumed, so the test holds whichever way
        // the pane begins: it must change, then change back.
        var shown = control.IsVisible;
        Keys(window, key, RawInputModifiers.Control);
        await Until(() => control.IsVisible != shown);
        Keys(window, key, RawInputModifiers.Control);
        await Until(() => control.IsVisible == shown);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheCommandPaletteRunsTheChosenCommand()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, _) = await OpenChapterAsync(temp);
        Keys(window, PhysicalKey.P, RawInputModifiers.Control | RawInputModifiers.Shift);
        // Choosing Bookshelf in the palette must bring the bookshelf into view.
        await AnswerAsync(window, L10n.T("Run command"), L10n.T("Bookshelf"));
        await Until(() => window.FindControl<Control>("Bookshelf")!.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task LooksUpTheNameAtTheCursorAndItsEditOpensTheEditForm()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, editor) = await OpenChapterAsync(temp);
        // A character entry named Mara is saved straight to the library under the book's series,
        // and the desk's references are then refreshed so the lookup can find it.
        await desk.Library!.SaveBibleEntryAsync(new LocalBibleDraft(null, desk.Book!.SeriesId, "character", "Mara", "A smuggler.", ""));
        await desk.RefreshReferencesAsync();
        editor.Document.Insert(0, "Mara waited.");
        // Offset 2 falls inside "Mara", so the name at the cursor is that entry.
        editor.CaretOffset = 2;
        Keys(window, PhysicalKey.I, RawInputModifiers.Control | RawInputModifiers.Shift);
        var popup = window.FindControl<Avalonia.Controls.Primitives.Popup>("ReferencePopup")!;
        await Until(() => popup.IsOpen && popup.Child is ReferenceCard);
        // The Edit notes button is looked for only inside the popup's card.
        Press(popup.Child!, L10n.T("Edit notes"));
        Assert.Equal("Mara", (await Named<TextBox>(window, "IndexName")).Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CtrlIMakesTheSelectionItalic()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, editor) = await OpenChapterAsync(temp);
        editor.Document.Insert(0, "a word here");
        editor.Select(2, 4);
        Keys(window, PhysicalKey.I, RawInputModifiers.Control);
        await Until(() => editor.Text == "a *word* here");
        window.Close();
    }

    [AvaloniaFact]
    public async Task EscapeLeavesPulseForTheDesk()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, _) = await OpenChapterAsync(temp);
        // Ctrl+Shift+U brings up the Pulse view.
        Keys(window, PhysicalKey.U, RawInputModifiers.Control | RawInputModifiers.Shift);
        var pulse = window.FindControl<PulseView>("Pulse")!;
        await Until(() => pulse.IsEffectivelyVisible);
        Keys(window, PhysicalKey.Escape);
        // Escape must hide Pulse, leave no owned window open and show the desk grid again.
        await Until(() => !pulse.IsVisible && window.OwnedWindows.Count == 0 && window.FindControl<Control>("DeskGrid")!.IsVisible);
        window.Close();
    }

    [AvaloniaTheory]
    [InlineData("IndexCharactersButton", "character")]
    [InlineData("IndexLoreButton", "lore")]
    public async Task AddsAnEntryInTheBookIndex(string tab, string type)
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, _) = await OpenChapterAsync(temp);
        Keys(window, PhysicalKey.P, RawInputModifiers.Control | RawInputModifiers.Shift);
        // The Characters command opens the book index; the tab button picks which list gets the
        // new entry, and the saved entry's type is checked against that choice.
        await AnswerAsync(window, L10n.T("Run command"), L10n.T("Characters"));
        Press(await Named<Button>(window, tab));
        Press(await Named<Button>(window, "IndexAddButton"));
        (await Named<TextBox>(window, "IndexName")).Text = "Mara";
        Press(await Named<Button>(window, "IndexSaveButton"));
        await Until(() => desk.BibleEntries.Any(e => e.Title == "Mara" && e.EntryType == type));
        window.Close();
    }

    static async Task<(MainWindow Window, DeskViewModel Desk, LocalSeries Series)> SeriesShelfAsync(TempLibrary temp)
    {
        // The series and its book are created through the library before the app starts, and then
        // the handle is disposed.
        var series = await temp.Library.CreateSeriesAsync("Saga");
        await temp.Library.CreateSeriesBookAsync(series.Id, "Volume One");
        await temp.Library.DisposeAsync();
        var (window, desk) = Start(temp.Root, "--library", temp.Folder);
        // The series title button becomes visible on the shelf once the library holding a series
        // is listed.
        await Until(() => desk.HasLibrary && !desk.Busy && window.GetVisualDescendants().OfType<Button>().Any(b => b.Name == "SeriesTitleButton" && b.IsVisible));
        return (window, desk, series);
    }

    [AvaloniaFact]
    public async Task OpensTheSeriesWorkspace()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, series) = await SeriesShelfAsync(temp);
        Press(await Named<Button>(window, "SeriesTitleButton"));
        var workspace = window.FindControl<SeriesWorkspaceView>("SeriesWorkspace")!;
        await Until(() => workspace.IsVisible && workspace.SeriesId == series.Id && !desk.Busy);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SavesSeriesAiGuidance()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, series) = await SeriesShelfAsync(temp);
        Choose(await Named<Button>(window, "ShelfMenuButton"), "series-ai-guidance-action");
        await Until(() => window.OwnedWindows.Count > 0);
        // The guidance job opens a window owned by the main one, and the lookups below are scoped
        // to that window.
        var report = window.OwnedWindows[^1];
        (await Named<TextBox>(window, "SeriesGuidanceText", report)).Text = "Keep it terse.";
        Press(await Named<Button>(window, "SaveGuidanceButton", report));
        // The status line reading the translated "Saved" marks the save; the stored guidance is
        // then read back from the library itself.
        await Until(() => (report.GetVisualDescendants().OfType<TextBlock>().First(t => t.Name == "GuidanceStatus").Text) == L10n.T("Saved"));
        var saved = await ((ILocalSeriesGuidanceLibrary)desk.Library!).GetSeriesGuidanceAsync(series.Id);
        Assert.Equal("Keep it terse.", saved?.Text);
        window.Close();
    }

    static async Task<(MainWindow Window, SettingsView Settings)> SettingsAsync(TempLibrary temp, int section)
    {
        var (window, _, _) = await OpenChapterAsync(temp);
        Keys(window, PhysicalKey.Comma, RawInputModifiers.Control);
        var settings = window.FindControl<SettingsView>("Settings")!;
        await Until(() => settings.IsVisible);
        // Sections are chosen by index: the tests use 0 for appearance and language, 1 for editor
        // options and 5 for AI preferences.
        settings.FindControl<ListBox>("SectionPicker")!.SelectedIndex = section;
        return (window, settings);
    }

    [AvaloniaFact]
    public async Task SavesAiGuidanceInSettings()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, settings) = await SettingsAsync(temp, 5);
        settings.FindControl<TextBox>("AiPreferencesText")!.Text = "Prefer British spelling.";
        Press(settings.FindControl<Button>("SaveAiPreferencesButton")!);
        await Until(() => settings.FindControl<TextBlock>("AiPreferencesStatus")!.Text == L10n.T("Preferences saved on this computer."));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ChoosesTheAppearance()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, settings) = await SettingsAsync(temp, 0);
        // The theme is set on the shared Application, so it is put back to System afterwards for
        // the tests that follow.
        settings.FindControl<ComboBox>("AppearancePicker")!.SelectedItem = DeskAppearance.Dark;
        await Until(() => Application.Current!.RequestedThemeVariant == ThemeVariant.Dark);
        settings.FindControl<ComboBox>("AppearancePicker")!.SelectedItem = DeskAppearance.System;
        window.Close();
    }

    [AvaloniaFact]
    public async Task ChoosesTheLanguage()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, settings) = await SettingsAsync(temp, 0);
        var picker = await Named<ComboBox>(window, "LanguageChoice", settings);
        try
        {
            // The language choice outlives this window, so the finally block restores English even
            // when the wait fails, and later tests do not start in French.
            picker.SelectedItem = TranslationCatalog.Languages.Single(l => l.Code == "fr");
            // Choosing the code "fr" is expected to set the culture to fr-FR.
            await Until(() => L10n.Current.Culture.Name == "fr-FR");
        }
        finally { L10n.Current.Select("en"); }
        window.Close();
    }

    [AvaloniaFact]
    public async Task EditorOptionsToggleTheFormattingBar()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, settings) = await SettingsAsync(temp, 1);
        var bar = window.FindControl<Control>("FormattingBar")!;
        var choice = await Named<CheckBox>(window, "FormattingBarChoice", settings);
        var shown = choice.IsChecked == true;
        // The box is flipped from whatever it showed and Escape is pressed; the bar's visibility
        // must then differ from its starting state.
        choice.IsChecked = !shown;
        Keys(window, PhysicalKey.Escape);
        await Until(() => bar.IsVisible != shown);
        window.Close();
    }
}

/// <summary>The system file dialogs of one window, answered with the path a test chose.</summary>
public class Picker : DispatchProxy
{
    /// <summary>
    /// Each proxy carries the one path it answers with, set right after the proxy is created.
    /// </summary>
    string path = "";

    /// <summary>
    /// The window's private _storageProvider field is overwritten through reflection, so dialogs
    /// that use that window's storage provider reach the proxy instead.
    /// </summary>
    public static void Answer(TopLevel window, string path) =>
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, Create<IStorageProvider>(path));

    static T Create<T>(string path) where T : class
    {
        // DispatchProxy.Create builds an object that implements T and sends its calls to Invoke;
        // the same path is copied into each proxy, so any returned file or folder reports the path
        // the provider was given.
        var proxy = Create<T, Picker>();
        ((Picker)(object)proxy).path = path;
        return proxy;
    }

    /// <summary>
    /// Calls are routed by member name: the pickers return one item for the chosen path, Path and
    /// Name come from that path, and OpenReadAsync opens the file for reading. Any other member
    /// throws NotSupportedException, so a job that calls one fails the test. new Uri(path) needs an
    /// absolute path.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Create<IStorageFolder>(path)]),
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Create<IStorageFile>(path)]),
        "SaveFilePickerAsync" => Task.FromResult(Create<IStorageFile>(path)),
        "get_Path" => new Uri(path),
        "get_Name" => Path.GetFileName(path),
        "OpenReadAsync" => Task.FromResult<Stream>(File.OpenRead(path)),
        "Dispose" => null,
        _ => throw new NotSupportedException(method.Name)
    };
}
