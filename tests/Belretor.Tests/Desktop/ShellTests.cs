/*
 * Runs the real App and MainWindow on Avalonia's headless platform. The assembly attribute makes
 * BuildAvaloniaApp the app that every Avalonia test in this assembly runs under. Start builds
 * MainWindow with preferences created from null, except the reports file and installs folder,
 * which are placed under the test root. OpenChapterAsync goes from a freshly written library to a
 * focused editor on its first chapter. Window tests send key chords with KeyPressQwerty and poll
 * with Until. The later plain tests call DeskCommands, ReturnBreakGesture and ManuscriptFormat
 * without any window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Belretor.Core.Library;
using Belretor.Desktop;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Appearance;
using Belretor.Desktop.Diagnostics;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Licensing;
using Belretor.Desktop.Setup;
using Belretor.Desktop.Spelling;
using Belretor.Desktop.ViewModels;
using Belretor.Tests.Persistence;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Belretor.Tests.Desktop.ShellTests))]

namespace Belretor.Tests.Desktop;

/// <summary>The desktop's own jobs, through the real App (App.axaml) and MainWindow on the headless platform.</summary>
[Collection("MainWindow")] // one at a time: headless windows share the keyboard focus
public sealed class ShellTests
{
    /// <summary>
    /// Uses the headless platform with default options in place of a real windowing system.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Polls up to tries times, 1500 by default, running UI jobs and waiting 10 ms each time, then
    /// asserts so a timeout fails the test.
    /// </summary>
    internal static async Task Until(Func<bool> done, int tries = 1500)
    {
        for (var i = 0; i < tries && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Assert.True(done());
    }

    // A window with its preferences kept in the test's folder, as `Belretor.Desktop [args]` opens it.
    internal static (MainWindow Window, DeskViewModel Desk) Start(string root, params string[] args) => Start(root, new(null), args);

    /// <summary>
    /// Overload that adds AgentPreferences created from null.
    /// </summary>
    internal static (MainWindow Window, DeskViewModel Desk) Start(string root, WorkspacePreferences workspace, params string[] args)
        => Start(root, workspace, new AgentPreferences(null), args);

    internal static (MainWindow Window, DeskViewModel Desk) Start(string root, WorkspacePreferences workspace, AgentPreferences agents, params string[] args)
    {
        var desk = new DeskViewModel();
        // Only the reports file and the installs folder are given paths, both inside the test's
        // root.
        var window = new MainWindow(args, desk, new AppearancePreferences(null), new IntroductionPreferences(null),
            new EditorPreferences(null), workspace, agents, new SpellingWords(null),
            new ReportingPreferences(Path.Combine(root, "reports.json")), Path.Combine(root, "installs"));
        window.Show();
        return (window, desk);
    }

    // --library <folder>, then the book's jacket on the bookshelf: the writing desk on its first chapter.
    internal static async Task<(MainWindow Window, DeskViewModel Desk, TextEditor Editor)> OpenChapterAsync(TempLibrary temp,
        string body = "", AgentPreferences? agents = null)
    {
        // The chapter is written first, then the library is disposed before the window opens the
        // same folder through --library.
        await temp.ChapterAsync(body);
        await temp.Library.DisposeAsync();
        var (window, desk) = Start(temp.Root, new(null), agents ?? new(null), "--library", temp.Folder);
        // The jacket button exists only after the library has loaded into the bookshelf, so the
        // wait checks all three conditions.
        await Until(() => desk.HasLibrary && !desk.Busy && FindJacket(window) is not null);
        FindJacket(window)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => desk.HasChapter && !desk.Busy && window.FindControl<Control>("DeskGrid")!.IsVisible);
        var editor = window.FindControl<TextEditor>("Editor")!;
        // Focus on the editor lets the key presses that tests send reach it.
        editor.Focus();
        return (window, desk, editor);
    }

    /// <summary>
    /// A jacket is the button whose Tag is the LocalBook titled Book, the title these tests look
    /// for.
    /// </summary>
    internal static Button? FindJacket(Window window) =>
        window.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Tag is LocalBook { Title: "Book" });

    /// <summary>
    /// Single fails unless the library folder holds exactly one Markdown file, the one chapter
    /// these tests write.
    /// </summary>
    internal static string ChapterFile(TempLibrary temp) =>
        File.ReadAllText(Directory.GetFiles(temp.Folder, "*.md", SearchOption.AllDirectories).Single());

    [AvaloniaFact]
    public async Task FirstRunShowsTheIntroduction()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _) = Start(temp.Root);
        await Until(() => window.FindControl<Control>("Introduction")!.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ResumesTheLastWorkspace()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync("Where I left off.");
        await temp.Library.DisposeAsync();
        var workspace = new WorkspacePreferences(null);
        // The saved location names the library, book and chapter, so the window reopens that
        // chapter without any clicks.
        workspace.Save(new WorkspaceLocation(temp.Folder, chapter.BookId, chapter.Id));
        var (window, desk) = Start(temp.Root, workspace);
        await Until(() => desk.Session?.Current?.Id == chapter.Id && !desk.Busy);
        Assert.Equal("Where I left off.", window.FindControl<TextEditor>("Editor")!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task BoldFormatsTheSelection()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, editor) = await OpenChapterAsync(temp);
        editor.Document.Insert(0, "a word here");
        // Offset 2, length 4 selects "word" in "a word here".
        editor.Select(2, 4);
        window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.Control);
        await Until(() => editor.Text == "a **word** here");
        window.Close();
    }

    [AvaloniaFact]
    public async Task WritesAndSavesARevision()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, editor) = await OpenChapterAsync(temp);
        editor.Document.Insert(0, "It was a dark night.");
        // Ctrl+S saves, and a new entry in Revisions shows the save has gone through before the
        // file is read.
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        await Until(() => desk.Revisions.Count > 0 && !desk.Busy);
        Assert.Contains("dark night", ChapterFile(temp));
        window.Close();
    }

    [AvaloniaFact]
    public async Task MovesTheSelectionToTheBench()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, editor) = await OpenChapterAsync(temp);
        editor.Document.Insert(0, "Keep this. Move this.");
        // "Keep this. " is 11 characters, so offset 11, length 10 selects "Move this.".
        editor.Select(11, 10);
        window.KeyPressQwerty(PhysicalKey.D, RawInputModifiers.Control | RawInputModifiers.Shift);
        await Until(() => desk.SavedPassages.Count == 1 && !desk.Busy);
        Assert.Equal("Keep this. ", editor.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task QuittingFlushesTheChapter()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, editor) = await OpenChapterAsync(temp);
        editor.Document.Insert(0, "Unsaved words.");
        // Closing without saving must still write the editor text to the chapter file.
        window.Close();
        await Until(() => !window.IsVisible);
        Assert.Contains("Unsaved words.", ChapterFile(temp));
    }

    [AvaloniaFact]
    public async Task OpensSettingsAndReturnsOnEscape()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, _) = await OpenChapterAsync(temp);
        var settings = window.FindControl<Control>("Settings")!;
        // Ctrl+Comma opens Settings, and Escape must hide it and show DeskGrid again.
        window.KeyPressQwerty(PhysicalKey.Comma, RawInputModifiers.Control);
        await Until(() => settings.IsVisible);
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        await Until(() => !settings.IsVisible && window.FindControl<Control>("DeskGrid")!.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void AboutListsTheShippedLicences()
    {
        var avalonia = ThirdPartyLicences.Components.Single(c => c.Name == "Avalonia");
        Assert.Contains("Permission is hereby granted", ThirdPartyLicences.TextFor(avalonia));
    }

    [Theory]
    [InlineData(false, KeyModifiers.Control | KeyModifiers.Shift)]
    [InlineData(true, KeyModifiers.Meta | KeyModifiers.Shift)]
    public void ShortcutsUseThePlatformModifier(bool mac, KeyModifiers modifiers)
    {
        // D with Shift and the platform modifier, Meta on macOS and Control elsewhere, maps to
        // MoveSavedPassage. Alt with Shift matches nothing on either platform.
        Assert.Equal(DeskAction.MoveSavedPassage, DeskCommands.Match(Key.D, modifiers, mac)?.Action);
        Assert.Null(DeskCommands.Match(Key.D, KeyModifiers.Alt | KeyModifiers.Shift, mac));
    }

    [Fact]
    public void ReturnTwiceMakesASceneBreakAndAThirdTimeAChapter()
    {
        var gesture = new ReturnBreakGesture();
        // The first Return at offset 1 of "Ab" gives no edit; Release then reports "A\nb" with the
        // caret at 2.
        Assert.Null(gesture.Press("Ab", 1, false));
        gesture.Release("A\nb", 2, false);
        var scene = gesture.Press("A\nb", 2, false);
        // The second Return replaces the newline at offset 1, length 1, with the scene divider, so
        // the body becomes "A", the divider, then "b".
        Assert.Equal(new ReturnBreakEdit(1, 1, "\n\n* * *\n\n", false), scene);
        var body = "A" + scene!.Divider + "b";
        gesture.Release(body, 1 + scene.Divider.Length, false);
        // A third Return with the caret just after the divider is reported as a chapter break.
        Assert.True(gesture.Press(body, 1 + scene.Divider.Length, false)?.IsChapter);
    }

    [Fact]
    public void RemovingASceneBreakKeepsTheParagraphsOnEitherSide()
    {
        var text = "One.\n\n* * *\n\nTwo.";
        // Offset 7 falls inside the "* * *" line, so the SceneBreak mark with length 0 removes the
        // break and leaves one blank line between the paragraphs.
        Assert.Equal("One.\n\nTwo.", ManuscriptFormat.Apply(text, 7, 0, ManuscriptMark.SceneBreak).ApplyTo(text));
    }

    /// <summary>
    /// In the second case, offset 4, length 4 is "word" inside the asterisks, so applying Bold
    /// unwraps it.
    /// </summary>
    [Theory]
    [InlineData("a word here", 2, 4, "a **word** here")]
    [InlineData("a **word** here", 4, 4, "a word here")]
    public void BoldWrapsAndUnwraps(string text, int start, int length, string expected) =>
        Assert.Equal(expected, ManuscriptFormat.Apply(text, start, length, ManuscriptMark.Bold).ApplyTo(text));
}
