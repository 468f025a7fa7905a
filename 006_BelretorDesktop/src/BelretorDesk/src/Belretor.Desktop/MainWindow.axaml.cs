/*
 * Answers an Ask Belretor question for one series and continuity area, routes window key presses,
 * and defines a list item template showing a title and its word count. The agent run claims shared
 * continuity owner fields, captures guidance, flushes the desk, resolves an agent connection and
 * gathers the series' books and chapters. It then opens a scoped tool broker session and runs the
 * agent. Replies, stop notices and errors are shown only while the desk still holds the library
 * the request started with.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using L10n = Belretor.Desktop.Localization.L10n;
using Belretor.Desktop.Agents;
using Belretor.Core.Library;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Continuity;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs Ask Belretor through the bounded agent reference tools for one series and area.
    /// </summary>
    public async Task AskContinuityAgentAsync(Guid seriesId, string area, string question)
    {
        // Only one continuity operation may run at a time, and the request is dropped without
        // feedback while one is pending or the desk is busy.
        if (continuityOperation is not null || desk.Busy) return;
        if (desk.Library is not { } requestLibrary || requestLibrary as ILocalContinuityLibrary is not { } continuity) return;
        using CancellationTokenSource run = CancellationTokenSource.CreateLinkedTokenSource(continuityLifetime.Token);
        continuityOperation = run;
        continuityRequestLibrary = continuityStatusLibrary = requestLibrary;
        continuityOwnerArea = area;
        continuityOwnerSeries = seriesId;
        continuityOwnerPulse = false;
        continuityOwnerBook = null;
        // Falls back to the localised "Ask Belretor" label when the series id is not in the desk's
        // list.
        continuityProgressScope = desk.Series.FirstOrDefault(s => s.Id == seriesId)?.Title ?? L10n.T("Ask Belretor");
        try
        {
            AgentGuidanceSnapshot guidance = await SeriesGuidanceSnapshot.CaptureAsync(
                requestLibrary, seriesId, agentPreferences.WritingPreferences, run.Token);
            // The library may have been swapped while guidance was captured, and pending edits are
            // flushed before the agent reads them; either failure returns early, and the finally
            // block still releases the operation.
            if (!ReferenceEquals(requestLibrary, desk.Library) || !await desk.FlushAsync())
                return;
            (AgentHarness Harness, string Command, string Arguments, string Instructions)? connection =
                await ContinuityConnectionAsync(run.Token);
            // A missing connection surfaces as localised progress text through the general catch
            // below.
            if (connection is not var (harness, command, arguments, instructions))
                throw new AgentRunException(L10n.T("An agent is required for this feature."));
            IReadOnlyList<LocalBook> books = await requestLibrary.ListBooksAsync(run.Token);
            LocalBook[] scopedBooks = books
                .Where(b => b.SeriesId == seriesId).OrderBy(b => b.SortOrder).ToArray();
            // Chapter ids follow book sort order, with one chapter listing per book in the series.
            List<Guid> chapterIds = [];
            foreach (LocalBook book in scopedBooks)
                chapterIds.AddRange((await requestLibrary.ListChaptersAsync(book.Id, run.Token)).Select(c => c.Id));
            // "characters" and "lore" each get create, update and reference source proposals; any
            // other area string falls through to the two timeline event tools.
            string[] proposalTools = area == "characters"
                ? ["propose_character_create", "propose_character_update", "propose_reference_source"]
                : area == "lore"
                    ? ["propose_lore_create", "propose_lore_update", "propose_reference_source"]
                    : ["propose_timeline_event_create", "propose_timeline_event_update"];
            // The same list scopes the broker session and is handed to the agent, so every read
            // tool except get_pulse plus the area's proposal tools are available.
            string[] agentTools = [.. ContinuityToolCatalog.ReadTools.Where(t => t != "get_pulse"), .. proposalTools];
            // Semantic search is wired in only when the library implements both knowledge and book
            // analysis interfaces; otherwise the broker gets a null search.
            ContinuitySearchRuntime? semanticSearchRuntime = requestLibrary is ILocalKnowledgeLibrary
                && requestLibrary is ILocalBookAnalysisLibrary ? SearchRuntime(requestLibrary) : null;
            if (semanticSearchRuntime is not null)
                await semanticSearchRuntime.InitialiseAsync(run.Token);
            await using (ContinuityToolBroker broker = new ContinuityToolBroker(requestLibrary, continuity, search: semanticSearchRuntime?.Search))
            using (ContinuityToolSession session = await broker.OpenSessionAsync(new ContinuityRequestScope(
                seriesId, [.. scopedBooks.Select(b => b.Id)], chapterIds, agentTools,
                Guid.NewGuid().ToString("N"), question), run.Token))
            {
                SetContinuityProgress(L10n.T("Belretor is reading your passage… You can keep writing."), true);
                string reply = await new ContinuityAgentRunService().RunSeriesAsync(
                    harness, command, question, session, agentTools, run.Token,
                    guidance.Overall, instructions, guidance.Series);
                // The reply is applied only if the desk still holds the same library and the
                // continuity view still shows this series after reloading; otherwise it is
                // discarded.
                if (ReferenceEquals(requestLibrary, desk.Library))
                {
                    await Continuity.ReloadAsync();
                    if (Continuity.SeriesId == seriesId)
                    {
                        Continuity.SetAgentReply(reply);
                        SetContinuityProgress("");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(requestLibrary, desk.Library))
                SetContinuityProgress(L10n.T("Request stopped. Your draft is unchanged."));
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(requestLibrary, desk.Library))
                SetContinuityProgress(L10n.Error(ex).ToString());
        }
        finally
        {
            // A newer run may already own the shared fields, so they are cleared only when they
            // still point at this run.
            if (ReferenceEquals(continuityOperation, run))
            {
                continuityOperation = null;
                continuityRequestLibrary = null;
            }
            // Restores the standing continuity status text once the run ends on the same library.
            if (ReferenceEquals(requestLibrary, desk.Library))
                SetContinuityProgress(continuityStatusText);
        }
    }

    /// <summary>
    /// Routes a key to spelling undo, to leaving settings on a bare Esc, or to the matching desk command.
    /// </summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        if (TrySpellingUndo(e))
        {
            e.Handled = true;
            return;
        }
        // Esc leaves settings only with no modifiers, while the desk is idle and settings are
        // visible.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && !desk.Busy && Settings.IsVisible)
        {
            e.Handled = true;
            ReturnFromSettings();
            return;
        }
        if (TryResolveShortcut(e, out var action))
            await ExecuteAsync(action);
    }

    /// <summary>A title over its localised word count.</summary>
    private static readonly FuncDataTemplate<object> TitleWordCountTemplate = new((_, _) =>
    {
        // The word count is bound by name to a WordCount property and formatted through the
        // localised converter with the "words" parameter, muted and smaller than the title.
        TextBlock wordCount = new()
        {
            [!TextBlock.TextProperty] = new ReflectionBinding("WordCount")
            {
                Converter = Localization.LocalizedValueConverter.Instance,
                ConverterParameter = "words",
            },
            FontSize = 11,
        };
        wordCount.Classes.Add("muted");
        return new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new ReflectionBinding("Title"),
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 19,
                },
                wordCount,
            },
        };
    });
}
