using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Continuity;
using Belretor.Tests.Persistence;
using Xunit;

namespace Belretor.Tests.Agents;

/// <summary>
/// The AI jobs through the desktop's runners, broker and MCP server, with the stand-in agent (built into this folder)
/// as a `codex` command written into the test's own folder.
/// </summary>
public sealed class AgentJobTests : IAsyncDisposable
{
    /// <summary>
    /// Three sentences of 7, 5 and 9 words (21 in all). Mara and Tomas are each named twice,
    /// Velmoor follows "from" so it counts as a place rather than a name, and "dawn" and "night"
    /// are the only time words, so two sentences carry dated events.
    /// </summary>
    const string Text = "Mara walked to the gate at dawn. She said nothing about Tomas. Later that night, Mara rode from Velmoor with Tomas.";
    static readonly AgentHarness Codex = AgentHarness.All.Single(h => h.Id == "codex");
    /// <summary>
    /// A field initialiser cannot await, so the library is created by blocking here; DisposeAsync
    /// removes it after each test.
    /// </summary>
    readonly TempLibrary temp = TempLibrary.CreateAsync().GetAwaiter().GetResult();
    CancellationToken Ct => TestContext.Current.CancellationToken;

    // A `codex` command: these lines, then the stand-in under that name with the command's arguments.
    string Agent(string lines = "")
    {
        // Each call gets its own Guid-named bin folder, so two scripts made in one test (as in the
        // plain-text test) never overwrite each other.
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(temp.Root, "bin-" + Guid.NewGuid().ToString("N"))).FullName, "codex");
        File.WriteAllText(path, $"#!/bin/sh\nexport CODEX_HOME='{temp.Root}/codex'\n{lines}\nexec '{AppContext.BaseDirectory}StandInAgent' --as codex \"$@\"\n");
        // Without the execute bit the services could not start the script; this call is Unix-only.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    // Chat about a selection (or an Extract action on it), run as the selection chat joins it.
    async Task<(LocalPassageContext Context, AgentReply Reply)> AskAsync(string action, string question, string agent)
    {
        var chapter = await temp.ChapterAsync(Text);
        var context = new LocalPassageContext(temp.Library.Info.Id, chapter.SeriesId, chapter.BookId, chapter.Id, "One", Text, 0, Text.Length);
        await using var search = new ContinuitySearchRuntime(temp.Library,
            new LocalEmbeddingModelManager(Path.Combine(temp.Root, "models")), new LocalSemanticSearchPreferences(null));
        // The search runtime is initialised before its Search is handed to the runner.
        await search.InitialiseAsync(Ct);
        var runner = new ContinuityWritingRunService(temp.Library, temp.Library) { Search = search.Search };
        return (context, await runner.RunAsync(Codex, agent, SelectionRequests.Build(context, action, question, [], []), Ct));
    }

    // Pulse or Timeline over the whole book, as the Continuity and Pulse views start it.
    async Task<ContinuityAnalysisService> AnalysisAsync(string agent)
    {
        await temp.ChapterAsync(Text);
        return new ContinuityAnalysisService(temp.Library, temp.Library, new ContinuityAgentAnalysisAdapter(Codex, agent));
    }

    async Task<LocalBook> BookAsync() => (await temp.Library.ListBooksAsync(Ct)).Single();

    async Task<IReadOnlyList<LocalContinuityProposal>> ProposalsAsync()
        => await temp.Library.ListContinuityProposalsAsync((await BookAsync()).SeriesId, Ct);

    [Fact]
    public async Task Connecting_an_agent_detects_it_signs_in_and_lists_its_models()
    {
        var agent = Agent("export STANDIN_AGENT_SIGNED_OUT=1");
        var setup = new AgentSetupService();

        var before = await setup.DetectAsync(Codex, agent, Ct);
        var signIn = await setup.SignInAsync(Codex, agent, Ct);
        var after = await setup.DetectAsync(Codex, agent, Ct);
        var models = await new AgentModelService(Path.Combine(temp.Root, "codex")).ListAsync(Codex, agent, Ct);

        // STANDIN_AGENT_SIGNED_OUT=1 with no marker file yet, so the first detection reports
        // signed out.
        Assert.Equal((agent, AgentAccountState.SignedOut), (before.Path, before.Account));
        // Sign-in writes the marker file under CODEX_HOME, which is why the second detection sees
        // a signed-in account.
        Assert.Equal((true, "Signed in to Codex.", AgentAccountState.SignedIn), (signIn.Completed, signIn.Message.ToString(), after.Account));
        Assert.Contains(models, m => m.Id == "gpt-standin");
    }

    [Fact]
    public async Task Asking_about_a_selection_reads_it_through_the_tools_and_stages_the_character_as_pending()
    {
        var (_, reply) = await AskAsync("ask", "Who is this? Add her as a character.", Agent());

        var proposal = Assert.Single(await ProposalsAsync());
        Assert.Contains("I read the selected passage (21 words, 3 sentences)", reply.Reply);
        Assert.Contains("I staged “Mara” as a character proposal", reply.Reply);
        Assert.Equal(("character", "Mara", "pending", "Mara walked to the gate at dawn."), (proposal.Kind, proposal.Title, proposal.State, proposal.Quote));
    }

    [Fact]
    public async Task Extracting_characters_from_a_selection_gives_pending_reference_proposals()
    {
        var (context, reply) = await AskAsync("extract-character", "Extract references supported by this passage.", Agent());

        var proposals = SelectionRequests.Parse(context, "extract-character", reply.References ?? "");

        // Mara comes before Tomas: both are named twice, and the ordering keeps first appearance
        // when counts tie. Each quote is the first sentence containing that name.
        Assert.Equal([("character", "Mara", "pending", "Mara walked to the gate at dawn."), ("character", "Tomas", "pending", "She said nothing about Tomas.")],
            proposals.Select(p => (p.EntryType, p.Title, p.State, p.Quote)));
    }

    [Fact]
    public async Task A_reply_that_is_not_JSON_is_shown_as_said_but_adds_no_references()
    {
        var (_, chat) = await AskAsync("ask", "Who is this? Answer in plain text.", Agent());
        var (context, extraction) = await AskAsync("extract-character", "Extract the characters, in plain text please.", Agent());

        Assert.StartsWith("You asked: “Who is this? Answer in plain text.”", chat.Reply);
        // Two references, Mara and Tomas, which the prose counts but never returns in a form Parse
        // can read.
        Assert.Equal("I found 2 character reference(s) in the selected passage.", extraction.Reply.Trim());
        var error = Assert.Throws<InvalidDataException>(() => SelectionRequests.Parse(context, "extract-character", extraction.References ?? ""));
        Assert.Contains("unreadable reference proposal. Nothing has been added", error.Message);
    }

    [Fact]
    public async Task An_agent_that_is_not_signed_in_sends_the_author_to_sign_in()
    {
        var agent = Agent("export STANDIN_AGENT_SIGNED_OUT=1");

        var detected = await new AgentSetupService().DetectAsync(Codex, agent, Ct);
        // Random ids are enough here, because the run is refused for sign-in before any library
        // data is needed.
        var context = new LocalPassageContext(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "One", Text, 0, 32);
        var error = await Assert.ThrowsAsync<AgentRunException>(() => new AgentRunService().RunAsync(Codex, agent,
            SelectionRequests.Build(context, "ask", "What happens?", [], []), Ct));

        Assert.Equal((AgentAccountState.SignedOut, "Sign in to Codex to use it from Belretor."), (detected.Account, detected.Detail));
        Assert.True(error.NeedsSignIn);
    }

    [Fact]
    public async Task Pulse_interprets_the_book_through_the_tools_into_saved_points()
    {
        var service = await AnalysisAsync(Agent());

        var run = await service.AnalysePulseAsync((await BookAsync()).Id, cancellationToken: Ct);

        Assert.Equal("complete", run.State);
        // Three sentences are sampled, since 3 / 4 rounds to 0 and the step is raised to 1. Their
        // offsets are the words before each sentence: 0, 7 and 7 + 5 = 12.
        Assert.Equal([0, 7, 12], run.Points.Select(p => p.OffsetWords).Order());
    }

    [Fact]
    public async Task Timeline_extraction_stages_the_dated_events_as_pending_proposals()
    {
        var service = await AnalysisAsync(Agent());
        var book = await BookAsync();

        var run = await service.ExtractTimelineAsync(book.SeriesId, [book.Id], cancellationToken: Ct);

        Assert.Equal("complete", run.State);
        // Only the "dawn" and "night" sentences carry time words; ordering by SourceOffset fixes
        // their order.
        Assert.Equal([("timeline-event", "pending", "Mara walked to the gate at dawn."), ("timeline-event", "pending", "Later that night, Mara rode from Velmoor with Tomas.")],
            (await ProposalsAsync()).OrderBy(p => p.SourceOffset).Select(p => (p.Kind, p.State, p.Quote)));
    }

    [Fact]
    public async Task A_refused_capability_fails_the_run_and_stages_nothing()
    {
        // An agent whose Belretor server presents a capability the broker never granted.
        var service = await AnalysisAsync(Agent("""for a do shift; set -- "$@" "$(printf '%s' "$a" | sed 's/CAPABILITY="[0-9A-F]*"/CAPABILITY="FORGED"/')"; done"""));
        var book = await BookAsync();

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => service.ExtractTimelineAsync(book.SeriesId, [book.Id], cancellationToken: Ct));

        Assert.Equal("The agent did not read the complete active passage. Retry is explicit.", error.Message);
        Assert.Equal("failed", (await temp.Library.ListTimelineRunsAsync(book.SeriesId, Ct)).Single().State);
        Assert.Empty(await ProposalsAsync());
    }

    public ValueTask DisposeAsync() => temp.DisposeAsync();
}

/// <summary>
/// PATH and HOME are process-wide, so tests that change them must not run alongside others.
/// </summary>
[CollectionDefinition(nameof(MachinePath), DisableParallelization = true)]
public sealed class MachinePath;

/// <summary>With no agent tool on PATH (nor in ~/.local/bin), Settings says how to connect one.</summary>
[Collection(nameof(MachinePath))]
public sealed class NoAgentTests
{
    [Fact]
    public async Task With_no_agent_on_PATH_settings_says_how_to_connect_one()
    {
        // Saved so the finally block can restore both, even when the assertion fails.
        var (path, home) = (Environment.GetEnvironmentVariable("PATH"), Environment.GetEnvironmentVariable("HOME"));
        var empty = Directory.CreateTempSubdirectory("belretor-no-agent-").FullName;
        try
        {
            Environment.SetEnvironmentVariable("PATH", empty);
            // HOME points at the empty folder too, so no tool under the real home folder can be
            // found.
            Environment.SetEnvironmentVariable("HOME", empty);
            // An empty tool path makes detection search on its own; the expected message shows the
            // first harness is Codex.
            var detected = await new AgentSetupService().DetectAsync(AgentHarness.All[0], "", TestContext.Current.CancellationToken);

            Assert.Equal((null, "Not installed", "Install Codex or choose its tool file, then check again."), (detected.Path, detected.Status, detected.Detail));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.Delete(empty, true);
        }
    }
}
