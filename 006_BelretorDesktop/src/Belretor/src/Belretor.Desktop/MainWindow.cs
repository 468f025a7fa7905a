/*
 * Small helper objects hold captured state for MainWindow's event handlers and async callbacks,
 * and their methods are wired up as delegates. Most of them keep a back-reference to the window
 * plus values taken when they were created (library, book, chapter, version counter, scroll
 * offset). Their guard methods compare those values with the window's live state, so a callback
 * that finishes after the user has moved on does nothing. Several of them also tie cleanup to the
 * window's Closed event. Other handlers move work onto the dispatcher, or onto a
 * background-priority post, so it runs after the current input or layout pass.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using Belretor.Core.Export;
using Belretor.Core.Imports.Documents;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Settings;
using Belretor.Desktop.Style;
using Belretor.Desktop.Views;
using Belretor.Domain;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Forwards L10n.Current.Changed to the window: OnLanguageChanged posts ApplyLanguage to the
    /// captured dispatcher instead of calling it directly, and OnClosed marks the window closed and
    /// detaches the handler.
    /// </summary>
    private sealed class LanguageSubscription
    {
        public Avalonia.Threading.Dispatcher dispatcher;

        public bool closed;

        public MainWindow window;

        public LanguageSubscription()
        {
        }

        internal void OnLanguageChanged()
        {
            dispatcher.Post(new System.Action(ApplyLanguage), default);
        }

        internal void ApplyLanguage()
        {
            // An update posted just before OnClosed can still run afterwards, so this flag keeps
            // it from touching a closed window.
            if (!closed)
            {
                window.LanguageChanged();
            }
        }

        internal void OnClosed(object a, System.EventArgs b)
        {
            closed = true;
            // Detaching lets the window stop receiving language changes once it is closed; closed
            // is set first so any update already queued is ignored.
            L10n.Current.Changed -= new System.Action(OnLanguageChanged);
        }
    }

    /// <summary>
    /// Ties disposal of the search localization to the window's Closed event.
    /// </summary>
    private sealed class SearchLanguageScope
    {
        public Belretor.Desktop.Localization.SearchLocalization searchLanguage;

        public SearchLanguageScope()
        {
        }

        internal void OnClosed(object a, System.EventArgs b)
        {
            searchLanguage.Dispose();
        }
    }

    private sealed class BookToolList
    {
        public MainWindow window;

        public Belretor.Core.Library.LocalBook target;

        public StackPanel list;

        public BookToolList()
        {
        }

        /// <summary>
        /// Adds one row (label, shortcut hint, enabled state) to the book tools list; the button's
        /// click runs the action against target when one is set.
        /// </summary>
        internal void AddTool(string label, DeskAction action)
        {
            BookTool tool = new BookTool();
            tool.owner = this;
            tool.action = action;
            // Single throws unless DeskCommands.All has exactly one command for this action, so
            // every action passed in must have exactly one command.
            DeskCommand deskCommand = System.Linq.Enumerable.Single(DeskCommands.All, (DeskCommand c) => tool.Matches(c));
            Grid child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 24.0,
                Children = { new TextBlock
                {
                    Text = L10n.T(label)
                } }
            };
            // The shortcut hint goes in the Auto-sized second column, and window.mac is passed to
            // Hint to pick its text.
            TextBlock child2 = new TextBlock
            {
                Text = deskCommand.Hint(window.mac),
                Classes = { "muted" },
                FontSize = 11.0
            };
            Grid.SetColumn(child2, 1);
            child.Children.Add(child2);
            Belretor.Desktop.Editing.DeskCommandContext context;
            // With no target, enablement follows the window's live context. For a target book, a
            // copy is changed instead so the window's own context stays untouched. The book counts
            // as open, but HasChapter holds only if the target is the desk's current book and a
            // chapter is open. For example, another book leaves HasChapter false, so chapter-only
            // actions are disabled.
            if (target is null)
            {
                context = window.CommandContext;
            }
            else
            {
                context = window.CommandContext with {};
                context.HasBook = true;
                context.HasChapter = target.Id == window.desk.Book?.Id && window.CommandContext.HasChapter;
            }
            Button button = new Button
            {
                Content = child,
                Classes = { "quiet" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                IsEnabled = DeskCommands.CanExecute(tool.action, context),
                Tag = tool.action.ToString()
            };
            // The accessible name uses the same localized label as the visible text.
            AutomationProperties.SetName(button, L10n.T(label));
            button.Click += tool.OnClick;
            list.Children.Add(button);
        }
    }

    private sealed class BookTool
    {
        public DeskAction action;

        public BookToolList owner;

        public BookTool()
        {
        }

        internal bool Matches(DeskCommand c)
        {
            return c.Action == action;
        }

        /// <summary>
        /// Hides the flyout first. For a target book, Review, Pulse, Export and Timeline go to
        /// book-specific openers; every other action, and any action with no target, goes to
        /// ExecuteAsync on the current desk.
        /// </summary>
        internal async void OnClick(object a, RoutedEventArgs b)
        {
            owner.window.BookToolsButton.Flyout?.Hide();
            if (owner.target is not null && action == DeskAction.Review)
            {
                await owner.window.OpenBookReviewAsync(owner.target);
            }
            else if (owner.target is not null && action == DeskAction.Pulse)
            {
                await owner.window.OpenPulseAsync(owner.target, true);
            }
            else if (owner.target is not null && action == DeskAction.Export)
            {
                await owner.window.OpenExportAsync(owner.target);
            }
            else if (owner.target is not null && action == DeskAction.Timeline)
            {
                // Timeline opens continuity by the book's series id, not the book id.
                await owner.window.OpenContinuityAsync(owner.target.SeriesId, "timeline", null, true, null);
            }
            else
            {
                await owner.window.ExecuteAsync(action);
            }
        }
    }

    /// <summary>
    /// Puts the editor back at a saved vertical scroll position after its content changes.
    /// </summary>
    private sealed class EditorScrollRestore
    {
        public MainWindow window;

        public double scroll;

        public EditorScrollRestore()
        {
        }

        internal void Restore()
        {
            // Layout is forced first so Extent and Viewport describe the new content before the
            // offset is clamped.
            window.UpdateLayout();
            ScrollViewer scrollViewer = System.Linq.Enumerable.FirstOrDefault(window.Editor.GetVisualDescendants().OfType<ScrollViewer>());
            if (scrollViewer != null)
            {
                // The saved offset is clamped to [0, extent − viewport]. Example: extent 1000,
                // viewport 400, saved 800 gives 600; a negative value gives 0; content shorter
                // than the viewport gives 0.
                scrollViewer.Offset = new Vector(0.0, System.Math.Min(System.Math.Max(0.0, scroll), System.Math.Max(0.0, scrollViewer.Extent.Height - scrollViewer.Viewport.Height)));
            }
        }
    }

    private sealed class ReferencePopupActions
    {
        public ILocalLibrary library;

        public MainWindow window;

        public LocalChapter chapter;

        public ReferencePopupActions()
        {
        }

        /// <summary>
        /// True only while the same library and the same chapter are open and the desk grid is
        /// visible.
        /// </summary>
        internal bool IsCurrent()
        {
            if (library == window.desk.Library && window.desk.Session?.Current?.Id == chapter.Id)
            {
                return window.DeskGrid.IsVisible;
            }
            return false;
        }

        internal void Close()
        {
            window.ReferencePopup.IsOpen = false;
        }

        internal async void OpenEntry(LocalBibleEntry entry, bool edit)
        {
            if (IsCurrent())
            {
                window.ReferencePopup.IsOpen = false;
                // Entries of type "character" open the Characters area; any other type opens
                // Terms.
                await window.OpenBookIndexAsync((entry.EntryType == "character") ? BookIndexArea.Characters : BookIndexArea.Terms, entry.Id, entry.SeriesId);
                // Checked again after the await: the user may have switched chapters while the
                // index opened, or another entry may now be selected.
                if (edit && IsCurrent() && window.bookIndex.SelectedEntry?.Id == entry.Id)
                {
                    window.bookIndex.EditSelected();
                }
            }
        }

        internal async void DiscussEntry(LocalBibleEntry entry)
        {
            if (IsCurrent())
            {
                window.ReferencePopup.IsOpen = false;
                await window.DiscussReferenceAsync(entry);
            }
        }
    }

    /// <summary>
    /// Lets report navigation proceed only if no newer navigation, library or book change has
    /// happened since the guard was made.
    /// </summary>
    private sealed class ReportNavigationGuard
    {
        public MainWindow window;

        public long version;

        public ILocalLibrary library;

        public Guid? book;

        public ReportNavigationGuard()
        {
        }

        internal bool IsCurrent()
        {
            // version is a snapshot of window.reportNavigation, so any increment after the
            // snapshot makes the guard stale.
            if (!window.closing && version == window.reportNavigation && library == window.desk.Library)
            {
                LocalBook book = window.desk.Book;
                if (book == null)
                {
                    // Book match means both are absent or both have the same id. A guard taken
                    // with no book fails once any book is open, and the reverse fails too.
                    return !this.book.HasValue;
                }
                return book.Id == this.book;
            }
            return false;
        }
    }

    private sealed class ReportModalGuard
    {
        public ILocalLibrary library;

        public MainWindow window;

        public Guid? book;

        public ReportWindow modal;

        public long modalVersion;

        public ReportModalGuard()
        {
        }

        /// <summary>
        /// Same library and book test as the navigation guard, without the version or closing
        /// checks.
        /// </summary>
        internal bool IsCurrent()
        {
            if (library == window.desk.Library)
            {
                LocalBook book = window.desk.Book;
                if (book == null)
                {
                    return !this.book.HasValue;
                }
                return book.Id == this.book;
            }
            return false;
        }

        internal void OnModalClosed(object a, System.EventArgs b)
        {
            // Clears the window's report fields only if this modal is still the current one, so
            // closing an older modal leaves a newer one registered.
            if (window.reportWindow == modal)
            {
                window.reportWindow = null;
                window.reportIdentity = null;
                // Increments only if nothing else has done so since the modal opened, which
                // invalidates navigation guards made with that version.
                if (window.reportNavigation == modalVersion)
                {
                    window.reportNavigation++;
                }
            }
        }
    }

    private sealed class ReviewActionScope
    {
        public MainWindow window;

        public ReportWindow modal;

        public ILocalLibrary library;

        public LocalBook book;

        public Guid run;

        public LocalReviewFinding finding;

        public LocalReviewEdit edit;

        public ReviewActionScope()
        {
        }

        internal bool IsOwned()
        {
            // Ownership is decided by the window from the captured modal, library, book and run
            // id.
            return window.OwnsReviewAction(modal, library, book, run);
        }

        internal bool MatchesFinding(LocalReviewFinding f)
        {
            // A finding matches when it has the same id, its Edit compares equal with ==, and its
            // Evidence contains the edit's source passage.
            return f.Id == finding.Id && f.Edit == edit && System.Linq.Enumerable.Contains(f.Evidence, edit.Source);
        }

        internal bool IsSourceChapter(LocalChapterSummary c)
        {
            return c.Id == edit.Source.ChapterId;
        }
    }

    private sealed class ChapterPreviewPress
    {
        public Guid chapterId;

        public TextEditor preview;

        public MainWindow window;

        public ChapterPreviewPress()
        {
        }

        /// <summary>
        /// Forwards the press with the chapter id and preview editor captured for this preview.
        /// </summary>
        internal void OnPointerPressed(object sender, PointerPressedEventArgs args)
        {
            window.PreviewPressed(chapterId, preview, args);
        }
    }

    private sealed class RollScrollPin
    {
        public Vector pinned;

        public MainWindow window;

        public RollScrollPin()
        {
        }

        internal void Restore()
        {
            // The pinned offset is reapplied only while roll mode is still active.
            if (window.rollActive)
            {
                window.SetScroll(pinned);
            }
        }
    }

    private sealed partial class SelectionChatBridge
    {
        /// <summary>
        /// Back-reference used by every chat handler below to read desk, editor and chat panel
        /// state.
        /// </summary>
        public MainWindow window;

        /// <summary>
        /// Collapses bursts of selection changes into a single background refresh until
        /// RefreshPassage runs.
        /// </summary>
        public bool refreshQueued;

        public SelectionChatBridge()
        {
        }

        internal async System.Threading.Tasks.Task<ChatRequestRoute> RouteAsync(string question, LocalBook book, AgentHarness harness, string path, System.Threading.CancellationToken ct)
        {
            // The library is used only if it also implements ILocalContinuityLibrary; otherwise
            // routing fails with InvalidDataException.
            ILocalContinuityLibrary continuity = window.desk.Library as ILocalContinuityLibrary;
            ILocalLibrary library = continuity != null ? window.desk.Library : null;
            if (library == null)
            {
                throw new System.IO.InvalidDataException("This library is unavailable.");
            }
            ChatRequestRouter router = new ChatRequestRouter(library, continuity, null)
            {
                Lens = window.SelectionChat.SupportingLens,
                ModelId = window.agentPreferences.ModelFor(harness.Id)
            };
            return await router.ClassifyAsync(question, book, harness, path, ct);
        }

        internal LocalPassageContext CaptureChapter()
        {
            // Produces a whole-chapter context (offset 0, full text length) only when the desk is
            // visible with a library, book and current chapter; otherwise null.
            if (window.DeskGrid.IsVisible && window.desk.Library is ILocalLibrary library && window.desk.Book is { } book && window.desk.Session?.Current is { } current)
            {
                return new LocalPassageContext(library.Info.Id, book.SeriesId, book.Id, current.Id, window.desk.Session.Title, window.Editor.Text, 0, window.Editor.Text.Length)
                {
                    WholeChapter = true
                };
            }
            return null;
        }

        internal void OnSelectionChanged(object a, System.EventArgs b)
        {
            // Skips queuing when a refresh is already pending, the chat is hidden, or a run is in
            // progress.
            if (!refreshQueued && window.SelectionChat.IsEffectivelyVisible && !window.SelectionChat.IsRunning)
            {
                refreshQueued = true;
                Dispatcher.UIThread.Post(new System.Action(RefreshPassage), DispatcherPriority.Background);
            }
        }

        internal void RefreshPassage()
        {
            // The flag is cleared before the visibility check so later changes can queue again
            // even if this refresh does nothing.
            refreshQueued = false;
            if (window.SelectionChat.IsEffectivelyVisible)
            {
                window.SelectionChat.RefreshSelectedPassage();
            }
        }

        internal bool AppendToChapter(LocalPassageContext source, string addition)
        {
            // Refuses while busy, in conflict or read-only, or when the source's library, book or
            // chapter no longer matches what is open. On success the caret moves to the document
            // end.
            if (!window.desk.Busy && !window.desk.HasConflict && !window.Editor.IsReadOnly && window.desk.Library?.Info.Id == source.LibraryId && window.desk.Book?.Id == source.BookId && window.desk.Session?.Current?.Id == source.ChapterId)
            {
                if (AgentProposal.TryAppend(source, addition, source.ChapterId, window.Editor.Document))
                {
                    window.Editor.Select(window.Editor.Document.TextLength, 0);
                    return true;
                }
                return false;
            }
            return false;
        }

        internal bool ApplyReplacement(LocalPassageContext source, string replacement)
        {
            // Checks library and chapter ids and rejects whole-chapter contexts. On success it
            // selects the new text: start 120 with a 15-character replacement selects offsets
            // 120–135.
            if (!window.desk.Busy && !window.desk.HasConflict && !window.Editor.IsReadOnly && window.desk.Library?.Info.Id == source.LibraryId && window.desk.Session?.Current?.Id == source.ChapterId && !source.WholeChapter)
            {
                if (AgentProposal.TryApply(new AgentWritingRequest(source.ChapterId, source.ChapterTitle, source.Body, source.Start, source.Length, ""), replacement, source.ChapterId, window.Editor.Document))
                {
                    window.Editor.Select(source.Start, replacement.Length);
                    return true;
                }
                return false;
            }
            return false;
        }

        internal void OnToolsTabChanged(object a, SelectionChangedEventArgs b)
        {
            if (window.ToolsTabs.SelectedItem == window.ChatTab)
            {
                // Posted at background priority so the tab switch finishes before the chapter is
                // attached.
                Dispatcher.UIThread.Post(new System.Action(AttachCurrentChapter), DispatcherPriority.Background);
            }
        }

        internal async void AttachCurrentChapter()
        {
            // Conditions are rechecked because they may have changed between the post and this
            // run; CaptureCurrentChapter may be unset, which yields no scope.
            if (window.ToolsTabs.SelectedItem == window.ChatTab && !window.SelectionChat.HasScope && !window.SelectionChat.IsRunning && window.DeskGrid.IsVisible && window.desk.Library is ILocalLibrary library)
            {
                LocalPassageContext localPassageContext = window.SelectionChat.CaptureCurrentChapter?.Invoke();
                if (localPassageContext != null)
                {
                    await window.SelectionChat.AttachScopeAsync(library, LocalAgentScope.From(localPassageContext), localPassageContext, true, false);
                }
            }
        }

        internal void OpenAgentSettings()
        {
            window.OpenSettings();
            // The agents page is shown after settings open.
            window.Settings.ShowAgents();
        }

        internal async void RefreshReferences()
        {
            await window.desk.RefreshReferencesAsync();
        }

        internal void OnMenuOpening(object a, System.ComponentModel.CancelEventArgs b)
        {
            window.RefreshSelectionMenu();
        }

        internal void OnEditorPointerPressed(object a, PointerPressedEventArgs e)
        {
            // Only right-button presses open the menu; other presses reach the editor as usual.
            if (!e.GetCurrentPoint(window.Editor).Properties.IsRightButtonPressed)
            {
                return;
            }
            TextViewPosition? positionFromPoint = window.Editor.GetPositionFromPoint(e.GetPosition(window.Editor));
            window.spellingMenuFromPointer = true;
            int? offset = null;
            if (positionFromPoint is { } position && position.Line >= 1 && position.Line <= window.Editor.Document.LineCount)
            {
                // Column is 1-based: offset = line start + column − 1, clamped to the line end.
                // Example: a line spanning 40–55 with column 20 gives 59, clamped to 55. Positions
                // off the document leave the offset null.
                offset = System.Math.Min(window.Editor.Document.GetLineByNumber(position.Line).EndOffset, window.Editor.Document.GetOffset(position.Line, 1) + position.Column - 1);
            }
            window.spellingMenuOffset = offset;
            // Marked handled so the editor does not also process the right-click.
            e.Handled = true;
            window.RefreshSelectionMenu();
            window.selectionMenu.Open(window.Editor);
        }

        internal void OnEditorKeyDown(object a, KeyEventArgs e)
        {
            // The Apps key or Shift+F10 opens the same menu from the keyboard, anchored at the
            // caret offset instead of a pointer position.
            if (e.Key == Key.Apps || (e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Shift))
            {
                e.Handled = true;
                window.spellingMenuFromPointer = false;
                window.spellingMenuOffset = window.Editor.CaretOffset;
                window.RefreshSelectionMenu();
                window.selectionMenu.Open(window.Editor);
            }
        }
    }
}
