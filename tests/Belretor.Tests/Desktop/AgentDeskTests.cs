using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Belretor.Core.Library;
using Belretor.Desktop;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Continuity;
using Belretor.Desktop.Localization;
using Belretor.Desktop.ViewModels;
using Belretor.Desktop.Views;
using Belretor.Tests.Persistence;
using Xunit;
using static Belretor.Tests.Desktop.DeskJobTests;
using static Belretor.Tests.Desktop.ShellTests;

namespace Belretor.Tests.Desktop;

/// <summary>
/// The AI jobs as the author starts them in MainWindow, with the stand-in agent chosen in Settings as the Codex tool.
/// </summary>
[Collection("MainWindow")]
public sealed class AgentDeskTests
{
    const string Text = "Mara walked to the gate at dawn. She said nothing about Tomas. Later that night, Mara rode from Velmoor with Tomas.";

    // The writing desk on a chapter holding Text, with Settings → AI agents pointing Codex (preferred) and Cursor at the
    // stand-in; each tool's calls are logged in <tool>.log.
    static async Task<(MainWindow Window, DeskViewModel Desk, TextEditor Editor)> OpenAsync(TempLibrary temp)
    {
        // Preferences are kept in the temp library's root, so each test starts from its own file.
        var agents = new AgentPreferences(Path.Combine(temp.Root, "desktop-agents.json"));
        foreach (var (id, tool) in new[] { ("codex", "codex"), ("cursor", "cursor-agent") })
        {
            var path = Path.Combine(temp.Root, tool);
            // The script points CODEX_HOME into the temp root and appends its arguments to
            // <tool>.log. It then replaces itself with StandInAgent from the test output folder,
            // passing --as and the tool name before the original arguments.
            File.WriteAllText(path, $"#!/bin/sh\nexport CODEX_HOME='{temp.Root}/codex-home'\necho \"$*\" >> '{path}.log'\nexec '{AppContext.BaseDirectory}StandInAgent' --as {tool} \"$@\"\n");
            // Owner read, write and execute let the script be launched; SetUnixFileMode is
            // supported only on Unix.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            agents.SetPath(id, path);
        }
        agents.SetPreferred("codex");
        var opened = await OpenChapterAsync(temp, Text, agents);
        // Continuity search gets a model folder inside the temp root and no saved semantic-search
        // preference.
        opened.Window.ConfigureContinuitySearch(new LocalEmbeddingModelManager(Path.Combine(temp.Root, "models")), new LocalSemanticSearchPreferences(null));
        return opened;
    }

    // The stand-in is a separate program started for each check and run: give it a minute on a busy machine.
    static Task AgentUntil(Func<bool> done) => Until(done, 6000);

    // The quotes of the timeline events staged for the author's approval, in order.
    static async Task<IEnumerable<string>> PendingEventQuotesAsync(DeskViewModel desk) =>
        (await ((ILocalContinuityLibrary)desk.Library!).ListContinuityProposalsAsync(desk.Book!.SeriesId))
            .Where(p => p.Kind == "timeline-event" && p.State == "pending").Select(p => p.Quote).Order();

    static async Task CommandAsync(MainWindow window, string command)
    {
        // Ctrl+Shift+P brings up the Run command prompt, which is answered with the localised
        // command name.
        Keys(window, PhysicalKey.P, RawInputModifiers.Control | RawInputModifiers.Shift);
        await AnswerAsync(window, L10n.T("Run command"), L10n.T(command));
    }

    /// <summary>
    /// Searches the main window and every window it owns, keeping only controls that are
    /// effectively visible.
    /// </summary>
    static IEnumerable<Control> Shown(MainWindow window) =>
        new[] { window }.Concat(window.OwnedWindows).SelectMany(w => w.GetVisualDescendants()).OfType<Control>().Where(c => c.IsEffectivelyVisible);

    /// <summary>
    /// Matches the localised label exactly and needs the button enabled. It returns null until
    /// then, which the polling callers wait out.
    /// </summary>
    static Button? Labelled(MainWindow window, string label) =>
        Shown(window).OfType<Button>().FirstOrDefault(b => b.Content as string == L10n.T(label) && b.IsEffectivelyEnabled);

    /// <summary>
    /// A substring match, so a quote inside a longer message still counts.
    /// </summary>
    static bool Says(MainWindow window, string text) => Shown(window).OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true);

    // The chat's composer, once the chat holds its scope: type the request, then Send.
    static async Task AskAsync(MainWindow window, string question)
    {
        var chat = await Named<SelectionChatView>(window, "SelectionChat");
        TextBox? composer = null;
        // The composer is captured inside the condition, so after the wait it holds the text box
        // found on the passing check.
        await AgentUntil(() => chat.HasScope && (composer = chat.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.PlaceholderText == L10n.T("Message Belretor…"))) is not null);
        composer!.Text = question;
        await SendAsync(chat);
    }

    static async Task SendAsync(SelectionChatView chat)
    {
        Button? send = null;
        // Waits until Send is enabled, not just present.
        await AgentUntil(() => (send = chat.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == L10n.T("Send") && b.IsEnabled)) is not null);
        Press(send!);
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AnAiEditOfTheSelectionChangesTheChapterOnlyWhenApplied(bool apply)
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, editor) = await OpenAsync(temp);
        // Characters 0 to 32 are exactly the first sentence, "Mara walked to the gate at dawn."
        editor.Select(0, 32);
        await CommandAsync(window, "Ask Belretor");
        await AskAsync(window, "Rewrite this passage to improve it.");
        await AgentUntil(() => Labelled(window, "Apply to selected passage") is not null);

        Press(Labelled(window, apply ? "Apply to selected passage" : "Deny")!);
        await AgentUntil(() => Says(window, L10n.T(apply ? "Approved" : "Denied")) && !desk.Busy);

        // Applying swaps walked for strode; denying leaves the text as it was.
        Assert.Equal(apply ? Text.Replace("walked", "strode") : Text, editor.Text);
        // Either way, the chapter file on disk must end up matching the editor.
        await AgentUntil(() => ChapterFile(temp) == editor.Text);
        window.Close();
    }

    // Review (Ctrl+Shift+R), then "Review this book" in its view.
    static async Task ReviewAsync(MainWindow window)
    {
        // Ctrl+Shift+R opens the Review view.
        Keys(window, PhysicalKey.R, RawInputModifiers.Control | RawInputModifiers.Shift);
        await AgentUntil(() => Labelled(window, "Review this book") is not null);
        Press(Labelled(window, "Review this book")!);
        // The Longest sentence finding shows that the review has been shown.
        await AgentUntil(() => Says(window, "Longest sentence"));
    }

    [AvaloniaFact]
    public async Task ReviewingTheBookFromItsViewListsTheFindingsWithTheirEvidence()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, _) = await OpenAsync(temp);

        await ReviewAsync(window);

        // The third sentence, the longest of the three, appears quoted as evidence.
        Assert.True(Says(window, "“Later that night, Mara rode from Velmoor with Tomas.”"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task DiscussingAReviewFindingTakesItToTheChat()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, _) = await OpenAsync(temp);
        await ReviewAsync(window);

        Press(Labelled(window, "Discuss")!);
        // Send is pressed without typing anything; Discuss has already given the chat something to
        // send.
        await SendAsync(await Named<SelectionChatView>(window, "SelectionChat"));

        await AgentUntil(() => Says(window, "“One” opens: “Mara walked to the gate at dawn.”"));
        window.Close();
    }

    // With the Chat pane closed, "Extract Character…" opens it on the selection and the request stays an extraction;
    // a suggestion approved in the chat joins the desk's references at once.
    [AvaloniaFact]
    public async Task ExtractCharacterWithTheChatClosedStagesTheCharactersAsSuggestions()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, editor) = await OpenAsync(temp);
        // The chat pane is closed before the command runs.
        Assert.DoesNotContain(Shown(window), c => c is SelectionChatView);
        editor.SelectAll();
        await CommandAsync(window, "Extract Character…");
        await SendAsync(await Named<SelectionChatView>(window, "SelectionChat"));

        await AgentUntil(() => Says(window, "I found 2 character reference(s)"));
        // Exactly one agent turn is stored, and it keeps the extract-character action.
        var turn = (await ((ILocalAgentLibrary)desk.Library!).ListAgentTurnsAsync(desk.Book!.Id)).Single();
        Assert.Equal("extract-character", turn.Action);
        Assert.Equal(["Mara", "Tomas"], turn.Proposals.Where(p => p.EntryType == "character").Select(p => p.Title).Order());

        // Approving a suggestion in the chat reaches the desk's references, which the Index and the highlights read.
        Shown(window).OfType<TextBlock>().First(t => t.Text == L10n.T("Review")).FindAncestorOfType<Expander>()!.IsExpanded = true;
        // Approve appears once the chat's Review expander, opened just above, is showing.
        await AgentUntil(() => Labelled(window, "Approve") is not null);
        Press(Labelled(window, "Approve")!);
        await AgentUntil(() => desk.BibleEntries.Count == 1);
        // Either character may be approved first, so only membership is checked.
        Assert.Contains(desk.BibleEntries.Single().Title, new[] { "Mara", "Tomas" });
        window.Close();
    }

    // Settings → AI agents → "Use" on Cursor's card: the chat it opens runs Cursor, no longer the preferred Codex.
    [AvaloniaFact]
    public async Task AfterUseOnAnotherAgentsCardTheChatRunsThatAgent()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, _) = await OpenAsync(temp);
        // Ctrl+Comma opens Settings; the next line selects its fifth section.
        Keys(window, PhysicalKey.Comma, RawInputModifiers.Control);
        (await Named<ListBox>(window, "SectionPicker")).SelectedIndex = 4;
        Button? use = null;
        // The enabled Use button inside the card whose harness id is cursor.
        await AgentUntil(() => (use = Shown(window).OfType<Button>().FirstOrDefault(b => b.Name == "UseButton" && b.IsEnabled
            && b.FindAncestorOfType<AgentCard>()?.Harness.Id == "cursor")) is not null);

        Press(use!);
        await AskAsync(window, "What happens at the gate?");

        await AgentUntil(() => Says(window, "it opens “Mara walked to the gate at dawn.”"));
        // Cursor's script logged a call whose arguments begin with -p, so the chat went to Cursor.
        Assert.Contains(File.ReadAllLines(Path.Combine(temp.Root, "cursor-agent.log")), l => l.StartsWith("-p "));
        window.Close();
    }

    // "Ask agent…" opens the chat on the chapter; a whole-book request is confirmed, then runs as a book analysis.
    [AvaloniaFact]
    public async Task AskAgentExtractsTheWholeBooksCharactersAsSuggestions()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, _) = await OpenAsync(temp);
        await CommandAsync(window, "Ask agent…");
        await AskAsync(window, "Extract all the characters from the whole book.");
        // The whole-book request first asks for confirmation.
        await AgentUntil(() => Says(window, L10n.T("Extract characters from the whole book?")));

        Press(Labelled(window, "Use this book")!);

        await AgentUntil(() => Says(window, "Book analysis: complete"));
        var pending = await ((ILocalContinuityLibrary)desk.Library!).ListContinuityProposalsAsync(desk.Book!.SeriesId);
        // Both characters wait as pending proposals in the series' continuity.
        Assert.Equal(["Mara", "Tomas"], pending.Where(p => p.Kind == "character" && p.State == "pending").Select(p => p.Title).Order());
        window.Close();
    }

    [AvaloniaFact]
    public async Task AQuestionAboutTheTimelineStagesItsEventsForApproval()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, _) = await OpenAsync(temp);
        await CommandAsync(window, "Timeline");
        (await Named<TextBox>(window, "ContinuityQuestion")).Text = "When does Mara leave? Extract the timeline events.";
        var send = await Named<Button>(window, "ContinuitySendButton");
        await AgentUntil(() => send.IsEnabled);

        Press(send);

        // The agent's reply text block is looked for in owned windows as well as the main one.
        await AgentUntil(() => !string.IsNullOrEmpty(window.OwnedWindows.Concat([window]).SelectMany(w => w.GetVisualDescendants()).OfType<TextBlock>().First(t => t.Name == "ContinuityAgentReply").Text));
        // Both quotes are pending and are compared in sorted order, so the Later sentence comes
        // first.
        Assert.Equal(["Later that night, Mara rode from Velmoor with Tomas.", "Mara walked to the gate at dawn."], await PendingEventQuotesAsync(desk));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SuggestingATimelineFromChosenNovelsStagesItsEventsForApproval()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, _) = await OpenAsync(temp);
        await CommandAsync(window, "Timeline");
        var view = await Named<ContinuityView>(window, "Continuity");

        Press(await Named<Button>(window, "SuggestTimelineButton"));
        // The choice is made in the most recently added owned window.
        await AnswerAsync(window.OwnedWindows[^1], L10n.T("Suggest from novels…"));

        await AgentUntil(() => view.AnalysisStatus.EndsWith(L10n.T("complete")));
        Assert.Equal(["Later that night, Mara rode from Velmoor with Tomas.", "Mara walked to the gate at dawn."], await PendingEventQuotesAsync(desk));
        window.Close();
    }

    // Once the timeline has been shown and closed, a Pulse run still ends with its own result.
    [AvaloniaFact]
    public async Task PulseRunsTheAgentsInterpretationAfterTheTimelineWasClosed()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, _) = await OpenAsync(temp);
        await CommandAsync(window, "Timeline");
        await Named<TextBox>(window, "ContinuityQuestion");
        // The timeline is opened and closed before Pulse runs, which is the case this test covers.
        Press(await Named<Button>(window, "ReportCloseButton"));
        await AgentUntil(() => !Shown(window).Any(c => c.Name == "ContinuityQuestion"));
        // Ctrl+Shift+U opens Pulse; the next line expands its interpretation section.
        Keys(window, PhysicalKey.U, RawInputModifiers.Control | RawInputModifiers.Shift);
        (await Named<Expander>(window, "PulseInterpretationDisclosure")).IsExpanded = true;
        Button? analyse = null;
        await AgentUntil(() => (analyse = Shown(window).OfType<Button>().FirstOrDefault(b => b.Name == "PulseAnalyseButton")) is not null);

        Press(analyse!);

        var status = await Named<TextBlock>(window, "PulseStatus");
        await AgentUntil(() => status.Text?.EndsWith(L10n.T("complete")) == true);
        // One reading point per sentence of Text.
        Assert.True(Says(window, "3 reading point(s) over 3 sentences."));
        window.Close();
    }
}
