using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Belretor.Core;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Spelling;
using Belretor.Desktop.ViewModels;
using Belretor.Desktop.Views;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using Sentry;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// A press is remembered with its library, chapter and position so the release can confirm it
    /// is the same click.
    /// </summary>
    private sealed record ReferenceClick(ILocalLibrary Library, Guid ChapterId, Point Position);
    private sealed class ChapterSliceView : StackPanel
    {
        public ChapterSliceView(Guid chapterId) => ChapterId = chapterId;
        public Guid ChapterId { get; }
    }

    /// <summary>
    /// Opens the exact manuscript source of a report finding, then closes the
    /// pulse report it came from — only while that report, library, book and
    /// analysis run are all still the current ones.
    /// </summary>
    private async Task<bool> OpenExactContinuitySourceAsync(
        Guid bookId, LocalAnalysisEvidence evidence)
    {
        var owner = desk.Library;
        var book = Pulse.Book;
        if (owner == null || book?.Id != bookId) return false;
        var modal = reportWindow;
        var run = Pulse.SelectedRunId;
        // Checked before the open, inside it, and after it, because any await can switch the
        // report, library, book or run.
        bool IsCurrent() =>
            modal != null && reportWindow == modal
            && reportIdentity is { Kind: "pulse" } identity
            && identity.LibraryId == owner.Info.Id
            && identity.BookId == bookId
            && desk.Library == owner
            && Pulse.Book?.Id == bookId
            && Pulse.SelectedRunId == run;
        if (!IsCurrent()
            || !await OpenExactContinuitySourceAsync(book!, evidence, IsCurrent)
            || !IsCurrent()) return false;
        // modal cannot be null here because IsCurrent requires it.
        await modal!.RequestCloseAsync();
        FocusManuscript();
        return true;
    }

    /// <summary>
    /// Opens a book/chapter from the report as a prepared source; the report
    /// closes only once the manuscript actually arrived at that chapter.
    /// </summary>
    internal async void OpenContinuitySourceFromReport(Guid book, Guid? chapter)
    {
        var modal = reportWindow;
        if (!await PrepareProposalSourceAsync()) return;
        await OpenContinuitySourceAsync(book, chapter, null, true, null);
        var session = desk.Session;
        // With no session open, arrival counts only when no chapter was requested.
        var arrived = session == null
            ? chapter == null
            : session.Current?.Id == chapter;
        if (!arrived || modal == null) return;
        await modal.RequestCloseAsync();
        FocusManuscript();
    }
}
