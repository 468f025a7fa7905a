/*
 * Hosts an agent chat about a selected manuscript passage, holding the library, scope,
 * conversation history and stored continuity proposals that the view shows. Async reads capture
 * the generation counter, and sometimes the library or thread, before awaiting and drop their
 * results if any of these changed meanwhile. Proposals loaded for the current turns feed the
 * review queue, whose callbacks are closures that check the host still owns that snapshot. A queue
 * save raises ReferenceAccepted, reloads proposals and turns, and re-renders. Agent and model
 * preferences are reapplied when they change, deferred while a request runs, and moved onto the UI
 * thread when raised elsewhere.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using Belretor.AgentTools;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;
using System.Text.Json;

namespace Belretor.Desktop.Views;

public partial class SelectionChatView : UserControl
{
    /// <summary>
    /// Starts as an empty preference set so handlers can subscribe before Configure; Configure
    /// swaps it and moves the Changed subscription to the new instance.
    /// </summary>
    private AgentPreferences preferences = new(null);
    private readonly IAgentSetupService setup;
    private readonly IAgentRunService runner;
    private readonly TimeProvider timeProvider;
    private ILocalLibrary? library;
    private LocalPassageContext? context;
    private readonly ContinuityContextPicker supportingContext = new();
    private LocalAgentScope? scope;
    public Func<Core.Library.ILocalLibrary, Task<Continuity.ContinuitySearchService>>? ContinuitySearch { get; set; }
    public LocalKnowledgeLens SupportingLens => supportingContext.Lens;
    public LocalAgentScope? Scope => scope;
    public Func<Task<bool>>? PrepareScope { get; set; }
    public Func<Task<bool>>? PrepareProposalSource { get; set; }
    private IReadOnlyList<LocalContinuityProposal> durableProposals = [];
    private IReadOnlyList<LocalBibleEntry> references = [];
    private IReadOnlyList<LocalAgentTurn> history = [];
    private CancellationTokenSource? operation;
    private CancellationTokenSource? connection;
    private AgentInstallation? installation;
    private string? requestModel;
    /// <summary>
    /// changing is held true around programmatic picker selection in the constructor and Configure;
    /// refreshPreferred records that Configure arrived while a request was running.
    /// </summary>
    private bool changing, checking, refreshPreferred;
    /// <summary>
    /// Captured before async work and compared after each await; a mismatch means the result
    /// belongs to an older state and is discarded.
    /// </summary>
    private long generation;
    private long attachment;
    private bool preparingScope;
    private (string, string)? preparedAnalysis;
    private (string Instruction, string Authored)? preparedBookEdit;
    private string? rememberedBookEdit;
    private Guid? attachedReference;
    private Guid? attachedFinding;
    private LocalPassageContext? removedSelection;
    private CancellationTokenSource? routing;
    private PendingRoute? pendingRoute;
    private readonly Dictionary<Guid, bool> expandedProposalGroups = new();
    private readonly Dictionary<LocalAgentReportLink, bool> availableReports = new();
    private LocalAgentConversation? conversation;
    private LocalAgentTurnCursor? earlier;
    private CancellationTokenSource? historyRead;
    private bool loadingHistory;
    private bool changingThread;
    private bool clearConfirmation;
    private string? historyError;
    private readonly Dictionary<(string, string), (AgentInstallation Installation, DateTimeOffset CheckedAt)> probeCache = new();
    private ActiveRequest? activeRequest;
    /// <summary>
    /// Agent id and path pair that RefreshModel compares against the current selection to decide
    /// whether a new connection check is needed.
    /// </summary>
    private (string, string)? probeKey;
    public event Action<string>? ScopeRequested;
    public event Action<Guid, Guid, string>? ReferenceRequested;
    public event Action<Guid, Guid?>? SourceRequested;
    /// <summary>
    /// Does nothing without both a library and a scope; picks a paged or whole-series read
    /// depending on which library interface is available.
    /// </summary>
    private async Task RefreshDurableProposalsAsync()
    {
        if (library is not { } sourceLibrary || scope is not { } selectedScope)
            return;
        var version = generation;
        // Proposals are requested only for turns already in the loaded history, so an empty
        // history yields no paged calls.
        var identifiers = history.Select(turn => turn.Id).ToArray();
        var loaded = new List<LocalContinuityProposal>();
        if (sourceLibrary is ILocalProposalQueueLibrary paged)
        {
            // Batches of 100 ids, so 250 turns make calls of 100, 100 and 50; the check after each
            // call stops further reads once the library or generation changes.
            foreach (var batch in identifiers.Chunk(100))
            {
                loaded.AddRange(await paged.ListRequestContinuityProposalsAsync(
                    selectedScope.SeriesId,
                    batch));
                if (version != generation || sourceLibrary != library)
                    return;
            }
        }
        else if (sourceLibrary is ILocalContinuityLibrary continuity)
        {
            // Libraries without the paged queue return every proposal for the series in one call.
            loaded.AddRange(await continuity.ListContinuityProposalsAsync(selectedScope.SeriesId));
        }
        if (version != generation || sourceLibrary != library)
            return;
        durableProposals = loaded;
        // These closures capture this load's version, library and scope, letting the review queue
        // tell later whether the host has moved on.
        ReviewQueue.OwnsHost = () => version == generation && sourceLibrary == library && selectedScope == scope;
        ReviewQueue.OwnsLibrary = candidate => version == generation && ReferenceEquals(candidate, library);
        ReviewQueue.PrepareAccept = PrepareAccept;
        ReviewQueue.PrepareSource = PrepareProposalSource;
        PendingProposalsButton.Content = L10n.T("Review suggestions");
        // With a paged queue library the button shows even when no loaded proposal is pending.
        PendingProposalsButton.IsVisible = loaded.Any(p => p.State == "pending")
            || sourceLibrary is ILocalProposalQueueLibrary;
        await RefreshReportAvailabilityAsync(sourceLibrary, version);
    }
    /// <summary>
    /// Runs after the review queue saves; the thread id is captured too, so switching conversation
    /// threads during the reloads drops the result.
    /// </summary>
    private async Task RefreshQueueDecisionAsync()
    {
        if (library is not { } sourceLibrary)
            return;
        var version = generation;
        var threadId = conversation?.Id;
        try
        {
            ReferenceAccepted?.Invoke();
            await RefreshDurableProposalsAsync();
            if (version != generation || !ReferenceEquals(sourceLibrary, library)
                || threadId != conversation?.Id) return;
            // Turns are reread after proposals so the rendered conversation reflects the saved
            // decision.
            var turns = await ReadRecentAsync(sourceLibrary, scope?.BookId);
            if (version != generation || !ReferenceEquals(sourceLibrary, library)
                || threadId != conversation?.Id) return;
            history = turns;
            RenderConversation();
        }
        catch (Exception exception)
        {
            // Errors from an outdated generation are not shown.
            if (version == generation)
                StatusText.Text = L10n.Error(exception).ToString();
        }
    }
    public event Action? SettingsRequested;
    public event Action? ReferenceAccepted;
    public event Action? ContextAttachmentRequested;
    public Func<LocalPassageContext, string, bool>? ApplyContinuation { get; set; }
    public Func<LocalPassageContext, string, bool>? ApplyManuscript { get; set; }
    public Func<LocalPassageContext?>? CaptureSelectedPassage { get; set; }
    /// <summary>
    /// Counts scope preparation as running, not only an active agent request.
    /// </summary>
    public bool IsRunning => preparingScope || operation is not null;
    public bool HasScope => scope is not null;
    public bool HasAcceptedReferences => durableProposals.Any(p => p.State == "accepted");
    public Func<LocalPassageContext, Task<bool>>? PrepareAccept { get; set; }
    /// <summary>
    /// Reads default to "ask" when nothing is selected; setting an unknown action keeps the current
    /// selection.
    /// </summary>
    private string Action
    {
        get => (ActionPicker.SelectedItem as Choice)?.Action ?? "ask";
        set => ActionPicker.SelectedItem = ActionPicker.Items.OfType<Choice>().FirstOrDefault(c => c.Action == value) ?? ActionPicker.SelectedItem;
    }
    /// <summary>
    /// Uses the default setup and run services.
    /// </summary>
    public SelectionChatView() : this(new AgentSetupService(), new AgentRunService()) { }
    public SelectionChatView(IAgentSetupService setup, IAgentRunService runner, TimeProvider? timeProvider = null)
    {
        this.setup = setup;
        this.runner = runner;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        InitializeComponent();
        supportingContext.Changed += () =>
        {
            if (context is not null) ShowPassage(context);
        };
        ReviewQueue.ReferenceRequested += (id, kind) =>
        {
            if (scope is not null) ReferenceRequested?.Invoke(scope.SeriesId, id, kind);
        };
        ReviewQueue.SourceRequested += (book, chapter) => SourceRequested?.Invoke(book, chapter);
        ReviewQueue.Saved += async () => await RefreshQueueDecisionAsync();
        AgentPicker.ItemsSource = AgentHarness.All.Where(a => a.SupportsWriting).ToArray();
        ActionPicker.ItemsSource = Actions;
        // Initial selections are made with changing set so they are treated as programmatic.
        changing = true;
        ActionPicker.SelectedIndex = 0;
        AgentPicker.SelectedIndex = 0;
        changing = false;
        Translate();
        UpdateAvailability();
        QuestionText.SubmitRequested += () =>
        {
            if (SendButton.IsEnabled) Send_Click(this, new());
        };
        QuestionText.GotFocus += (_, _) => RefreshSelectedPassage();
        QuestionText.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty) QuestionChanged();
        };
        StatusText.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty)
                StatusText.IsVisible = !string.IsNullOrWhiteSpace(StatusText.Text);
        };
        LiveTranslation.Observe(this, Translate);
        // Removing before adding keeps a single subscription when the control is attached more
        // than once.
        AttachedToVisualTree += (_, _) =>
        {
            preferences.Changed -= RefreshModel;
            preferences.Changed += RefreshModel;
            Translate();
        };
        DetachedFromVisualTree += (_, _) => preferences.Changed -= RefreshModel;
    }
    /// <summary>
    /// The Changed handler moves to the new preferences even when the rest of the update is
    /// deferred.
    /// </summary>
    public void Configure(AgentPreferences value)
    {
        preferences.Changed -= RefreshModel;
        preferences = value;
        preferences.Changed += RefreshModel;
        // While a request runs, the picker and model text stay untouched and only refreshPreferred
        // is recorded.
        if (operation is not null)
        {
            refreshPreferred = true;
            return;
        }
        changing = true;
        // Falls back to the first harness when no writing-capable harness matches the preferred
        // id.
        AgentPicker.SelectedItem = AgentHarness.All.FirstOrDefault(a => a.SupportsWriting
            && a.Id == preferences.Preferred) ?? AgentHarness.All[0];
        changing = false;
        RefreshModel();
    }
    private void RefreshModel()
    {
        // Changed may be raised off the UI thread, so the call is reposted there before touching
        // controls.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshModel);
            return;
        }
        if (AgentPicker.SelectedItem is AgentHarness agent)
        {
            // While a request runs, the model sent with that request is shown instead of the
            // current preference; a null model shows "Provider default".
            ModelText.Text = L10n.F("Model: {0}",
                (operation is null ? preferences.ModelFor(agent.Id) : requestModel)
                    ?? L10n.T("Provider default"));
            // Probes only when a library is loaded, nothing is running, and the agent id or path
            // differs from the last checked pair; the check is not awaited.
            if (library is not null && operation is null
                && probeKey != (agent.Id, preferences.PathFor(agent.Id)))
                CheckConnectionAsync(false);
        }
    }
}
