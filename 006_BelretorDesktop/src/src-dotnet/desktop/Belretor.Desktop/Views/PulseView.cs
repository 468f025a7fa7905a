/*
 * Saves a pulse point from the editor form and switches the view to a chosen analysis run.
 * SavePointAsync uses the shared busy flag and disables the editor controls for the whole save. It
 * builds a point from the form and sends it to the continuity service with the run's revision. It
 * then stores the returned run, clears the editor and re-renders. SelectAnalysisAsync compares
 * library, book and history version before and after its await, so a reply that arrives after the
 * user has moved on is dropped.
 */
using Avalonia.Controls;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class PulseView
{
	private async Task SavePointAsync()
	{
		if (busy || run is null || continuity is null || PointChapter.SelectedItem is not ChapterChoice chapter || PointTrack.SelectedItem is not TrackChoice track) return;
		busy = true;
		SavePointButton.IsEnabled = NewPointButton.IsEnabled = PointChapter.IsEnabled = PointTrack.IsEnabled = PointValue.IsEnabled = PointOffset.IsEnabled = PointNote.IsEnabled = false;
		try
		{
			// Use the hash recorded now for this chapter, falling back to the hash the edited
			// point already carried.
			var sourceHash = currentChapterHashes.GetValueOrDefault(chapter.Chapter.Id) ?? editingPoint?.SourceHash;
			var point = new LocalPulsePoint(
				editingPoint?.Id ?? Guid.NewGuid(),
				chapter.Chapter.Id,
				track.Id,
				(int)(PointValue.Value ?? 0),
				(int)(PointOffset.Value ?? 0),
				PointNote.Text ?? string.Empty,
				"author") { SourceHash = sourceHash };
			// When not re-anchoring and the chapter and word offset are unchanged, the point keeps
			// its earlier hash and evidence, so editing only the value, track or note leaves its
			// anchor as it was.
			if (!reanchorPoint && editingPoint is { } existing && existing.ChapterId == point.ChapterId && existing.OffsetWords == point.OffsetWords)
				point = point with { SourceHash = existing.SourceHash ?? run.SourceHashes.GetValueOrDefault(existing.ChapterId), Evidence = existing.Evidence };
			// When editing, the revision is derived from the point as it was before the edit, not
			// from the new values.
			var revision = DecisionRevision(editingPoint ?? point);
			run = await continuity.DecidePulsePointAsync(run.Id, point.Id, run.Revision, revision, point);
			LoadPoint(null);
			await RenderAsync();
			LiveTranslation.SetText(PulseStatus, () => L10n.T("Point saved."));
		}
		catch (Exception ex) { LiveTranslation.SetText(PulseStatus, () => L10n.Error(ex).ToString()); }
		finally { busy = false; SavePointButton.IsEnabled = NewPointButton.IsEnabled = PointChapter.IsEnabled = PointTrack.IsEnabled = PointValue.IsEnabled = PointOffset.IsEnabled = PointNote.IsEnabled = true; }
	}
	public async Task SelectAnalysisAsync(ILocalLibrary owner, Guid bookId, Guid runId, int expectedHistoryVersion)
	{
		if (library != owner || book?.Id != bookId || historySelectionVersion != expectedHistoryVersion || Dirty || continuity is null) return;
		var selected = (await continuity.ListPulseRunsAsync(bookId)).FirstOrDefault(row => row.Id == runId);
		// The same checks are repeated because the selection, book or unsaved edits may have
		// changed while the list was loading.
		if (selected is null || library != owner || book?.Id != bookId || historySelectionVersion != expectedHistoryVersion || Dirty) return;
		run = selected;
		LoadPoint(null);
		await ReloadAsync();
	}
}
