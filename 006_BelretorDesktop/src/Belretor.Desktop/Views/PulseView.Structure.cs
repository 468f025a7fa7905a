/*
 * Loads a per-book structure snapshot in the background and shows it as chapter and scene rows,
 * while a decision history fills in 20 entries at a time behind a load-more button. Chapter scene
 * lists are filled only when a chapter is first expanded, 40 scenes at a time. Small nested
 * classes carry the state each click or expand handler needs. A StructureRender ties those
 * handlers to the snapshot, library and book they were built for, so stale rows do nothing after a
 * reload. LoadStructureAsync cancels any earlier read and uses a generation counter so only the
 * newest capture is applied.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;
using Belretor.Domain;

namespace Belretor.Desktop.Views;

public partial class PulseView : UserControl {
	private sealed class PointChoiceMatch {
		public LocalPulsePoint? point;

		/// <summary>
		/// The null-forgiving access means this must only be used when point is set;
		/// MatchesChapterIfAny is the variant that tolerates a missing point.
		/// </summary>
		internal bool MatchesChapter(PulseView.ChapterChoice choice) {
			return choice.Chapter.Id == point!.ChapterId;
		}

		internal bool MatchesChapterIfAny(PulseView.ChapterChoice choice) {
			return choice.Chapter.Id == point?.ChapterId;
		}

		internal bool MatchesTrack(PulseView.TrackChoice choice) {
			// A missing point or a null track both fall back to the "tension" track.
			return choice.Id == (point?.Track ?? "tension");
		}
	}

	private sealed class EditorFocusRequest {
		public PulseView view = null!;
		public Guid? requestedBook;
		public Guid? requestedPoint;

		internal void Apply() {
			// Focus is deferred, so it is applied only if the view is still visible and still
			// shows the same book and the same point being edited as when it was requested;
			// otherwise it would jump to unrelated content.
			if (!view.IsEffectivelyVisible || !(view.book?.Id == requestedBook) || !(view.editingPoint?.Id == requestedPoint)) {
				return;
			}

			view.PointEditor.BringIntoView();
			view.PointNote.Focus();
			view.PointNote.BringIntoView();
		}
	}

	private sealed class ErrorText {
		public Exception error = null!;

		internal string Describe() {
			return L10n.Error(error).ToString();
		}
	}

	private sealed class DecisionHistoryPage {
		public LocalPulseDecisionEntry[] entries = null!;
		public int page;
		public PulseView view = null!;

		internal void ShowNext() {
			// The page counter is absolute. With 45 entries, the first call shows 0–19 and sets
			// page to 20, the next shows 20–39, and the third shows 40–44, reaching 45 with no
			// further button.
			foreach (LocalPulseDecisionEntry entry in entries.Skip(page).Take(20)) {
				DecisionEntryText text = new DecisionEntryText { entry = entry };
				SelectableTextBlock block = new SelectableTextBlock {
					Text = text.Describe(),
					TextWrapping = TextWrapping.Wrap
				};
				view.PulseDecisionHistory.Children.Add(LiveTranslation.Text(block, text.Describe));
			}

			page = page + Math.Min(20, entries.Length - page);
			if (page < entries.Length) {
				// The button is appended after the batch so it always sits at the end of the list.
				DecisionHistoryMore more = new DecisionHistoryMore { history = this };
				Button button = new Button();
				button.Content = L10n.T("Load earlier decisions");
				more.more = LiveTranslation.Content(button, () => L10n.T("Load earlier decisions"));
				more.more.Click += more.LoadEarlier;
				view.PulseDecisionHistory.Children.Add(more.more);
			}
		}
	}

	private sealed class DecisionEntryText {
		public LocalPulseDecisionEntry entry = null!;

		internal string Describe() {
			// Produces "time · action · Track value/10" followed by the note on a new line. Any
			// action other than "remove" is labelled as an interpretation, and the track name is
			// capitalised before translation.
			string[] parts = new string[9] {
				entry.At.LocalDateTime.ToString("g"),
				" · ",
				L10n.T(entry.Action == "remove" ? "Remove point" : "Your interpretation"),
				" · ",
				L10n.T(char.ToUpperInvariant(entry.Point.Track[0]) + entry.Point.Track.Substring(1)),
				" ",
				entry.Point.Value.ToString(),
				"/10\n",
				entry.Point.Note
			};
			return string.Concat(parts);
		}
	}

	private sealed class DecisionHistoryMore {
		public Button more = null!;
		public PulseView.DecisionHistoryPage history = null!;

		internal void LoadEarlier(object? sender, RoutedEventArgs e) {
			// The old button is removed first so the next batch and its new button are appended in
			// order.
			history.view.PulseDecisionHistory.Children.Remove(more);
			history.ShowNext();
		}
	}

	private sealed class StructureRender {
		public PulseView view = null!;
		public LocalPulseStructureSnapshot saved = null!;
		public ILocalLibrary owner = null!;
		public int offset;

		internal bool IsCurrent() {
			// Reports true only while the view still holds this exact snapshot object and library
			// instance and its current book matches the snapshot's book; with no book open it is
			// false.
			if (ReferenceEquals(view.StructureSnapshot, saved) && ReferenceEquals(view.library, owner)) {
				Guid? id = view.book?.Id;
				Guid bookId = saved.BookId;
				if (id.HasValue) {
					return id.GetValueOrDefault() == bookId;
				}

				return false;
			}

			return false;
		}
	}

	private sealed class ChapterSceneList {
		public PulseChapterStructure chapter = null!;
		public PulseScene[] scenes = null!;
		public StackPanel rows = null!;
		public PulseView.StructureRender render = null!;

		internal void ShowScenes(int start) {
			SceneBatch batch = new SceneBatch { list = this, start = start };
			// Indexes are taken before skipping, so scene numbers stay absolute across batches.
			foreach ((PulseScene scene, int index) in scenes.Select((PulseScene s, int i) => (s, i)).Skip(batch.start).Take(40)) {
				SceneRow row = new SceneRow { batch = batch, scene = scene, index = index };
				Button button = new Button {
					HorizontalAlignment = HorizontalAlignment.Stretch,
					HorizontalContentAlignment = HorizontalAlignment.Stretch,
					Classes = { "quiet" },
					Content = LiveTranslation.Text(new TextBlock { TextWrapping = TextWrapping.Wrap }, row.Describe)
				};
				LiveTranslation.Name(button, row.Describe);
				button.Click += row.OpenSource;
				rows.Children.Add(button);
			}

			// With 95 scenes, start 0 shows 0–39, start 40 shows 40–79, and start 80 shows 80–94
			// with no button, since 120 is not below 95.
			if (batch.start + 40 < scenes.Length) {
				SceneListMore more = new SceneListMore { batch = batch };
				Button button = new Button { Classes = { "quiet" } };
				more.more = LiveTranslation.Content(button, () => L10n.T("Load more scenes"));
				more.more.Click += more.LoadMore;
				rows.Children.Add(more.more);
			}
		}

		internal string Describe() {
			return L10n.F("{0} · {1:N0} words · {2} scenes", chapter.Title, chapter.WordCount, scenes.Length) + " · " + PulseView.DialogueLabel(chapter.DialogueShare);
		}

		internal void LoadOnExpanding(object? sender, CancelRoutedEventArgs e) {
			// Fills the list lazily on first expand only; later expands find rows present and keep
			// what was already loaded.
			if (render.IsCurrent() && rows.Children.Count == 0) {
				ShowScenes(0);
			}
		}
	}

	private sealed class SceneBatch {
		public int start;
		public PulseView.ChapterSceneList list = null!;
	}

	private sealed class SceneRow {
		public int index;
		public PulseScene scene = null!;
		public PulseView.SceneBatch batch = null!;

		internal string Describe() {
			// The dialogue share is looked up by chapter id and scene start offset in the
			// snapshot.
			return L10n.F("Scene {0} · {1:N0} words", index + 1, scene.WordCount) + " · " + PulseView.DialogueLabel(batch.list.render.saved.SceneDialogueShares[(batch.list.chapter.Id, scene.StartChar)]);
		}

		internal async void OpenSource(object? sender, RoutedEventArgs? e) {
			StructureRender render = batch.list.render;
			if (!render.IsCurrent()) {
				return;
			}

			// The excerpt is capped at 2000 characters, and a trailing high surrogate is dropped
			// so a surrogate pair is not split, for example cutting to 1999 when index 1999 is
			// one.
			int length = Math.Min(2000, scene.Body.Length);
			if (length > 0 && char.IsHighSurrogate(scene.Body[length - 1])) {
				length--;
			}

			if (length == 0) {
				return;
			}

			LocalAnalysisEvidence evidence = new LocalAnalysisEvidence(Guid.Empty, batch.list.chapter.Id, render.saved.SourceHashes[batch.list.chapter.Id], scene.StartChar, scene.Body.Substring(0, length));
			// Without an exact-source opener, the view only raises the position request and skips
			// evidence matching.
			if (render.view.OpenExactSource == null) {
				render.view.SourcePositionRequested?.Invoke(render.saved.BookId, batch.list.chapter.Id, scene.StartChar);
				return;
			}

			// The status is shown only if the open failed and the rows are still current, so a
			// reload in between suppresses it.
			if (!await render.view.OpenExactSource(render.saved.BookId, evidence) && render.IsCurrent()) {
				LiveTranslation.SetText(render.view.PulseStatus, () => L10n.T("The exact source changed or is missing. Your current draft is unchanged."));
			}
		}
	}

	private sealed class SceneListMore {
		public Button more = null!;
		public PulseView.SceneBatch batch = null!;

		internal void LoadMore(object? sender, RoutedEventArgs e) {
			if (!batch.list.render.IsCurrent()) {
				return;
			}

			batch.list.rows.Children.Remove(more);
			batch.list.ShowScenes(batch.start + 40);
		}
	}

	private sealed class StructureBandsMore {
		public Button more = null!;
		public PulseView.StructureRender render = null!;

		internal void LoadMore(object? sender, RoutedEventArgs e) {
			if (!render.IsCurrent()) {
				return;
			}

			render.view.PulseStructureBands.Children.Remove(more);
			render.view.RenderStructureBands(render.offset + 20);
		}
	}

	private async Task LoadStructureAsync() {
		ILocalLibrary? owner = library;
		if (owner == null) {
			return;
		}

		LocalBook? current = book;
		if (current == null) {
			return;
		}

		// Cancelling the previous read and bumping the generation lets only the latest call apply
		// its result.
		structureRead?.Cancel();
		using CancellationTokenSource read = new CancellationTokenSource();
		structureRead = read;
		int generation = ++structureGeneration;
		PulseRefreshStructureButton.IsEnabled = false;
		PulseStructureStatus.IsVisible = false;
		try {
			try {
				LocalPulseStructureSnapshot snapshot = await LocalPulseStructure.CaptureAsync(owner, current, read.Token);
				// Results are dropped if this read was cancelled or superseded, or if the library
				// or book changed while capturing.
				if (read.IsCancellationRequested || generation != structureGeneration || owner != library || book?.Id != current.Id) {
					return;
				}

				StructureSnapshot = snapshot;
				RefreshStructurePresentation();
				PulseStructureBands.Children.Clear();
				// Bands are rendered only when the disclosure is open.
				if (PulseStructureDisclosure.IsExpanded) {
					RenderStructureBands(0);
				}
			} catch (OperationCanceledException) {
			} catch (Exception error) {
				// Errors are shown under the same conditions as results, so a failure of a
				// superseded read stays silent.
				if (generation == structureGeneration && owner == library && book?.Id == current.Id) {
					PulseStructureStatus.Text = L10n.Error(error).ToString();
					PulseStructureStatus.IsVisible = true;
				}
			}
		} finally {
			// Only the read still registered resets the field and re-enables refresh; an older
			// read finishing late leaves the newer one's state alone.
			if (ReferenceEquals(structureRead, read)) {
				structureRead = null;
				PulseRefreshStructureButton.IsEnabled = true;
			}
		}
	}
}
