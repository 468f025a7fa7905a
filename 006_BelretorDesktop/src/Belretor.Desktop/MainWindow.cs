/*
 * Holds the main window's constructors, its agent setup and the fields behind its features:
 * autosave, cloud sync, continuity, spelling, updates and workspace state. The parameterless
 * constructor passes an empty argument array, and the string-array constructor adds a
 * DeskViewModel built with null; both end in the two-argument constructor. InitialiseAgents stores
 * the agent preferences, links Settings' agent request to the writing chat, and then starts
 * continuity execution. Most remaining state is kept in fields, and several DispatcherTimers set
 * the pace of periodic work on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Belretor.Core.Library;
using Belretor.Desktop.Diagnostics;
using Belretor.Desktop.Library;
using Belretor.Desktop.ViewModels;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Search;
using AvaloniaEdit.Rendering;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Appearance;
using Belretor.Desktop.Cloud;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Setup;
using Belretor.Desktop.Spelling;
using Belretor.Desktop.Views;
using Belretor.Desktop.Continuity;
using Belretor.Desktop.Updates;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts as a default instance so it is never null, and InitialiseAgents replaces it with the
    /// preferences it receives.
    /// </summary>
    AgentPreferences agentPreferences = new();

    /// <summary>
    /// Runs with no startup arguments by handing an empty array, not null, to the next constructor.
    /// </summary>
    public MainWindow() : this(Array.Empty<string>())
    {
    }

    /// <summary>
    /// Supplies a fresh DeskViewModel constructed with null, so callers need only provide the
    /// arguments.
    /// </summary>
    public MainWindow(string[] args)
        : this(args, new DeskViewModel(null))
    {
    }

    /// <summary>
    /// The preferences are stored before the handler is attached, so they are in place before any
    /// agent request can run the chat.
    /// </summary>
    private void InitialiseAgents(AgentPreferences preferences)
    {
        agentPreferences = preferences;
        // Each time this method runs, it adds one more handler to the event, and none is removed
        // here.
        Settings.AgentRequested += async () =>
        {
            await OpenAgentWritingAsync();
        };
        InitialiseContinuityExecution();
    }

    // "Use" on an agent card: Belretor writes with an agent through the
    // selection chat of the open chapter (the copy here named an API-key
    // launcher, ProductConfiguration/WritingAgents, that this product has not).
    private async Task OpenAgentWritingAsync() => await ShowWritingChatAsync();

    readonly DeskViewModel desk;
    readonly AppearancePreferences appearance;
    readonly IntroductionPreferences introductionPreferences;
    readonly ReportingPreferences reporting;
    readonly string installCountPath;
    readonly string[] startupArgs;
    bool introductionFromSettings;
    bool settingsFromBookshelf;
    bool argumentsStarted;
    /// <summary>
    /// A DispatcherTimer is created stopped, so its one-second ticks begin only after something
    /// starts it, and they run on the UI thread.
    /// </summary>
    readonly DispatcherTimer autosave = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly SearchPanel search;
    bool updating;
    bool closing;
    bool focusMode;
    bool chaptersVisible;
    bool toolsVisible;
    string shownTitle = string.Empty;
    string shownBody = string.Empty;
    readonly List<Button> commandButtons = [];
    /// <summary>
    /// The platform is checked once when the window is built and is not checked again.
    /// </summary>
    readonly bool mac = OperatingSystem.IsMacOS();
    readonly BookReviewView bookReview = new();
    BookAnalysisService? bookAnalysisService;
    CancellationTokenSource? bookAnalysisOperation;
    Task<LocalBookAnalysisRun>? bookAnalysisTask;
    ILocalLibrary? bookAnalysisLibrary;
    BookReviewJob? bookAnalysisJob;
    Guid? bookAnalysisOriginTurn;
    LocalBook? bookReviewBook;
    bool settingsFromBookTools;
    readonly ProposalQueueView proposalQueue = new();
    /// <summary>
    /// Horizontal scrolling is turned off, so the queue is laid out to the host's width, and the
    /// host stays hidden until it is shown.
    /// </summary>
    readonly ScrollViewer proposalQueueHost = new()
    {
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        Content = new ProposalQueueView(),
        IsVisible = false
    };
    readonly ReturnBreakGesture returnBreaks = new();
    StringBuilder? typingDuringBreak;
    /// <summary>
    /// Defaults to a single line feed until some other value is assigned.
    /// </summary>
    string? breakNewline = "\n";
    readonly DispatcherTimer cloudTimer = new() { Interval = CloudPollInterval };
    /// <summary>
    /// Readonly and created with the window, unlike cloudSession below, which is nullable and can
    /// be replaced.
    /// </summary>
    readonly CancellationTokenSource cloudLifetime = new();
    CloudApiClient? cloudApi;
    HttpClient? cloudHttp;
    CloudSyncCoordinator? cloudSync;
    ICloudCredentialVault? cloudVault;
    CloudCredentials? cloudCredentials;
    /// <summary>
    /// Starts as an object with all three links null rather than as a null reference.
    /// </summary>
    CloudServiceLinks? cloudLinks = new(null, null, null);
    bool cloudBusy;
    bool cloudSigningIn;
    bool cloudSigningOut;
    bool cloudSessionOnly;
    bool cloudRegistering;
    bool cloudAccountBusy;
    Belretor.Core.Cloud.CloudAccountStatus? cloudAccount;
    CancellationTokenSource? cloudSession = new();
    int cloudStorageGeneration;
    bool cloudStorageBusy;
    CancellationTokenSource? cloudTransfer;
    Task? cloudRunning;
    Guid? selectedCloudLibrary;
    (Guid Book, Guid Chapter, Type Kind, int? Line)? reportedCloudFailure;
    CloudConflict? cloudChoice;
    IReadOnlyList<CloudConflict>? cloudChoices;
    CloudDeskAlert? cloudAlert;
    string? cloudProtection = "";
    string? cloudHealthyTip;
    /// <summary>
    /// The ordinal comparer matches names by exact characters, so two names that differ only in
    /// letter case count as separate entries.
    /// </summary>
    readonly HashSet<string> cloudEnabledLibraries = new(StringComparer.Ordinal);
    /// <summary>
    /// The initializer runs once per window; on Windows this typically resolves to the user's local
    /// AppData folder followed by Belretor\cloud.
    /// </summary>
    string CloudSettingsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belretor", "cloud");
    string? settingsContinuitySurface;
    IContinuityAnalysisAdapter? continuityAdapter; // null: the agent chosen in Settings, detected when a view opens
    CancellationTokenSource? continuityOperation;
    readonly CancellationTokenSource continuityLifetime = new();
    ILocalLibrary? continuityRequestLibrary;
    ILocalLibrary? continuityStatusLibrary;
    string? continuityOwnerArea = "timeline";
    int continuityConnectionGeneration;
    Guid continuityOwnerSeries;
    Guid? continuityOwnerBook;
    bool continuityOwnerPulse;
    string? continuityStatusText = "";
    string? continuityProgressScope = "";
    bool continuityProgressRunning;
    readonly ContinuitySearchView continuitySearchView = new();
    Guid? continuitySearchSeries;
    ContinuitySearchRuntime? continuitySearchRuntime;
    ILocalLibrary? continuitySearchLibrary;
    LocalEmbeddingModelManager? continuityModels;
    LocalSemanticSearchPreferences? continuitySemanticPreferences;
    int rememberedSelectionStart;
    int rememberedSelectionLength;
    long indexNavigation;
    /// <summary>
    /// Starting pane widths: 260 for the chapter list and 420 for the tools pane.
    /// </summary>
    double chaptersWidth = 260;
    double toolsWidth = 420;
    bool applyingPaneSizes;
    EditorPreferences editorPreferences = new();
    readonly ParagraphLayout paragraphLayout = new();
    readonly SceneBreakCentering sceneBreaks = new();
    readonly CodeFencePresentation codeFences = new();
    bool manuscriptSource;
    ReferenceHighlighter? referenceHighlighter;
    ReferenceLookup referenceLookup = new([]);
    ReferenceClick? pendingReferenceClick;
    /// <summary>
    /// Tuple keys compare by value, so the same series and book pair always finds the same entry.
    /// </summary>
    readonly Dictionary<(Guid Series, Guid Book), int> unreadResults = [];
    ReportWindow? reportWindow;
    Control? reportBody;
    ReportWindow? shelfWindow, setupWindow, pulseEnsureReport;
    ReportIdentity? reportIdentity;
    long reportNavigation;
    readonly Dictionary<Guid, string> rollBodies = [];
    /// <summary>
    /// Ticks every 1.6 seconds once started.
    /// </summary>
    readonly DispatcherTimer followTimer = new() { Interval = TimeSpan.FromSeconds(1.6) };
    /// <summary>
    /// Ticks every 100 milliseconds once started.
    /// </summary>
    readonly DispatcherTimer rollFit = new() { Interval = TimeSpan.FromMilliseconds(100) };
    int rollTicket;
    int followGeneration;
    bool rollActive;
    bool arranging;
    bool applyingScroll;
    bool jumpToChapter;
    bool focusAfterPreview;
    bool placingCaret;
    Guid? mountedChapter;
    Vector? holdOffset;
    double? restoredWithinChapter;
    /// <summary>
    /// NaN is unequal to every number, itself included, so the first comparison against an actual
    /// width always finds a difference.
    /// </summary>
    double fittedRollWidth = double.NaN;
    int? pendingReveal;
    string? arrangedChapters;
    (Guid chapterId, int offset)? pendingCaret;
    ContextMenu? selectionMenu;
    LocalPassageContext? menuPassage;
    ILocalLibrary? selectionLibrary;
    Guid? selectionBook;
    readonly SeriesGuidanceView seriesGuidance = new();
    long guidanceNavigation;
    ILocalLibrary? seriesWorkspaceLibrary;
    Panel? writingChatParent;
    bool settingsFromSeries;
    long seriesNavigation;
    bool preparingClose;
    bool updatePrepared;
    Control? shutdownSurface;
    bool shutdownSurfaceEnabled;
    bool resumeAutosave;
    bool resumeWorkspaceSave;
    bool resumeCloudTimer;
    readonly SpellingSession spellingSession = new(null);
    readonly SpellingEngine spellingEngine = new();
    /// <summary>
    /// Waits 550 milliseconds once started, which is slower than the autosave and workspace timers.
    /// </summary>
    readonly DispatcherTimer spellingDelay = new() { Interval = TimeSpan.FromMilliseconds(550) };
    /// <summary>
    /// The null-forgiving initializer only silences the nullable warning, so the field must be
    /// assigned before it is first read.
    /// </summary>
    SpellingWords personalWords = null!;
    SpellingSettingsView? spellingSettings;
    (Guid? Series, Guid? Book) spellingScope;
    SpellingIssue? spellingCurrent;
    SpellingIssue? suggestionTarget;
    int spellingIndex;
    int? spellingMenuOffset;
    bool spellingMenuFromPointer;
    bool spellingClosed;
    bool toolsBeforeSpelling;
    bool chaptersBeforeSpelling;
    bool focusBeforeSpelling;
    object? tabBeforeSpelling;
    long suggestionGeneration;
    readonly TypingPlayback typing = new();
    DesktopUpdateService? updates;
    /// <summary>
    /// Ticks every six hours once started.
    /// </summary>
    readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(6) };
    WorkspacePreferences workspacePreferences = new();
    /// <summary>
    /// Ticks every half second once started, on the UI thread like the other DispatcherTimers.
    /// </summary>
    readonly DispatcherTimer workspaceSave = new() { Interval = TimeSpan.FromMilliseconds(500) };
    bool restoringWorkspace;
    bool savingWorkspace;
}
