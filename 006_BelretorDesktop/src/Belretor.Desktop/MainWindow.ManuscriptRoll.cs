using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Belretor.Core.Library;
using Belretor.Desktop.Diagnostics;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Views;
using System;
using System.Linq;

namespace Belretor.Desktop;

public partial class MainWindow
{
    private void InitialiseRoll()
    {
        followTimer.Tick += async (_, _) =>
        {
            followTimer.Stop();
            await FollowVisibleChapterAsync();
        };
        rollFit.Tick += (_, _) =>
        {
            rollFit.Stop();
            RefitRoll();
        };

        ManuscriptScroll.ScrollChanged += (_, e) => { if (e.OffsetDelta.Y != 0) ChapterScrolled(); };

        ManuscriptScroll.AddHandler(PointerWheelChangedEvent, RollWheel, RoutingStrategies.Tunnel);
        ManuscriptScroll.LayoutUpdated += (_, _) => ScheduleRollFit();
        SizeChanged += (_, _) => ScheduleRollFit();
        Editor.AddHandler(PointerPressedEvent, ManuscriptPointerPressed, RoutingStrategies.Tunnel);
        Editor.AddHandler(PointerReleasedEvent, ManuscriptPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        Editor.AddHandler(PointerCaptureLostEvent, ManuscriptPointerCaptureLost, RoutingStrategies.Bubble, handledEventsToo: true);

        // The single editor scrolls inside its scroll viewer, and that viewer
        // sits atop the roll long before the caret is mounted in it.
        Editor.AddHandler(
            Control.RequestBringIntoViewEvent,
            SuppressEditorBringIntoView,
            RoutingStrategies.Bubble);
        Editor.TextArea.Caret.PositionChanged += (_, _) =>
        {
            if (!arranging && !applyingScroll && !updating &&
                pendingReveal is null && !placingCaret)
            {
                RevealCaretInView();
            }
        };
        Closed += (_, _) =>
        {
            followTimer.Stop();
            rollFit.Stop();
        };
    }

    // ------------------------------------------------------------------
    // The roll
    // ------------------------------------------------------------------

    /// <summary>
    /// What the roll has been built from. Reorder, retitle, open or close
    /// changes this summary; editing the open chapter does not.
    /// </summary>
    private string ChapterRollKey() =>
        string.Join(
            "\n",
            desk.Chapters.Select(chapter =>
                $"{chapter.Id:N}\t{chapter.SortOrder}\t" +
                $"{(chapter.Id == desk.Session?.Current?.Id ? "" : chapter.Revision.ToString())}\t" +
                chapter.Title));

    private void RememberArrangedChapters() =>
        arrangedChapters = ChapterRollKey();

    /// <summary>
    /// Reflect a structural change without disturbing an unchanged manuscript.
    /// A chapter with a changed open revision is handled where the save lands.
    /// </summary>
    private void SyncRollWithChapters()
    {
        if (closing || desk.Busy || arrangedChapters == ChapterRollKey()) return;
        QueueRoll();
    }

    /// <summary>
    /// Runs after the window or the manuscript viewport has changed size.
    /// The refit is left to a timer, so a continuous resize settles first.
    /// </summary>
    private void ScheduleRollFit()
    {
        if (!rollActive || arranging) return;
        double width = ManuscriptScroll.Viewport.Width;
        if (width < 1 || Math.Abs(width - fittedRollWidth) < 0.5) return;
        rollFit.Stop();
        rollFit.Start();
    }

    /// <summary>The current position relative to the open chapter slice.</summary>
    private double ManuscriptScrollOffset()
    {
        if (!rollActive || desk.Session?.Current is null) return Editor.VerticalOffset;
        double top = SliceTop(desk.Session.Current.Id) ?? 0;
        return Math.Max(0, ManuscriptScroll.Offset.Y - top);
    }

    /// <summary>
    /// Queue a rebuild of the manuscript roll, or go back to the single editor
    /// when there is nothing to roll.
    /// </summary>
    private void QueueRoll()
    {
        int ticket = ++rollTicket;
        if (closing || desk.Chapters.Count < 2 || desk.Session?.Current is null ||
            desk.Book is null || desk.Library is null)
        {
            ParkEditor();
            return;
        }
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await RollReferenceTextAsync(ticket);
            }
            catch (Exception problem)
            {
                DesktopSentry.Capture(problem, DesktopOperation.ChapterOpen);
                if (ticket == rollTicket) ParkEditor();
            }
        });
    }

    /// <summary>
    /// Build the retained editor plus a preview of every other chapter, then
    /// put the viewport and the caret where they belong.
    /// </summary>
    private void ArrangeRoll()
    {
        if (desk.Chapters.Count < 2 || desk.Session?.Current is null)
        {
            ParkEditor();
            return;
        }

        arranging = true;
        followTimer.Stop();
        var previous = mountedChapter;
        var currentId = desk.Session.Current.Id;
        bool hadFocus = Editor.TextArea?.IsFocused == true;
        try
        {
            // A same-chapter rebuild with no other request keeps the viewport.
            Vector? keptScroll = rollActive && previous == currentId &&
                                 holdOffset is null && restoredWithinChapter is null &&
                                 !jumpToChapter && pendingReveal is null
                ? ManuscriptScroll.Offset
                : null;

            if (Editor.Parent is Panel parent)
                parent.Children.Remove(Editor);

            ManuscriptStack.Children.Clear();
            // The roll has one shared outer scroll bar.
            Editor.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
            Editor.HorizontalAlignment = HorizontalAlignment.Stretch;

            int index = 0;
            foreach (var chapter in desk.Chapters)
            {
                var slice = new ChapterSliceView(chapter.Id);
                string title = chapter.Id == currentId ? (ChapterTitle.Text ?? chapter.Title) : chapter.Title;
                if (index > 0) slice.Children.Add(new ChapterBreakView(chapter.Id, title));
                if (chapter.Id == currentId)
                {
                    slice.Children.Add(Editor);
                }
                else
                {
                    rollBodies.TryGetValue(chapter.Id, out string? body);
                    var preview = CreatePreview(body ?? "");
                    var chapterId = chapter.Id;
                    preview.AddHandler(
                        PointerPressedEvent,
                        (_, args) => PreviewPressed(chapterId, preview, args),
                        RoutingStrategies.Tunnel);
                    slice.Children.Add(preview);
                }

                ManuscriptStack.Children.Add(slice);
                index++;
            }

            ManuscriptScroll.IsVisible = true;
            rollActive = true;
            UpdateLayout();

            foreach (var editor in ManuscriptStack.GetVisualDescendants().OfType<AvaloniaEdit.TextEditor>())
                FitEditor(editor, thorough: true);
            UpdateLayout();

            // Place the roll before the queued caret lands.
            PlaceRoll(previous, currentId, keptScroll);
            if (pendingCaret is { } requestedCaret && requestedCaret.chapterId == currentId)
            {
                Editor.CaretOffset = Math.Clamp(requestedCaret.offset, 0, Editor.Document.TextLength);
                pendingCaret = null;
                // Re-apply the arrived place after the caret's own scroll
                // request has run.
                var pinned = ManuscriptScroll.Offset;
                Dispatcher.UIThread.Post(() =>
                {
                    if (rollActive) SetScroll(pinned);
                }, DispatcherPriority.Background);
            }
            mountedChapter = currentId;
            fittedRollWidth = ManuscriptScroll.Viewport.Width;
            RememberArrangedChapters();

            // Focus returns to the editor if it had it, or if a preview click
            // asked for it.
            if (hadFocus || focusAfterPreview)
                Editor.TextArea?.Focus();
            focusAfterPreview = false;
        }
        finally
        {
            arranging = false;
        }
    }

    /// <summary>
    /// Where the manuscript viewport belongs after a rebuild: a chapter jump,
    /// a pending reveal, a position within the chapter, a held offset, the
    /// kept scroll, a new chapter's heading, or the current offset, in that order.
    /// </summary>
    private void PlaceRoll(Guid? previous, Guid current, Vector? keptScroll = null)
    {
        if (jumpToChapter)
        {
            jumpToChapter = false;
            holdOffset = null;
            restoredWithinChapter = null;
            pendingReveal = null;
            RevealSlice(current, 0);
        }
        else if (pendingReveal is { } offset)
        {
            pendingReveal = null;
            holdOffset = null;
            restoredWithinChapter = null;
            RevealDocumentNow(offset);
        }
        else if (restoredWithinChapter is { } within)
        {
            restoredWithinChapter = null;
            holdOffset = null;
            RevealSlice(current, within);
        }
        else if (holdOffset is { } kept)
        {
            holdOffset = null;
            SetScroll(ClampScroll(kept));
        }
        else if (keptScroll is { } preserved)
        {
            SetScroll(ClampScroll(preserved));
        }
        else if (previous != current)
        {
            // Entering a different chapter brings its heading to the top.
            RevealSlice(current, 0);
        }
        else
        {
            // A same-chapter rebuild keeps the measured manuscript position.
            SetScroll(ClampScroll(ManuscriptScroll.Offset));
        }
    }

    /// <summary>Back to the single editor, exactly where it was.</summary>
    private void ParkEditor()
    {
        followTimer.Stop();
        rollFit.Stop();
        rollActive = false;
        mountedChapter = null;
        restoredWithinChapter = null;
        fittedRollWidth = double.NaN;
        focusAfterPreview = false;
        RememberArrangedChapters();
        ManuscriptScroll.IsVisible = false;
        ManuscriptStack.Children.Clear();
        if (!ReferenceEquals(Editor.Parent, EditorHost))
        {
            (Editor.Parent as Panel)?.Children.Remove(Editor);
            int index = EditorHost.Children.IndexOf(Welcome);
            EditorHost.Children.Insert(
                index < 0 ? EditorHost.Children.Count : index,
                Editor);
        }
        Editor.Height = double.NaN;
        Editor.Width = double.NaN;
        Editor.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden;
        Editor.HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    /// <summary>
    /// A chapter that isn't being edited: its text, the editor's face and
    /// decoration, read-only.
    /// </summary>
    private TextEditor CreatePreview(string body)
    {
        var preview = new TextEditor
        {
            FontFamily = Editor.FontFamily,
            FontSize = Editor.FontSize,
            WordWrap = true,
            IsReadOnly = true,
            ShowLineNumbers = false,
            Background = Avalonia.Media.Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            IsTabStop = false,
        };
        preview.Bind(TextEditor.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Ink"));
        PaintEditor(preview, editorPreferences.Current);

        var presentation = new CodeFencePresentation();
        preview.TextArea.TextView.LineTransformers.Add(presentation);
        preview.TextArea.TextView.BackgroundRenderers.Add(presentation);
        var preparationLayout = new ParagraphLayout();
        preparationLayout.Configure(editorPreferences.Current);
        preview.TextArea.TextView.ElementGenerators.Add(preparationLayout);
        preview.TextArea.TextView.ElementGenerators.Add(presentation.Markers);
        preview.Text = body;
        preview.TextArea.Focusable = false;
        return preview;
    }

    /// <summary>
    /// Clicking a chapter that is not open opens it and puts the caret where
    /// the reader clicked. The roll rebuilds around the retained editor,
    /// which then takes keyboard focus.
    /// </summary>
    private void PreviewPressed(Guid chapterId, TextEditor preview, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(preview).Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        int offset = CaretFromPreview(preview, e);
        if (desk.Session?.Current?.Id == chapterId)
        {
            Editor.CaretOffset = Math.Clamp(offset, 0, Editor.Document?.TextLength ?? 0);
            FocusManuscript();
            return;
        }
        var chapter = desk.Chapters.FirstOrDefault(c => c.Id == chapterId);
        if (chapter is null || desk.Busy) return;
        pendingCaret = (chapterId, offset);
        focusAfterPreview = true;
        holdOffset = ManuscriptScroll.Offset;
        followTimer.Stop();
        followGeneration++;
        Dispatcher.UIThread.Post(async () =>
        {
            // Keep the outgoing chapter's text as it stands in the editor,
            // so its preview shows the latest edits.
            if (desk.Session?.Current is { } source)
                rollBodies[source.Id] = Editor.Text ?? "";
            if (!await desk.SelectChapterAsync(chapter))
            {
                holdOffset = null;
                pendingCaret = null;
                focusAfterPreview = false;
            }
        });
    }

    /// <summary>A preview editor has no caret of its own to reuse; where it
    /// was clicked is computed from its text view.</summary>
    private static int CaretFromPreview(TextEditor preview, PointerEventArgs e)
    {
        var view = preview.TextArea?.TextView;
        if (view is null || preview.Document is null) return 0;
        var position = view.GetPosition(e.GetPosition(view));
        if (position is null || preview.Document.LineCount == 0)
            return preview.Document.TextLength;
        int line = Math.Clamp(position.Value.Line, 1, preview.Document.LineCount);
        int column = Math.Max(1, position.Value.Column);
        return preview.Document.GetOffset(line, column);
    }

    // ------------------------------------------------------------------
    // Following the reader, and the wheel
    // ------------------------------------------------------------------

    private void ChapterScrolled()
    {
        if (applyingScroll || arranging || !rollActive || desk.Busy || jumpToChapter) return;
        var id = ChapterUnderReadingLine();
        if (id is null) return;
        HighlightChapter(id.Value);
        if (id != desk.Session?.Current?.Id)
        {
            // Wait for the reader to stop before opening the chapter; each
            // opening rebuilds the roll.
            followTimer.Stop();
            followTimer.Start();
        }
    }

    /// <summary>
    /// Promote the chapter under the reading line to the one open. It still
    /// passes through the manuscript session, so the chapter being left is
    /// saved first, as it would be if the reader had opened it by hand.
    /// </summary>
    private async System.Threading.Tasks.Task FollowVisibleChapterAsync()
    {
        if (arranging || !rollActive || desk.Busy || jumpToChapter || closing) return;
        var id = ChapterUnderReadingLine();
        if (id is null || id == desk.Session?.Current?.Id) return;
        var chapter = desk.Chapters.FirstOrDefault(c => c.Id == id);
        if (chapter is null) return;

        int generation = ++followGeneration;
        // Opening a chapter may fail; the viewport still stays with the
        // chapter being read.
        holdOffset = ManuscriptScroll.Offset;
        // Keep the outgoing chapter's text as it stands in the editor.
        if (desk.Session?.Current is { } outgoing)
            rollBodies[outgoing.Id] = Editor.Text ?? "";
        if (!await desk.SelectChapterAsync(chapter) &&
            generation == followGeneration)
        {
            holdOffset = null;
            var current = desk.Session?.Current;
            if (current is not null) HighlightChapter(current.Id);
        }
    }

    /// <summary>Mirror the manuscript in the pane, without troubling the roll.</summary>
    private void HighlightChapter(Guid id)
    {
        var chapter = desk.Chapters.FirstOrDefault(c => c.Id == id);
        if (chapter is null || ChapterPicker.SelectedItem == chapter) return;
        updating = true;
        ChapterPicker.SelectedItem = chapter;
        ChapterPicker.ScrollIntoView(chapter);
        updating = false;
    }

    /// <summary>The chapter under the reading line.</summary>
    private Guid? ChapterUnderReadingLine()
    {
        var slices = ManuscriptStack.Children.OfType<ChapterSliceView>()
            .Select(slice => new ChapterScrollSlice(
                slice.ChapterId, "", slice.Bounds.Y, slice.Bounds.Y + slice.Bounds.Height))
            .ToList();
        if (slices.Count == 0) return null;
        return ManuscriptRoll.ChapterInView(
            slices, ManuscriptScroll.Offset.Y, ManuscriptScroll.Viewport.Height);
    }

    private void RollWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!rollActive || arranging) return;
        e.Handled = true;
        var target = ClampScroll(new Vector(0, ManuscriptScroll.Offset.Y - e.Delta.Y * 72));
        SetScroll(target);
        ChapterScrolled();
    }

    /// <summary>
    /// Let every mounted editor find its height again, preserving the current
    /// position. It runs from a timer after the viewport has its new width,
    /// so a continuous resize collapses into one correction.
    /// </summary>
    private void RefitRoll()
    {
        if (!rollActive || arranging) return;
        arranging = true;
        try
        {
            var offset = ManuscriptScroll.Offset;
            foreach (var editor in ManuscriptStack.GetVisualDescendants().OfType<AvaloniaEdit.TextEditor>())
                FitEditor(editor, thorough: true);
            UpdateLayout();
            SetScroll(ClampScroll(offset));
            fittedRollWidth = ManuscriptScroll.Viewport.Width;
            RevealCaretInView();
        }
        finally
        {
            arranging = false;
        }
    }

    /// <summary>
    /// Give an editor the height of its own text, so the scroll viewer holding
    /// it shows one continuous page and every editor is a place in it.
    /// A thorough pass first lays the editor out at a very large height.
    /// </summary>
    private void FitEditor(AvaloniaEdit.TextEditor editor, bool thorough)
    {
        if (editor.TextArea?.TextView is not { } view) return;
        if (thorough)
        {
            editor.Height = 120_000;
            editor.UpdateLayout();
        }
        view.EnsureVisualLines();
        double lineHeight = view.DefaultLineHeight;
        if (lineHeight < 1) lineHeight = 24;
        double height = view.DocumentHeight;
        if (height < lineHeight) height = lineHeight;
        editor.Height = height;
    }

    /// <summary>Where a chapter begins in the roll, for bringing its heading up.</summary>
    private double? SliceTop(Guid chapterId)
    {
        var slice = ManuscriptStack.Children.OfType<ChapterSliceView>()
            .FirstOrDefault(slice => slice.ChapterId == chapterId);
        return slice?.Bounds.Y;
    }

    /// <summary>Line a chapter's heading up with the top of the viewport.</summary>
    private void RevealSlice(Guid chapterId, double within)
    {
        double top = SliceTop(chapterId) ?? 0;
        SetScroll(ClampScroll(new Vector(0, top + Math.Max(0, within))));
    }

    private Vector ClampScroll(Vector offset)
    {
        double limit = Math.Max(0, ManuscriptScroll.Extent.Height - ManuscriptScroll.Viewport.Height);
        return new Vector(0, Math.Clamp(offset.Y, 0, limit));
    }

    private void SetScroll(Vector offset)
    {
        applyingScroll = true;
        ManuscriptScroll.Offset = offset;
        // ScrollChanged comes from the next layout pass: run it while the scroll is still ours.
        ManuscriptScroll.UpdateLayout();
        applyingScroll = false;
    }

    private void RevealCaret() => RevealDocument(Editor.CaretOffset);

    private void RevealDocument(int offset)
    {
        if (Editor.Document is null || Editor.Document.TextLength == 0) return;
        offset = Math.Clamp(offset, 0, Editor.Document.TextLength);
        if (offset == Editor.Document.TextLength && offset > 0)
            offset -= 1;
        if (desk.Chapters.Count >= 2 && desk.Session?.Current is { } current &&
            (mountedChapter != current.Id || arranging))
        {
            pendingReveal = offset;
            return;
        }
        RevealDocumentNow(offset);
    }

    private void RevealDocumentNow(int offset)
    {
        if (Editor.Document is null || Editor.Document.TextLength == 0) return;
        offset = Math.Clamp(offset, 0, Editor.Document.TextLength);
        if (offset == Editor.Document.TextLength && offset > 0)
            offset -= 1;
        if (!rollActive)
        {
            Editor.ScrollToLine(Editor.Document.GetLineByOffset(offset).LineNumber);
            return;
        }
        Editor.TextArea.TextView.EnsureVisualLines();
        int line = Editor.Document.GetLineByOffset(offset).LineNumber;
        double y = Editor.TextArea.TextView.GetVisualTopByDocumentLine(line);
        var point = Editor.TranslatePoint(new Point(0, y), ManuscriptStack);
        if (point is null) return;
        SetScroll(ClampScroll(new Vector(0, point.Value.Y - 24)));
    }

    private void ManuscriptPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(Editor).Properties.IsLeftButtonPressed)
            placingCaret = true;
    }
}
