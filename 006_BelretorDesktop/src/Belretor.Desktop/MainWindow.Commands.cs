/*
 * Routes desk commands from toolbar buttons, welcome buttons, keyboard shortcuts and the command
 * palette into one dispatcher, and keeps button state in step with the desk. UpdateControls takes
 * a DeskCommandContext snapshot of desk and editor state, asks DeskCommands.CanExecute for each
 * tagged button, and rebuilds the welcome actions only when the library, book or chapter stage
 * changes. Command_Click and Shortcut both resolve a DeskAction and call ExecuteAsync.
 * ExecuteAsync diverts series-workspace actions, rechecks CanExecute, asks an open Continuity or
 * Pulse view whether it may be left, then switches to the handler. Buttons carry their action as
 * the enum name in Tag, and the shared commandButtons list holds every button UpdateControls
 * refreshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Belretor.Core.Library;
using Belretor.Desktop.Editing;
using Belretor.Desktop.ViewModels;
using Belretor.Desktop.Views;
using FocusNavigationDirection = Avalonia.Input.NavigationDirection;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
	/// <summary>
	/// Each read builds a new snapshot, so callers see current state. The book flag is false while
	/// the series workspace shows, and the chapter flag needs the desk grid visible. The selection
	/// flag also needs a writable editor and a selection that is not rectangular.
	/// </summary>
	private DeskCommandContext CommandContext =>
		new(
			desk.HasLibrary,
			desk.HasBook && !SeriesWorkspace.IsVisible,
			desk.HasChapter && DeskGrid.IsVisible,
			Editor.SelectionLength > 0 && !Editor.IsReadOnly && Editor.TextArea.Selection is not AvaloniaEdit.Editing.RectangleSelection,
			desk.Busy,
			desk.HasConflict,
			Editor.CanUndo,
			Editor.CanRedo,
			Editor.IsReadOnly,
			HasPassageSelection);

	/// <summary>
	/// Refreshes every command-dependent control from desk state. It recomputes enabled state on
	/// each call, but rebuilds the welcome buttons only when the stage differs from the one stored
	/// in WelcomeActions.Tag.
	/// </summary>
	private void UpdateControls()
	{
		RefreshContinuityProgressVisibility();
		UpdateHeaderIdentity();
		var bookshelf = Bookshelf;
		// Chained assignment: book tools, series workspace and bookshelf all take the same value,
		// disabled while the desk is busy.
		BookTools.IsEnabled = SeriesWorkspace.IsEnabled = bookshelf.IsEnabled = !desk.Busy;
		Introduction.IsEnabled = !desk.Busy;
		Settings.IsEnabled = !desk.Busy;
		ReturnToDeskButton.IsEnabled = !desk.Busy;
		Welcome.IsVisible = !desk.HasChapter;
		foreach (var button in commandButtons)
		{
			// Buttons whose Tag is not a DeskAction name are left untouched.
			if (button.Tag is string value &&
				Enum.TryParse<DeskAction>(value, out var action))
			{
				button.IsEnabled = DeskCommands.CanExecute(action, CommandContext);
				// Single throws if an action has no descriptor or more than one.
				var descriptor = DeskCommands.All.Single(command => command.Action == action);
				// A label L with hint H gives the tip "L (H)". An empty or null hint gives just
				// "L".
				ToolTip.SetTip(button, descriptor.Label + (descriptor.Hint(mac) is { Length: > 0 } hint ? $" ({hint})" : ""));
				// The source-mode button shows the "active" class while the manuscript is in
				// source mode.
				if (action == DeskAction.SourceMode)
					button.Classes.Set("active", manuscriptSource);
			}
		}
		PreviewRevisionButton.IsEnabled = !desk.Busy &&
			RevisionPicker.SelectedItem is LocalChapterRevision;
		// Restore builds on the preview rule, so it also needs an idle desk and a selected
		// revision, plus an open chapter and no conflict.
		RestoreRevisionButton.IsEnabled = PreviewRevisionButton.IsEnabled && desk.HasChapter && !desk.HasConflict;
		PreviewSavedPassageButton.IsEnabled = !desk.Busy && SavedPassagePicker.SelectedItem is SavedPassageView;
		// Insert needs everything preview needs, plus an open chapter, no conflict and a writable
		// editor.
		InsertSavedPassageButton.IsEnabled = PreviewSavedPassageButton.IsEnabled && desk.HasChapter && !desk.HasConflict && !Editor.IsReadOnly;
		RefreshFormattingBar();
		// No library gives "library", a library without a book gives "book", and anything else
		// gives "chapter", even with a chapter open, where Welcome is hidden anyway.
		var state = !desk.HasLibrary ? "library" : !desk.HasBook ? "book" : "chapter";
		// The stage already built: nothing to rebuild, and the loop above has already refreshed
		// these buttons because they sit in commandButtons.
		if (WelcomeActions.Tag as string == state)
			return;
		// Old welcome buttons leave commandButtons before they are cleared, so stale buttons do
		// not pile up in the refresh list.
		foreach (var child in WelcomeActions.Children.OfType<Button>())
			commandButtons.Remove(child);
		WelcomeActions.Children.Clear();
		WelcomeActions.Tag = state;
		WelcomeCopy.Text = state switch
		{
			"library" => L10n.T("Create a library or open an existing one. Your chapters are saved as Markdown files on this computer."),
			"book" => L10n.T("Your library is ready. Create a book, or visit your bookshelf to choose one."),
			_ => L10n.T("Your book is ready. Create a chapter, or open Chapters to choose one.")
		};
		var actions = state switch
		{
			"library" => new[] { DeskAction.NewLibrary, DeskAction.OpenLibrary },
			"book" => new[] { DeskAction.NewBook, DeskAction.Chapters },
			_ => new[] { DeskAction.NewChapter, DeskAction.Chapters }
		};
		foreach (var action in actions)
		{
			// Single again requires exactly one descriptor per action.
			var command = DeskCommands.All.Single(command => command.Action == action);
			var button = new Button
			{
				Content = action == DeskAction.Chapters ? L10n.T("Chapters") : command.Label,
				Tag = action.ToString(),
				Margin = new Thickness(0, 0, 8, 8),
				IsEnabled = DeskCommands.CanExecute(action, CommandContext)
			};
			// The first action of each stage is styled primary and the second quiet.
			button.Classes.Add(action == actions[0] ? "primary" : "quiet");
			button.Click += Command_Click;
			WelcomeActions.Children.Add(button);
			commandButtons.Add(button);
			// Here the tip is only the hint; the next UpdateControls call replaces it with the
			// label-and-hint form.
			ToolTip.SetTip(button, command.Hint(mac));
		}
	}

	private async void Command_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		// Handles clicks from any button whose Tag names a DeskAction. Other senders are ignored.
		if (sender is Button { Tag: string value } &&
			Enum.TryParse<DeskAction>(value, out var action))
			await ExecuteAsync(action);
	}

	/// <summary>
	/// Single entry point for every command source, so each action is checked the same way however
	/// it was triggered.
	/// </summary>
	private async Task ExecuteAsync(DeskAction action)
	{
		// In the series workspace the book flag is false, so these actions are handled before
		// CanExecute. Lore opens the "lore" tab, Timeline "timeline", and Chapters,
		// SeriesReference and Characters all open "characters".
		if (SeriesWorkspace.IsVisible && !desk.Busy && SeriesWorkspace.SeriesId is { } seriesId)
		{
			if (action is DeskAction.WritingTools or DeskAction.AskBelretor)
			{
				await ShowSeriesChatAsync();
				return;
			}
			if (action is DeskAction.Chapters or DeskAction.SeriesReference or DeskAction.Characters or DeskAction.Lore or DeskAction.Timeline)
			{
				await OpenSeriesWorkspaceAsync(
					seriesId,
					action == DeskAction.Lore ? "lore" : action == DeskAction.Timeline ? "timeline" : "characters");
				return;
			}
		}
		// Rechecked because shortcuts and the palette reach this point without going through an
		// enabled button.
		if (!DeskCommands.CanExecute(action, CommandContext))
			return;
		// Actions that do not leave the current view skip this check: palette, themes, settings,
		// continuity views, search and inline context. Any other action asks Continuity first, and
		// a false answer cancels the action.
		if (Continuity.IsVisible &&
			action is not (DeskAction.Commands or DeskAction.ThemeSystem or DeskAction.ThemeLight or DeskAction.ThemeDark or DeskAction.Settings or DeskAction.SeriesReference or DeskAction.Characters or DeskAction.Lore or DeskAction.Timeline or DeskAction.SearchContinuity or DeskAction.InlineContext) &&
			!await Continuity.CanLeaveAsync())
			return;
		// Same rule for the Pulse view.
		if (Pulse.IsVisible &&
			action is not (DeskAction.Commands or DeskAction.ThemeSystem or DeskAction.ThemeLight or DeskAction.ThemeDark or DeskAction.Settings or DeskAction.SeriesReference or DeskAction.Characters or DeskAction.Lore or DeskAction.Timeline or DeskAction.SearchContinuity or DeskAction.InlineContext) &&
			!await Pulse.CanLeaveAsync())
			return;
		switch (action)
		{
			case DeskAction.AskBelretor:
				await OpenSelectionChatAsync(action);
				break;
			case DeskAction.AskAgent:
				await OpenAgentWritingAsync();
				break;
			case DeskAction.SeriesReference:
				await OpenSeriesReferenceAsync();
				break;
			case DeskAction.Characters:
				await OpenContinuityAsync(null, "characters");
				break;
			case DeskAction.ExtractCharacter:
				await OpenSelectionChatAsync(DeskAction.ExtractCharacter);
				break;
			case DeskAction.UpdateCharacter:
				await OpenSelectionChatAsync(DeskAction.UpdateCharacter);
				break;
			case DeskAction.Lore:
				await OpenContinuityAsync(null, "lore");
				break;
			case DeskAction.ExtractLore:
				await OpenSelectionChatAsync(DeskAction.ExtractLore);
				break;
			case DeskAction.UpdateLore:
				await OpenSelectionChatAsync(DeskAction.UpdateLore);
				break;
			case DeskAction.Timeline:
				await OpenContinuityAsync(null, "timeline");
				break;
			case DeskAction.BookTools:
				ShowBookMenu();
				break;
			case DeskAction.Review:
				if (desk.Book is { } reviewBook)
					await OpenBookReviewAsync(reviewBook);
				break;
			case DeskAction.Bench:
				await OpenArchiveAsync(false);
				break;
			case DeskAction.Revisions:
				await OpenArchiveAsync(true);
				break;
			case DeskAction.Export:
				await OpenExportAsync();
				break;
			case DeskAction.SearchContinuity:
				// Runs only when the library holds a series whose Id matches the current book's
				// SeriesId; otherwise nothing happens.
				if (desk.Library is { } library &&
					(await library.ListSeriesAsync()).FirstOrDefault(series =>
					series.Id == desk.Book?.SeriesId) is { } owningSeries)
				{
					await OpenContinuitySearchAsync(owningSeries, desk.Book);
				}
				break;
			case DeskAction.Pulse:
				if (desk.Book is { } pulseBook)
					await OpenPulseAsync(pulseBook);
				break;
			case DeskAction.InlineContext:
				await ShowContextAtCursorAsync();
				break;
			case DeskAction.Settings:
				if (Settings.IsVisible)
					ReturnFromSettings();
				else
					OpenSettings();
				break;
			case DeskAction.Bookshelf:
				// The bookshelf opens only if book tools agree to be left. Refresh, show and cloud
				// update then run in order inside RunAsync.
				if (!await CanLeaveBookToolsAsync())
					return;
				await RunAsync(async () => { await RefreshBookshelfAsync(); ShowBookshelf(); RefreshCloudConnection(); });
				break;
			case DeskAction.NewSeries:
				await NewSeriesAsync();
				break;
			case DeskAction.ThemeSystem:
				SetAppearance(Appearance.DeskAppearance.System);
				break;
			case DeskAction.ThemeLight:
				SetAppearance(Appearance.DeskAppearance.Light);
				break;
			case DeskAction.ThemeDark:
				SetAppearance(Appearance.DeskAppearance.Dark);
				break;
			case DeskAction.NewLibrary:
				await NewLibraryAsync();
				break;
			case DeskAction.OpenLibrary:
				await OpenLibraryAsync();
				break;
			case DeskAction.NewBook:
				// A new book made from the series workspace is passed that series' id; from
				// anywhere else it gets null.
				await NewBookAsync(SeriesWorkspace.IsVisible ? SeriesWorkspace.SeriesId : null);
				break;
			case DeskAction.ImportBook:
				await ImportBookAsync();
				break;
			case DeskAction.ExportBook:
				await OpenExportAsync();
				break;
			case DeskAction.NewChapter:
				ShowDesk();
				await NewChapterAsync();
				break;
			case DeskAction.Save:
				await RunAsync(() => desk.SaveAsync("save"), false);
				break;
			case DeskAction.Find:
				Find();
				break;
			case DeskAction.CheckSpelling:
				await FocusSpellingAsync();
				break;
			case DeskAction.Undo:
				Editor.Undo();
				FocusManuscript();
				break;
			case DeskAction.Redo:
				Editor.Redo();
				FocusManuscript();
				break;
			case DeskAction.Backup:
				await BackupAsync();
				break;
			case DeskAction.Chapters:
				// Toggle: when the index is visible on the desk it is hidden, but only if the
				// index agrees to be left. Otherwise the index is routed to its current area.
				if (chaptersVisible && DeskGrid.IsVisible)
				{
					if (!await bookIndex.CanLeaveAsync())
						return;
					chaptersVisible = false;
					ApplyPanes();
				}
				else
					await RouteBookIndexAsync(null, bookIndex.Area, null);
				break;
			case DeskAction.WritingTools:
				// From the spelling tab this opens the writing chat instead of hiding the pane.
				if (toolsVisible && DeskGrid.IsVisible && ToolsTabs.SelectedItem != SpellingTab)
				{
					toolsVisible = false;
					ApplyPanes();
				}
				else
					await ShowWritingChatAsync();
				break;
			case DeskAction.Formatting:
				// Flips only FormattingBar; the with-expression keeps the other editor
				// preferences.
				SetEditorOptions(editorPreferences.Current with { FormattingBar = !editorPreferences.Current.FormattingBar });
				break;
			case DeskAction.SourceMode:
				ToggleSourceMode();
				break;
			case DeskAction.Bold:
			case DeskAction.Italic:
			case DeskAction.Underline:
			case DeskAction.Heading1:
			case DeskAction.Heading2:
			case DeskAction.Heading3:
			case DeskAction.BlockQuote:
			case DeskAction.BulletList:
			case DeskAction.SceneBreak:
			case DeskAction.InlineCode:
			case DeskAction.Link:
				ApplyManuscriptMark(action);
				break;
			case DeskAction.Focus:
				// The index must agree to be left. The desk is shown before focus mode flips, so
				// the toggle applies to the desk panes.
				if (!await bookIndex.CanLeaveAsync())
					return;
				ShowDesk();
				focusMode = !focusMode;
				ApplyPanes();
				break;
			case DeskAction.MoveSavedPassage:
				await MoveSavedPassageAsync();
				break;
			case DeskAction.Commands:
				// A null palette result, a cancel, does nothing. A chosen action goes back through
				// ExecuteAsync and gets every check again.
				if (await DeskDialogs.CommandsAsync(this, CommandContext, mac) is { } commandAction)
					await ExecuteAsync(commandAction);
				break;
		}
	}

	/// <summary>
	/// IO or permission errors while saving the choice become a notice, and the theme variant is
	/// applied only when Set succeeds. The finally block keeps Settings and Introduction showing
	/// appearance.Current whether or not the save worked.
	/// </summary>
	private void SetAppearance(Appearance.DeskAppearance selected)
	{
		try
		{
			appearance.Set(selected);
			if (Avalonia.Application.Current is { } app)
				app.RequestedThemeVariant = appearance.Variant;
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			desk.SetNotice(L10n.M("Appearance could not be saved: {0}", L10n.Error(error)));
		}
		finally
		{
			Settings.SetAppearance(appearance.Current);
			Introduction.SetAppearance(appearance.Current);
		}
	}

	/// <summary>
	/// Returns null with no open chapter. Otherwise it pairs the chapter id with the full editor
	/// text and the current selection range.
	/// </summary>
	private SavedPassageSelection? CaptureSelection()
	{
		var chapter = desk.Session?.Current;
		return chapter is null ? null : new SavedPassageSelection(
			chapter.Id, Editor.Text, Editor.SelectionStart, Editor.SelectionLength);
	}

	private async Task MoveSavedPassageAsync()
	{
		var selection = CaptureSelection();
		var session = desk.Session;
		var library = desk.Library;
		// Does nothing without a selection, session or library, or when the editor is read-only.
		if (selection is null || session is null || library is null || Editor.IsReadOnly)
			return;
		await RunAsync(() => MoveSelectionToSavedPassagesAsync(library, session, selection));
	}

	private void Revision_Changed(object? sender, SelectionChangedEventArgs e) => UpdateControls();
	private void SavedPassage_Changed(object? sender, SelectionChangedEventArgs e) => UpdateControls();

	private async void PreviewSavedPassage_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
		await RunAsync(async () =>
		{
			if (SavedPassagePicker.SelectedItem is SavedPassageView view)
				await DeskDialogs.PreviewSavedPassageAsync((Window?)reportWindow ?? this, view.SavedPassage);
		}, false);

	private async void InsertSavedPassage_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		// These guards repeat the Insert button's enable rule because the click handler can run
		// after state has changed.
		if (desk.Busy || desk.HasConflict || !desk.HasChapter || Editor.IsReadOnly ||
			SavedPassagePicker.SelectedItem is not SavedPassageView view)
			return;
		// The caret is read before awaiting the report close, and the insert uses that stored
		// offset.
		var cursor = Editor.CaretOffset;
		if (!await CloseReportAsync())
			return;
		SavedPassageMove.Insert(Editor.Document, cursor, view.SavedPassage.BodyMarkdown);
		// The caret goes just after the inserted text, e.g. cursor 10 and a 25-character body put
		// the caret at 35 with an empty selection.
		Editor.Select(cursor + view.SavedPassage.BodyMarkdown.Length, 0);
		FocusManuscript();
		desk.SetNotice(L10n.M("Passage inserted at the cursor. Your Bench passage remains available."));
	}

	private async void PreviewRevision_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
		await RunAsync(async () =>
		{
			if (RevisionPicker.SelectedItem is LocalChapterRevision revision)
				await DeskDialogs.PreviewAsync((Window?)reportWindow ?? this, revision);
			else
				desk.SetNotice(L10n.M("Select a saved revision first."));
		});

	private async void RestoreRevision_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
		await RunAsync(async () =>
		{
			if (RevisionPicker.SelectedItem is not LocalChapterRevision revision)
			{
				desk.SetNotice(L10n.M("Select a saved revision first."));
				return;
			}
			// The revision is restored only if the user confirms.
			if (await DeskDialogs.ConfirmAsync((Window?)reportWindow ?? this, L10n.T("Restore this revision?"),
				L10n.T("Replace your draft with this revision? Your current draft will be saved in revision history first."),
				L10n.T("Restore revision")))
				await desk.RestoreAsync(revision);
		});

	private async void Reload_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
		await RunAsync(async () =>
		{
			if (await DeskDialogs.ConfirmAsync(this, L10n.T("Reload disk version?"),
				L10n.T("Your displayed draft will be replaced by the disk version. Preserved conflict copies and revisions stay in the library. Copy any edits you want to keep first."),
				L10n.T("Reload disk version")))
				await desk.ReloadAsync();
		});

	private Task BackupAsync() => RunAsync(async () =>
	{
		// Pending edits are flushed first. Without a library, or if the flush fails, no backup is
		// made.
		if (desk.Library is null || !await desk.FlushAsync())
			return;
		var path = (await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			Title = L10n.T("Save library backup"),
			SuggestedFileName = "belretor-library-backup.zip",
			DefaultExtension = "zip",
			FileTypeChoices = [new FilePickerFileType(L10n.T("ZIP backup")) { Patterns = ["*.zip"] }]
		}))?.TryGetLocalPath();
		// A cancelled picker or a location with no local path gives null, and nothing is exported.
		if (path is not null)
		{
			await desk.Library.ExportBackupAsync(path);
			desk.SetNotice(L10n.M("Backup saved: {0}", path));
		}
	});

	private async void ClosingAsync(object? sender, WindowClosingEventArgs e)
	{
		if (closing)
			return;
		// Closing is cancelled first so the async PrepareCloseAsync can run. When it returns true,
		// Close() starts a second pass, which goes through whenever closing is set.
		e.Cancel = true;
		if (await PrepareCloseAsync())
			Close();
	}

	private async void Shortcut(object? sender, KeyEventArgs e)
	{
		// Plain Tab or Shift+Tab, without Ctrl or Alt. The editor keeps its own Tab handling. From
		// any other source, the walk up the parents lets the first Contained tab scope that can
		// move focus take the key.
		if (e.Key == Key.Tab && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt)) == 0)
		{
			if (ReferenceEquals(e.Source, Editor) || ReferenceEquals(e.Source, Editor.TextArea))
				return;
			var control = e.Source as Control;
			FocusNavigationDirection? direction = e.Key == Key.Tab
				? e.KeyModifiers.HasFlag(KeyModifiers.Shift)
					? FocusNavigationDirection.Previous
					: FocusNavigationDirection.Next
				: null;
			while (control is not null && direction is not null)
			{
				if (KeyboardNavigation.GetTabNavigation(control) == KeyboardNavigationMode.Contained &&
					control.MoveFocus(new TraversalRequest(direction.Value)))
				{
					e.Handled = true;
					return;
				}
				control = control.Parent as Control;
			}
		}
		// Escape closes only the topmost surface, in this order: report window, Continuity, Pulse,
		// then an open book index.
		if (e.Key == Key.Escape)
		{
			if (reportWindow is not null) { await CloseReportAsync(); e.Handled = true; return; }
			if (Continuity.IsVisible) { ReturnFromContinuity(); e.Handled = true; return; }
			if (Pulse.IsVisible) { ReturnFromPulse(); e.Handled = true; return; }
			if (bookIndex.Area is { } area && bookIndex.IsOpen) { ReturnFromBookIndex(area); e.Handled = true; return; }
		}
		// In the series workspace, Ctrl+Tab and Ctrl+Shift+Tab step forward and back through tabs.
		// Ctrl+Shift+L and the close-bracket keys also step forward, since only Shift with Tab
		// goes back. The key is handled even when leaving is refused.
		if (SeriesWorkspace.IsVisible &&
			((e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Tab) ||
			 (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift) &&
				(e.Key == Key.Tab || e.Key == Key.L ||
				 e.Key == Key.Oem6 || e.Key == Key.OemCloseBrackets))))
		{
			e.Handled = true;
			if (await CanLeaveSeriesWorkspaceAsync())
				SeriesWorkspace.CycleTab(e.KeyModifiers.HasFlag(KeyModifiers.Shift) && e.Key == Key.Tab);
			return;
		}
		// Ctrl+Alt+Tab with or without Shift. Masking out Shift lets both match.
		if (e.Key == Key.Tab &&
			(e.KeyModifiers & ~KeyModifiers.Shift) == (KeyModifiers.Control | KeyModifiers.Alt))
		{
			int direction = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1;
			if (DockFocusRing(direction))
				e.Handled = true;
			return;
		}
		// Every other key falls through to the shortcut table.
		if (TryResolveShortcut(e, out var action))
			await ExecuteAsync(action);
	}

	// The desk command a key names (for this tunnel handler and OnKeyDown): a manuscript mark only in the editor,
	// nothing while the introduction shows; the key is handled so the command runs once.
	private bool TryResolveShortcut(KeyEventArgs e, out DeskAction action)
	{
		action = default;
		// && binds before ||, so a manuscript mark is rejected unless the editor text area has
		// focus, while other matches pass.
		if (DeskCommands.Match(e.Key, e.KeyModifiers, mac) is not { } command ||
			DeskCommands.IsManuscriptMark(command.Action) && !Editor.TextArea.IsFocused)
			return false;
		e.Handled = true;
		action = command.Action;
		// Handled is set before this test, so the key is swallowed even while the introduction
		// blocks the command.
		return !Introduction.IsVisible;
	}

	private async void ReturnFromContinuity() { if (await Continuity.CanLeaveAsync()) ShowDesk(); }

	private async void ReturnFromPulse() { if (await Pulse.CanLeaveAsync()) ShowDesk(); }

	private async void ReturnFromBookIndex(BookIndexArea area)
	{
		// Hides the chapters pane only after the index agrees to be left, then puts focus back in
		// the manuscript.
		if (!await bookIndex.CanLeaveAsync()) return;
		chaptersVisible = false;
		ApplyPanes();
		FocusManuscript();
	}

	// Ctrl+Alt+Tab: moves focus to the next visible pane (index, manuscript, writing tools).
	private bool DockFocusRing(int direction)
	{
		Control[] ring = new Control[] { LibraryPane, Editor, ToolsTabs }.Where(c => c.IsEffectivelyVisible).ToArray();
		if (ring.Length == 0) return false;
		var focused = FocusManager?.GetFocusedElement() as Visual;
		// The current pane is the one that is, or contains, the focused element; -1 when focus is
		// elsewhere.
		var current = Array.FindIndex(ring, c => focused is not null && (ReferenceEquals(c, focused) || c.IsVisualAncestorOf(focused)));
		// With nothing focused, +1 starts at the first pane and -1 at the last. For 3 panes:
		// (-1+1+3)%3=0 and (0-1+3)%3=2. From the last pane, +1 wraps: (2+1+3)%3=0.
		var next = ring[((current < 0 ? (direction > 0 ? -1 : 0) : current) + direction + ring.Length) % ring.Length];
		if (ReferenceEquals(next, Editor)) { FocusManuscript(); return true; }
		// Other panes focus their first focusable, visible, enabled descendant. The result is
		// false when there is none or Focus fails.
		return next.GetVisualDescendants().OfType<InputElement>()
			.FirstOrDefault(c => c.Focusable && c.IsEffectivelyVisible && c.IsEffectivelyEnabled)?.Focus(NavigationMethod.Tab) == true;
	}

	public void OpenSettings() => ShowSettings(true);
}
