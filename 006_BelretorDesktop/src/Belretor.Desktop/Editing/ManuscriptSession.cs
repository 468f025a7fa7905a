/*
 * Holds one chapter's editable title and body next to the last chapter loaded from or saved to the
 * local library, and reports a state and localized message through Changed. Each public async
 * operation takes a single-slot semaphore, so saves, flushes, opens, reloads, restores and splits
 * run one at a time. They share SaveCoreAsync and FlushCoreAsync, which assume the semaphore is
 * already held. Edit takes no lock and can change the text while a save is awaited, so saving
 * repeats until the text matches. Conflict refuses further saves and flushes until a load resets
 * the state.
 */
using Belretor.Core.Library;
using Belretor.Desktop.Diagnostics;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Editing;
/// <summary>Coordinates one manuscript with its dirty text, revision, and save state.</summary>
public sealed class ManuscriptSession(ILocalLibrary library)
{
    private ILocalLibrary library = library;
    /// <summary>
    /// SemaphoreSlim is not reentrant. Code holding it must call the core methods, never the public
    /// wrappers, or it waits on itself.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1, 1);
    private LocalizedText message = new("Saved");
    public event Action? Changed;
    public LocalChapter? Current { get; private set; }
    public string Title { get; private set; } = "";
    public string Body { get; private set; } = "";
    /// <summary>
    /// This compares against the last loaded or saved chapter, and is false while no chapter is
    /// open.
    /// </summary>
    public bool IsDirty => Current is not null && (Title != Current.Title || Body != Current.BodyMarkdown);
    public ManuscriptState State { get; private set; }
    public string Message => message.ToString();

    public void Edit(string title, string body)
    {
        if (Current is null) return;
        Title = title; Body = body;
        // Conflict and Error keep their state and message so the warning stays visible. Listeners
        // are still notified of the new text.
        if (State is ManuscriptState.Conflict or ManuscriptState.Error) { Changed?.Invoke(); return; }
        // During a save the state stays Saving with a note that another save follows.
        // SaveCoreAsync recomputes the state from IsDirty when it finishes.
        SetState(State is ManuscriptState.Saving ? ManuscriptState.Saving : IsDirty ? ManuscriptState.Unsaved : ManuscriptState.Saved,
            State is ManuscriptState.Saving ? L10n.M("Saving · Will save again") : IsDirty ? L10n.M("Unsaved") : L10n.M("Saved"));
    }

    public async Task<bool> SaveAsync(string source = "save")
    {
        await operations.WaitAsync();
        try { return await SaveCoreAsync(source); }
        finally { operations.Release(); }
    }

    public async Task<bool> FlushAsync()
    {
        await operations.WaitAsync();
        try { return await FlushCoreAsync(); }
        finally { operations.Release(); }
    }

    public async Task<bool> OpenAsync(Guid id)
    {
        await operations.WaitAsync();
        try
        {
            // Pending text is written before switching. If the flush fails, the current chapter
            // stays open and nothing is read.
            if (!await FlushCoreAsync()) return false;
            try
            {
                var chapter = await library.ReadChapterAsync(id);
                // An edit may have raced the read; never let it overwrite new text.
                if (IsDirty)
                {
                    SetState(ManuscriptState.Unsaved, L10n.M("Unsaved · Finish the current edit before switching chapters"));
                    return false;
                }
                Load(chapter);
                return true;
            }
            catch (Exception exception)
            {
                DesktopSentry.Capture(exception, DesktopOperation.ChapterOpen);
                SetState(ManuscriptState.Error, L10n.Error(exception));
                return false;
            }
        }
        finally { operations.Release(); }
    }

    public async Task ReloadAsync()
    {
        await operations.WaitAsync();
        // There is no flush here. Load replaces Title and Body with the disk text and resets
        // Conflict or Error to Saved.
        try { if (Current is not null) Load(await library.ReadChapterAsync(Current.Id)); }
        catch (Exception exception) { DesktopSentry.Capture(exception, DesktopOperation.ChapterReload); SetState(ManuscriptState.Error, L10n.Error(exception)); }
        finally { operations.Release(); }
    }

    public async Task<bool> RestoreAsync(Guid revisionId)
    {
        await operations.WaitAsync();
        try
        {
            // Flushing first makes Current.Revision the revision that holds the latest text before
            // it is sent with the restore.
            if (!await FlushCoreAsync() || Current is null) return false;
            SetState(ManuscriptState.Saving, L10n.M("Restoring revision…"));
            var result = await library.RestoreRevisionAsync(Current.Id, revisionId, Current.Revision);
            if (result.Status == LocalSaveStatus.Conflict)
            {
                MarkConflict(result);
                return false;
            }
            // A result that is not a conflict is expected to carry the restored chapter.
            Load(result.Current!);
            return true;
        }
        catch (Exception exception)
        {
            DesktopSentry.Capture(exception, DesktopOperation.ChapterRestore);
            SetState(ManuscriptState.Error, L10n.Error(exception));
            return false;
        }
        finally { operations.Release(); }
    }

    public async Task<LocalChapterSplitResult?> SplitAsync(int breakOffset, string breakMarkdown, string newTitle)
    {
        await operations.WaitAsync();
        try
        {
            // Body is captured before the flush because breakOffset refers to the text the caller
            // saw. If an edit changed Body during the flush, the split is abandoned.
            var markdown = Body;
            if (!await FlushCoreAsync() || Current is null || Body != markdown) return null;
            SetState(ManuscriptState.Saving, L10n.M("Creating chapter…"));
            var result = await library.SplitChapterAsync(new LocalChapterSplit(
                Current.Id, Current.Revision, Current.ContentHash,
                breakOffset, breakMarkdown, newTitle));
            if (result.Status == LocalSaveStatus.Conflict)
            {
                SetState(ManuscriptState.Conflict, L10n.M("The disk version changed. Your draft remains here. " +
                    "Copy any later edits before choosing Reload disk version."));
                return null;
            }
            Load(result.Next!);
            return result;
        }
        catch (Exception exception)
        {
            DesktopSentry.Capture(exception, DesktopOperation.ChapterSplit);
            // A failed split enters Conflict rather than Error, so saves and flushes are refused
            // until the chapter is reloaded.
            SetState(ManuscriptState.Conflict, L10n.M("Could not finish the chapter break: {0}. Your draft remains here. Copy any later edits, then choose Reload disk version to complete recovery.", L10n.Error(exception)));
            return null;
        }
        finally { operations.Release(); }
    }

    private async Task<bool> FlushCoreAsync()
    {
        if (State is ManuscriptState.Conflict) return false;
        // Each successful save updates Current, so the loop ends once no edit arrived during the
        // await. A conflict or error returns false and stops it.
        while (IsDirty)
            if (!await SaveCoreAsync()) return false;
        return true;
    }

    private async Task<bool> SaveCoreAsync(string source = "save")
    {
        if (State is ManuscriptState.Conflict) return false;
        // Autosave of unchanged text succeeds without writing. An explicit save writes even when
        // the text is clean.
        if (Current is null || (source == "autosave" && !IsDirty)) return true;
        // The draft captures Title and Body at this moment. Anything typed during the await stays
        // dirty afterwards.
        var draft = new LocalChapterDraft(Current.Id, Current.Revision, Current.ContentHash, Title, Body, source);
        SetState(ManuscriptState.Saving, L10n.M("Saving…"));
        try
        {
            var result = await library.SaveChapterAsync(draft);
            if (result.Status == LocalSaveStatus.Conflict) { MarkConflict(result); return false; }
            Current = result.Current;
            // If text was typed during the save, Current now holds the older text. IsDirty is then
            // true and the state becomes Unsaved.
            SetState(IsDirty ? ManuscriptState.Unsaved : ManuscriptState.Saved,
                IsDirty ? L10n.M("Unsaved · Will save again") : L10n.M("Saved"));
            return true;
        }
        catch (Exception exception)
        {
            DesktopSentry.Capture(exception, DesktopOperation.ChapterSave);
            SetState(ManuscriptState.Error, L10n.M("Could not save: {0}", L10n.Error(exception)));
            return false;
        }
    }

    private void MarkConflict(LocalSaveResult result) => SetState(ManuscriptState.Conflict,
        L10n.M("Conflict: the disk version changed. Your attempted draft is preserved at {0}. Your text remains here. Copy any later edits before choosing Reload disk version.", result.ConflictCopyPath));
    private void Load(LocalChapter chapter)
    {
        // Load is the only path that leaves Conflict or Error, and it resets the state to Saved.
        Current = chapter; Title = chapter.Title; Body = chapter.BodyMarkdown; SetState(ManuscriptState.Saved, L10n.M("Saved"));
    }
    private void SetState(ManuscriptState state, LocalizedText message)
    { State = state; this.message = message; Changed?.Invoke(); }
}
