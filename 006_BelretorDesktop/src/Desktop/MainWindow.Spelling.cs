/*
 * Runs spell checking for the manuscript editor and also holds the shutdown freeze and
 * typing-sound hooks. Edits to the editor document shift or reset the spelling session, and a
 * restartable delay timer then calls ScanSpellingAsync. The session's Changed event drives
 * ShowSpellingFindings, which updates the spelling panel and starts a background suggestion lookup
 * for the current issue. Shared fields link the asynchronous steps: spellingScope and
 * CurrentSpellingScope detect project or chapter switches, and suggestionGeneration is bumped to
 * discard late suggestion results. Most handlers do nothing until InitialiseSpelling has set
 * personalWords, and they stop once spellingClosed is set.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Belretor.Core.Library;
using Belretor.Desktop.Spelling;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Views;
using Belretor.Desktop.Localization;
using Belretor.Domain;
using Belretor.Persistence.Sqlite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Belretor.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Disables the window content and stops the autosave, workspace-save and cloud timers. The
    /// earlier states are recorded only while updatePrepared is false, so a repeated freeze does
    /// not save the already-disabled state as the one to restore.
    /// </summary>
    private void FreezeForShutdown()
    {
        if (!updatePrepared)
        {
            shutdownSurface = Content as Control;
            // When Content is not a Control, there is nothing to disable, and the saved flag
            // defaults to true.
            shutdownSurfaceEnabled = shutdownSurface?.IsEnabled ?? true;
            resumeAutosave = autosave.IsEnabled;
            resumeWorkspaceSave = workspaceSave.IsEnabled;
            resumeCloudTimer = cloudTimer.IsEnabled;
        }
        if (shutdownSurface is not null) shutdownSurface.IsEnabled = false;
        autosave.Stop();
        workspaceSave.Stop();
        cloudTimer.Stop();
    }

    /// <summary>
    /// Reverses FreezeForShutdown. It restarts only the timers that were running when the states
    /// were recorded, while the editor and chapter title are made writable whatever they were
    /// before.
    /// </summary>
    private void RestoreAfterUpdatePreparation()
    {
        updatePrepared = false;
        if (shutdownSurface is not null) shutdownSurface.IsEnabled = shutdownSurfaceEnabled;
        Editor.IsReadOnly = ChapterTitle.IsReadOnly = false;
        if (resumeAutosave) autosave.Start();
        if (resumeWorkspaceSave) workspaceSave.Start();
        if (resumeCloudTimer) cloudTimer.Start();
        UpdateControls();
    }

    private void InitialiseSpelling(SpellingWords words)
    {
        personalWords = words;
        spellingScope = CurrentSpellingScope;
        spellingSettings = Settings.FindControl<SpellingSettingsView>("SpellingSettings")!;
        spellingSettings.Configure(words);
        spellingSettings.ImportRequested += async () => await ImportSpellingWordsAsync();
        spellingSettings.ExportRequested += async () => await ExportSpellingWordsAsync();
        Editor.TextArea.TextView.BackgroundRenderers.Add(new SpellingRenderer(Editor, spellingSession));
        // While updating is set, the edit is not applied to the findings: the session is reset and
        // the current and suggestion targets are dropped. Otherwise Edit adjusts the existing
        // findings by the changed range.
        Editor.Document.Changed += (_, change) =>
        {
            if (updating)
            {
                spellingSession.Reset();
                spellingCurrent = suggestionTarget = null;
            }
            else spellingSession.Edit(change.Offset, change.RemovalLength, change.InsertedText.Text);
            if (editorPreferences.Current.LiveSpelling) QueueSpelling();
        };
        // The delay is a one-shot debounce: it stops itself before scanning, so it fires once per
        // pause in typing.
        spellingDelay.Tick += async (_, _) => { spellingDelay.Stop(); await ScanSpellingAsync(); };
        spellingSession.Changed += ShowSpellingFindings;
        ToolsTabs.SelectionChanged += (_, _) => UpdateSpellingPresentation();
        words.Changed += PersonalSpellingChanged;
        desk.ReferencesChanged += SpellingReferencesChanged;
        // PropertyChanged fires for any desk property, so only a change in the (project, chapter)
        // tuple counts. A real switch closes spelling as navigation, which resets the session
        // before a live rescan is queued.
        desk.PropertyChanged += (_, _) =>
        {
            var scope = CurrentSpellingScope;
            if (scope == spellingScope) return;
            spellingScope = scope;
            FinishSpelling(navigation: true);
            if (editorPreferences.Current.LiveSpelling) QueueSpelling();
        };
        SpellingPanel.ReplaceRequested += (issue, replacement) => ReplaceSpelling(issue, replacement, returnToEditor: false);
        // The IsCurrent check drops panel requests whose issue no longer matches the editor text.
        SpellingPanel.IgnoreRequested += (issue, all) => { if (spellingSession.IsCurrent(issue, Editor.Text)) spellingSession.Ignore(issue, all); };
        SpellingPanel.LearnRequested += issue => LearnSpelling(issue.Word);
        SpellingPanel.NavigateRequested += NavigateSpelling;
        SpellingPanel.RunRequested += async () => await FocusSpellingAsync();
        SpellingPanel.DoneRequested += () => FinishSpelling(navigation: false);
        SpellingPanel.SettingsRequested += () =>
        {
            OpenSettings();
            Settings.FindControl<ListBox>("SectionPicker")!.SelectedIndex = 1;
        };
        // Clearing the pointer offset lets a later keyboard-opened menu fall back to the caret.
        selectionMenu.Closed += (_, _) =>
        {
            spellingMenuOffset = null;
            spellingMenuFromPointer = false;
        };
        L10n.Current.Changed += RefreshSpellingLanguage;
        // Bumping suggestionGeneration makes any suggestion lookup still in flight discard its
        // result. The handlers on words, desk and L10n.Current are removed so those objects no
        // longer call into the closed window.
        Closed += (_, _) =>
        {
            spellingClosed = true;
            spellingDelay.Stop();
            spellingSession.Dispose();
            suggestionGeneration++;
            words.Changed -= PersonalSpellingChanged;
            desk.ReferencesChanged -= SpellingReferencesChanged;
            L10n.Current.Changed -= RefreshSpellingLanguage;
        };
        UpdateSpellingPresentation();
        if (words.LoadError is not null) desk.SetNotice(L10n.M(words.LoadError));
        if (editorPreferences.Current.LiveSpelling) QueueSpelling();
    }

    /// <summary>
    /// The spelling tools replace the selection chat only while the spelling tab is both visible
    /// and selected; the writing-tools links are hidden in both cases.
    /// </summary>
    private void UpdateSpellingPresentation()
    {
        bool spelling = SpellingTab.IsVisible && ReferenceEquals(ToolsTabs.SelectedItem, SpellingTab);
        SpellingToolsHost.IsVisible = spelling;
        SelectionChat.IsVisible = !spelling;
        WritingToolsLinks.IsVisible = false;
    }

    /// <summary>
    /// Either id is null when no library or no current chapter is open. The tuple is compared by
    /// value with == to detect a switch.
    /// </summary>
    private (Guid? Project, Guid? Chapter) CurrentSpellingScope =>
        (desk.Library?.Info.Id, desk.Session?.Current?.Id);

    /// <summary>
    /// Routes Ctrl+Z (Cmd+Z on mac) to the editor's undo, and the same keys with Shift to redo,
    /// while focus is inside the spelling panel. Undo then reaches replacements made from the
    /// panel. It returns true only when it handled the key and the editor is writable and idle.
    /// </summary>
    private bool TrySpellingUndo(KeyEventArgs e)
    {
        if (!ReferenceEquals(ToolsTabs.SelectedItem, SpellingTab) ||
            !SpellingPanel.IsKeyboardFocusWithin || Editor.IsReadOnly || desk.Busy ||
            desk.HasConflict) return false;
        var modifier = mac ? KeyModifiers.Meta : KeyModifiers.Control;
        if (e.Key == Key.Z && e.KeyModifiers == modifier)
        {
            Editor.Undo();
            return true;
        }
        if (e.Key == Key.Z && e.KeyModifiers == (modifier | KeyModifiers.Shift))
        {
            Editor.Redo();
            return true;
        }
        return false;
    }

    private void RefreshSpellingLanguage()
    {
        // The work is posted to the UI thread, and the closed check runs when the posted work
        // executes, not when it is queued.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (spellingClosed) return;
            ShowSpellingFindings();
            spellingSettings.RefreshLanguage();
        });
    }

    /// <summary>
    /// Known words are the personal words plus every word token of each Bible entry's terms, so a
    /// multi-word term contributes its separate words. The result is copied into an array, so the
    /// session receives a fixed snapshot.
    /// </summary>
    private IEnumerable<string> KnownSpellingWords() => (personalWords?.Words ?? []).Concat(BibleMentionRules.Terms(
        from entry in desk.BibleEntries
        select new BibleMentionEntry(entry.Id, entry.EntryType, entry.Title,
            entry.BodyMarkdown, entry.Aliases))
        .SelectMany(term => SpellingTokeniser.Tokens(term.Text, default))
        .Select(token => token.Word)).ToArray();

    private void QueueSpelling()
    {
        if (spellingClosed) return;
        // Stopping before starting restarts the interval, so steady typing keeps pushing the scan
        // back.
        spellingDelay.Stop();
        spellingDelay.Start();
    }

    /// <summary>
    /// Findings for words now in the personal list are removed at once instead of waiting for the
    /// next scan.
    /// </summary>
    private void PersonalSpellingChanged()
    {
        spellingSession.Invalidate();
        suggestionTarget = null;
        suggestionGeneration++;
        spellingSettings.RefreshWords();
        spellingSession.RemoveKnown(KnownSpellingWords());
        if (editorPreferences.Current.LiveSpelling) QueueSpelling();
    }

    private void SpellingReferencesChanged()
    {
        spellingSession.Invalidate();
        suggestionGeneration++;
        suggestionTarget = null;
        spellingSession.RemoveKnown(KnownSpellingWords());
        if (editorPreferences.Current.LiveSpelling) QueueSpelling();
    }

    /// <summary>
    /// wasLive is the previous LiveSpelling value. Turning live checking off closes spelling as
    /// navigation. When it was already off and the spelling tab is open, the scan runs at once
    /// without the delay.
    /// </summary>
    private void RefreshSpellingOptions(bool wasLive)
    {
        if (personalWords is null) return;
        spellingDelay.Stop();
        spellingSession.Reset();
        suggestionGeneration++;
        suggestionTarget = null;
        if (editorPreferences.Current.LiveSpelling) QueueSpelling();
        else
        {
            if (wasLive) FinishSpelling(navigation: true);
            else if (SpellingTab.IsVisible) _ = ScanSpellingAsync();
        }
    }

    private async Task ScanSpellingAsync()
    {
        spellingDelay.Stop();
        // Scanning needs an open chapter and either an open spelling tab or live checking. The
        // last argument to CheckAsync is true for manual (non-live) runs.
        if (spellingClosed || !desk.HasChapter || (!SpellingTab.IsVisible &&
            !editorPreferences.Current.LiveSpelling)) return;
        // The scope is captured before the await, so a failure that arrives after a chapter switch
        // or close is not reported against the new state. Exception types other than the four
        // listed propagate to the caller.
        var scope = CurrentSpellingScope;
        try
        {
            await spellingSession.CheckAsync(Editor.Text, editorPreferences.Current.SpellingLanguage,
                KnownSpellingWords(), !editorPreferences.Current.LiveSpelling);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or InvalidOperationException)
        {
            if (scope != CurrentSpellingScope || spellingClosed) return;
            spellingSession.Reset();
            SpellingPanel.SetError();
            desk.SetNotice(L10n.M("Spelling could not be checked. Your draft is unchanged. Try again."));
        }
    }

    /// <summary>
    /// Keeps the panel on the same issue when the findings change. For example, if the current
    /// issue was at index 3 and an earlier one is ignored, it is found at index 2 and the index
    /// follows it.
    /// </summary>
    private void ShowSpellingFindings()
    {
        if (spellingClosed || personalWords is null) return;
        // Invalidates the selection layer so the text view redraws with the new findings.
        Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
        if (spellingCurrent is not null)
        {
            int found = spellingSession.Issues.ToList().IndexOf(spellingCurrent);
            if (found >= 0) spellingIndex = found;
        }
        // With no issues the index clamps to 0, and ElementAtOrDefault then yields null, so the
        // panel shows no current issue.
        spellingIndex = Math.Clamp(spellingIndex, 0, Math.Max(0, spellingSession.Issues.Count - 1));
        spellingCurrent = spellingSession.Issues.ElementAtOrDefault(spellingIndex);
        SpellingPanel.Show(spellingCurrent, spellingIndex, spellingSession.Issues.Count,
            spellingSession.IsChecking, spellingSession.NeedsRerun, editorPreferences.Current.LiveSpelling);
        // suggestionTarget ensures each issue triggers only one lookup, and no lookup starts while
        // a check is running.
        if (SpellingTab.IsVisible && !spellingSession.IsChecking &&
            spellingCurrent is { } issue && suggestionTarget != issue)
        {
            suggestionTarget = issue;
            _ = LoadSpellingSuggestionsAsync(issue);
        }
    }

    private async Task LoadSpellingSuggestionsAsync(SpellingIssue issue)
    {
        // Each lookup takes a new generation. Its result is applied only if no newer lookup or
        // reset has happened, the scope is unchanged and the issue still matches the text. Suggest
        // runs on the thread pool, and failures of the listed types leave the panel without
        // suggestions.
        long generation = ++suggestionGeneration;
        var scope = CurrentSpellingScope;
        string language = editorPreferences.Current.SpellingLanguage;
        try
        {
            var suggestions = await Task.Run(() => spellingEngine.Suggest(language, issue.Word));
            if (!spellingClosed && generation == suggestionGeneration && scope == CurrentSpellingScope &&
                spellingSession.IsCurrent(issue, Editor.Text))
                SpellingPanel.SetSuggestions(issue, suggestions);
        }
        catch (Exception e) when (e is IOException or ArgumentException or InvalidOperationException) { }
    }

    private void NavigateSpelling(int direction)
    {
        if (spellingSession.Issues.Count == 0) return;
        // Clearing spellingCurrent stops ShowSpellingFindings from snapping back to the old issue.
        spellingCurrent = null;
        // Adding Count before the modulo keeps a backward step non-negative, so navigation wraps
        // around. For example, with 5 issues, index 0 and direction -1, the result is (0 - 1 + 5)
        // % 5 = 4.
        spellingIndex = (spellingIndex + direction + spellingSession.Issues.Count) % spellingSession.Issues.Count;
        ShowSpellingFindings();
        SelectSpellingWord();
    }

    private void SelectSpellingWord()
    {
        if (spellingCurrent is not { } issue || !spellingSession.IsCurrent(issue, Editor.Text)) return;
        Editor.Select(issue.Start, issue.Length);
        RevealDocument(issue.Start);
    }

    private void ReplaceSpelling(SpellingIssue issue, string replacement, bool returnToEditor = true)
    {
        // The replacement goes through the document, so the Changed handler shifts the remaining
        // findings. The inserted text is then selected.
        if (desk.Busy || desk.HasConflict || Editor.IsReadOnly || !spellingSession.IsCurrent(issue, Editor.Text)) return;
        Editor.Document.Replace(issue.Start, issue.Length, replacement);
        Editor.Select(issue.Start, replacement.Length);
        if (returnToEditor) FocusManuscript();
    }

    private void LearnSpelling(string word)
    {
        if (personalWords is null) return;
        try
        {
            personalWords.Add(word);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Messages from argument and invalid-operation failures are shown as they are. Storage
            // failures get a fixed notice saying the earlier words are unchanged.
            desk.SetNotice(L10n.M(e is ArgumentException or InvalidOperationException ? e.Message :
                "Your dictionary could not be saved. Your previous words are unchanged."));
        }
    }

    /// <summary>
    /// navigation true is used for scope or option changes and always resets the session. false is
    /// used for the user's Done: it keeps live findings, restores the pane layout recorded before
    /// spelling opened and returns focus to the manuscript.
    /// </summary>
    private void FinishSpelling(bool navigation)
    {
        bool opened = SpellingTab.IsVisible;
        SpellingTab.IsVisible = false;
        if (ReferenceEquals(ToolsTabs.SelectedItem, SpellingTab))
            ToolsTabs.SelectedItem = tabBeforeSpelling ?? ToolsTabs.Items[0];
        UpdateSpellingPresentation();
        spellingCurrent = suggestionTarget = null;
        suggestionGeneration++;
        if (navigation || !editorPreferences.Current.LiveSpelling)
        {
            spellingDelay.Stop();
            spellingSession.Reset();
        }
        if (!navigation && opened)
        {
            toolsVisible = toolsBeforeSpelling;
            chaptersVisible = chaptersBeforeSpelling;
            focusMode = focusBeforeSpelling;
            // Below 1180 pixels wide, both side panes are not restored together; the chapters pane
            // is dropped.
            if (Bounds.Width < 1180 && chaptersVisible && toolsVisible) chaptersVisible = false;
            ApplyPanes();
        }
        if (!navigation) FocusManuscript();
    }

    private void AddSpellingMenu(List<Control> items)
    {
        if (personalWords is null || !desk.HasChapter || !DeskGrid.IsVisible) return;
        // A menu opened by the pointer away from any text offset gets no spelling items.
        if (spellingMenuFromPointer && spellingMenuOffset is null) return;
        int offset = spellingMenuOffset ?? Editor.CaretOffset;
        // Both ends are inclusive, so a caret just after the last letter still matches the word.
        var issue = spellingSession.Issues.FirstOrDefault(i => offset >= i.Start && offset <= i.End);
        // The scope is captured when the menu is built, so "Add to dictionary" does nothing if it
        // is clicked after a project or chapter switch.
        var scope = CurrentSpellingScope;
        if (issue is not null)
        {
            // The submenu starts with a disabled placeholder that LoadSuggestionsAsync is given to
            // fill.
            var suggestions = new MenuItem
            {
                Header = L10n.T("Spelling suggestions"),
                ItemsSource = new[] { new MenuItem { Header = L10n.T("Checking spelling…"), IsEnabled = false } }
            };
            items.Add(suggestions);
            _ = LoadSuggestionsAsync(issue, scope, suggestions);
            Item("Ignore once", () =>
            {
                if (spellingSession.IsCurrent(issue, Editor.Text)) spellingSession.Ignore(issue);
            });
            Item("Ignore all in this chapter", () =>
            {
                if (spellingSession.IsCurrent(issue, Editor.Text)) spellingSession.Ignore(issue, all: true);
            });
            Item("Add to dictionary", () =>
            {
                if (scope == CurrentSpellingScope && spellingSession.IsCurrent(issue, Editor.Text)) LearnSpelling(issue.Word);
            });
            items.Add(new Separator());
        }
        // Tokenises the whole line holding the offset, with the offset clamped to the document
        // length, to find the word under it even when that word is not a finding. This is what
        // lets known words offer "Remove from dictionary".
        var personal = SpellingTokeniser.Tokens(Editor.Document.GetText(Editor.Document.GetLineByOffset(Math.Clamp(offset, 0, Editor.Document.TextLength))), default)
            .FirstOrDefault(i => IssueCoversLineOffset(i, offset));
        // The personal-list match ignores case.
        if (personal is not null && personalWords.Words.Any(w => string.Equals(w, personal.Word, StringComparison.OrdinalIgnoreCase)))
        {
            Item("Remove from dictionary", () =>
            {
                try
                {
                    personalWords.Remove(personal.Word);
                    if (scope == CurrentSpellingScope)
                    {
                        spellingSession.RemoveKnown([personal.Word]);
                        ShowSpellingFindings();
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
                {
                    desk.SetNotice(L10n.M(e is ArgumentException or InvalidOperationException ? e.Message :
                        "Your dictionary could not be saved. Your previous words are unchanged."));
                }
            });
            items.Add(new Separator());
        }

        // Localises the header and adds a clickable item to the menu being built.
        void Item(string header, Action action)
        {
            var item = new MenuItem { Header = L10n.T(header) };
            item.Click += (_, _) => action();
            items.Add(item);
        }
    }

    /// <summary>
    /// Imports one .txt word list into the personal words. Decoding is strict UTF-8, so invalid
    /// bytes raise DecoderFallbackException, which is an ArgumentException and is shown as a status
    /// message.
    /// </summary>
    private async Task ImportSpellingWordsAsync()
    {
        if (personalWords is null) return;
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = L10n.T("Import word list"), AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("Text") { Patterns = ["*.txt"] }]
            });
            if (files.Count == 0) return;
            string text;
            await using (var input = await files[0].OpenReadAsync())
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[8 * 1024];
                int read;
                while ((read = await input.ReadAsync(chunk)) > 0)
                {
                    // The size is checked before each write. For example, with 1,044,480 bytes
                    // buffered and 8,192 just read, the total is 1,052,672, which exceeds
                    // 1,048,576 and rejects the file.
                    if (buffer.Length + read > 1024 * 1024)
                        throw new ArgumentException("Choose a word list smaller than 1 MB.");
                    buffer.Write(chunk, 0, read);
                }
                text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(buffer.ToArray());
                spellingSettings.Run(() => personalWords.Import(text));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            spellingSettings.SetStatus(e is ArgumentException ? e.Message :
                "The word list could not be opened. Your previous words are unchanged.");
        }
    }

    private async Task ExportSpellingWordsAsync()
    {
        if (personalWords is null) return;
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = L10n.T("Export word list"), SuggestedFileName = "Belretor-personal-words.txt",
                DefaultExtension = "txt"
            });
            if (file is null) return;
            await using var stream = await file.OpenWriteAsync();
            // Truncates an existing file so a longer earlier export leaves no trailing bytes.
            stream.SetLength(0);
            await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(personalWords.Export()));
            spellingSettings.SetStatus("Word list exported.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            spellingSettings.SetStatus("The word list could not be exported. Try another location.");
        }
    }

    private void InitialiseTyping()
    {
        // The handlers tunnel and set handledEventsToo to true, so they see keystrokes before the
        // editor and the title box and even if those controls mark the events handled.
        Editor.TextArea.AddHandler(InputElement.TextInputEvent, TypingText, RoutingStrategies.Tunnel, true);
        Editor.TextArea.AddHandler(InputElement.KeyDownEvent, TypingKey, RoutingStrategies.Tunnel, true);
        ChapterTitle.AddHandler(InputElement.TextInputEvent, TypingText, RoutingStrategies.Tunnel, true);
        ChapterTitle.AddHandler(InputElement.KeyDownEvent, TypingKey, RoutingStrategies.Tunnel, true);
        Settings.TypingPreviewRequested += () => typing.Preview(editorPreferences.Current);
        Introduction.TypingPreviewRequested += () => typing.Preview(editorPreferences.Current);
        Closed += (_, _) => typing.Dispose();
    }

    private void TypingText(object? sender, TextInputEventArgs e)
    {
        // A sound plays only when the sender accepts typing and the text maps to a note.
        if (AcceptsTyping(sender) && TypingVoices.FromText(e.Text) is { } note)
        {
            typing.Play(editorPreferences.Current, note);
        }
    }
}
