using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class SelectionChatView
{
    private async void Stop_Click(object? sender, RoutedEventArgs e)
    {
        // Restore the exact user-message to the single draft before releasing the lock. The refresh is
        // generation-guarded, so switching thread or passage keeps the author's newer draft.
        var version = ++generation;
        var sourceLibrary = library;
        var threadId = conversation?.Id;
        bool IsCurrent() => version == generation && sourceLibrary == library && threadId == conversation?.Id;
        try
        {
            await StopRequestAsync();
            if (!IsCurrent())
            {
                return;
            }

            await ReadRecentAsync(false);
            if (!IsCurrent())
            {
                return;
            }

            StatusText.Text = L10n.T("Request stopped. Your draft is unchanged.");
        }
        catch (Exception exception)
        {
            if (IsCurrent())
            {
                StatusText.Text = L10n.Error(exception).ToString();
            }
        }
    }

    private void Setup_Click(object? sender, RoutedEventArgs e)
    {
        // A normal button closes its Flyout only when the press activates that very button, so close it
        // explicitly. `Hide` is idempotent and changes no model state.
        ChatMenuButton.Flyout?.Hide();
        SettingsRequested?.Invoke();
    }

    /// <summary>A reference entry is staged as attached context, like a review finding.</summary>
    public void PrepareReferenceContext(LocalBibleEntry entry)
    {
        if (IsRunning || scope?.SeriesId != entry.SeriesId)
        {
            return;
        }
        attachedReference = entry.Id;
        attachedFinding = null;
        ShowAttachedContext(entry.Title, entry.BodyMarkdown);
    }

    public void PrepareFindingContext(LocalReviewFinding finding)
    {
        if (IsRunning || scope == null)
        {
            return;
        }
        attachedFinding = finding.Id;
        attachedReference = null;
        ShowAttachedContext(finding.Title, finding.Explanation);
    }

    private void ShowAttachedContext(string title, string excerpt)
    {
        var remove = LiveTranslation.Content(new Button
        {
            Name = "RemoveAttachedContext",
            Classes = { "quiet" }
        }, () => L10n.T("Remove context"));
        remove.Click += (_, _) => ClearAttachedContext();
        AttachedContextHost.Content = new Border
        {
            Classes = { "chatProposal" },
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = title, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    LiveTranslation.Header(new Expander
                    {
                        // Show at most 1,200 characters here, never splitting a surrogate pair.
                        Content = new SelectableTextBlock
                        {
                            Text = excerpt.Length <= 1200 ? excerpt : excerpt[..(char.IsHighSurrogate(excerpt[1199]) ? 1199 : 1200)] + "…",
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        }
                    }, () => L10n.T("More details")),
                    remove
                }
            }
        };
        AttachedContextHost.IsVisible = true;
    }

    private void ClearAttachedContext()
    {
        attachedFinding = attachedReference = null;
        if (AttachedContextHost != null)
        {
            AttachedContextHost.Content = null;
            AttachedContextHost.IsVisible = false;
        }
    }

    public Func<string, LocalBook, AgentHarness, string, CancellationToken, Task<ChatRequestRoute?>>? RouteRequest { get; set; }

    /// <summary>Plain captured values for the exact click that changes scope; never Read-chapter controls.</summary>
    public Func<LocalPassageContext?>? CaptureCurrentChapter { get; set; }

    public event Action<LocalBook>? PulseRequested;

    private void ClearRoute()
    {
        routing?.Cancel();
        routing = null;
        pendingRoute = null;
        preparedBookEdit = null;
        if (RouteCardHost != null)
        {
            RouteCardHost.Content = null;
            RouteCardHost.IsVisible = false;
        }
    }

    /// <summary>
    /// An implicit server memory exists only for edits that were actually proposed. A candidate
    /// another feature produced was never offered and must not be remembered.
    /// </summary>
    private void ForgetUnconfirmedBookEdit()
    {
        if (pendingRoute?.Route.Kind == "edit")
        {
            rememberedBookEdit = null;
        }
    }

    private void QuestionChanged()
    {
        if (pendingRoute is { } pending && QuestionText.Text != pending.Route.AuthorRequest)
        {
            ForgetUnconfirmedBookEdit();
            ClearRoute();
        }
        if (preparedBookEdit is { } edit && QuestionText.Text != edit.Authored)
        {
            preparedBookEdit = null;
        }
        UpdateAvailability();
    }

    private async Task<bool> RouteAsync(string question, LocalAgentScope selected, CapturedChatSettings settings)
    {
        // Series Assist's server router owns the exact book question. Decline Send synchronously:
        // never disappear, never start Send as a race against this request, never rewrite the text.
        var router = RouteRequest;
        if (library is not ILocalAgentLibrary agents || router is null)
        {
            // `RouteRequest` is part of this control's public surface. Tests and any future caller that
            // do not wire a router must not leak a checking state or a button that waits forever.
            StatusText.Text = "";
            return false;
        }
        if (AgentPicker.SelectedItem is not AgentHarness harness || installation?.Path is not { } path) return false;
        var version = generation;
        var sourceLibrary = library;
        var threadId = conversation?.Id;
        StatusText.Text = L10n.T("Checking whether this needs the whole book…");
        // Every request already owns a generation-scoped CancellationTokenSource. Reusing that unique
        // token lets Stop/disposal interrupt this server call and keeps concurrency directional: a stale
        // response cannot overwrite the current thread and Send can never race this one.
        var tokenSource = routing;
        if (tokenSource is null || version != generation || !ReferenceEquals(sourceLibrary, library)
            || threadId != conversation?.Id)
        {
            return false;
        }
        try
        {
            if ((await sourceLibrary!.ListBooksAsync(tokenSource.Token)).FirstOrDefault(b => b.Id == selected.BookId) is not { } book)
                return false;
            var route = await router(question, book, harness, path, tokenSource.Token);
            if (tokenSource.IsCancellationRequested || version != generation ||
                !ReferenceEquals(sourceLibrary, library) || threadId != conversation?.Id)
            {
                return false;
            }
            if (route is null)
            {
                StatusText.Text = "";
                return false;
            }
            ShowRouteCard(book, route, sourceLibrary, threadId, version, settings);
            return false;
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(routing, tokenSource))
            {
                StatusText.Text = "";
            }
            return false;
        }
        catch (Exception exception)
        {
            if (!tokenSource.IsCancellationRequested)
            {
                StatusText.Text = L10n.Error(exception).ToString();
            }
            return false;
        }
    }

    // Narrows the chat to the given kind of scope while keeping the library and series it is in.
    private void RememberScope(LocalAgentScope value) =>
        scope = scope is null ? value : scope with { Kind = value.Kind, BookId = value.BookId, ChapterId = value.ChapterId };

    private void ShowRouteCard(LocalBook book, ChatRequestRoute route, ILocalLibrary owner,
        Guid? thread, long version, CapturedChatSettings settings)
    {
        pendingRoute = new PendingRoute(route, book, owner, thread, version, settings);
        var confirm = new Button
        {
            Name = "ConfirmBookContext",
            Content = L10n.T("Use this book"),
            Classes = { "primary" }
        };
        confirm.Click += async (_, _) => await ConfirmRouteAsync();
        var scopedQuestion = route.Kind switch
        {
            "characters" => "Extract characters from the whole book?",
            "lore" => "Build lore from the whole book?",
            "edit" => "Preview this edit across the book? Nothing is written until you apply a chapter.",
            _ => "Review the whole book?"
        };
        var cancel = new Button { Content = L10n.T("Cancel"), Classes = { "quiet" } };
        cancel.Click += (_, _) =>
        {
            ForgetUnconfirmedBookEdit();
            ClearRoute();
            StatusText.Text = "";
        };
        RouteCardHost.Content = new Border
        {
            Classes = { "chatProposal" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = book.Title, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new TextBlock { Text = L10n.T(scopedQuestion), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new WrapPanel { Children = { confirm, cancel } }
                }
            }
        };
        RouteCardHost.IsVisible = true;
        StatusText.Text = "";
    }

    private async Task PostRailNoticeAsync(string question, string reply)
    {
        if (library is not ILocalAgentLibrary agents || scope is not { } selected)
        {
            StatusText.Text = reply;
            return;
        }

        try
        {
            var turn = new LocalAgentTurn(
                Guid.NewGuid(), context, "ask", question, "complete", reply,
                Array.Empty<LocalReferenceProposal>(), DateTimeOffset.UtcNow)
            {
                ConversationId = conversation?.Id,
                Scope = conversation is null && context is not null ? null : selected
            };
            await agents.SaveAgentTurnAsync(turn);
            NoteStoredTurn(question, false);
            // A notice is not a submission. Only the exact question being acknowledged may clear the draft.
            if (QuestionText.Text == question)
            {
                QuestionText.Text = "";
            }
            StatusText.Text = "";
            history = await ReadRecentAsync(library, selected.BookId);
            RenderConversation();
        }
        catch (Exception exception)
        {
            StatusText.Text = L10n.Error(exception).ToString();
        }
    }

    private async Task ConfirmRouteAsync()
    {
        if (pendingRoute is not { } pending ||
            pending.Generation != generation || !ReferenceEquals(library, pending.Library) ||
            pending.Conversation != conversation?.Id || QuestionText.Text != pending.Route.AuthorRequest ||
            SupportingLens != pending.Settings.Lens)
        {
            ForgetUnconfirmedBookEdit();
            ClearRoute();
            UpdateAvailability();
            return;
        }
        var route = pending.Route;
        ClearRoute();

        await AttachScopeAsync(pending.Library, new LocalAgentScope(
            pending.Library.Info.Id, pending.Book.SeriesId, "book", pending.Book.Id, null), null, false);
        if (!ReferenceEquals(library, pending.Library) || scope?.BookId != pending.Book.Id ||
            conversation?.Id != pending.Conversation)
        {
            return;
        }
        if (route.Kind == "edit")
        {
            // Keep the confirmed instruction alongside the author's exact request, and put that request in
            // the draft so Send takes the normal edit route.
            preparedBookEdit = (route.EditInstruction ?? route.AuthorRequest, route.AuthorRequest);
            QuestionText.Text = route.AuthorRequest;
        }
        else
        {
            PrepareAnalysisQuestion(route.Kind, route.AuthorRequest);
        }
        await SendAsync(false, pending.Settings);
    }

    public event Action? CloseRequested;

    private void CloseChat_Click(object? sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke();
    }

    private void ShowContext_Click(object? sender, RoutedEventArgs e)
    {
        ChatMenuButton.Flyout?.Hide();
        ShowCurrentContextCard();
        PassageCard.IsExpanded = ContinuityContextDisclosure.IsExpanded = true;
    }

    public void UseSeriesContext(bool seriesOnly)
    {
        AttachButton.IsVisible = !seriesOnly;
        if (ScopePicker.Flyout is Flyout flyout && flyout.Content is StackPanel panel)
        {
            foreach (var button in panel.Children.OfType<Button>())
            {
                button.IsVisible = !seriesOnly || button.Tag as string == "series";
            }
        }
    }

    public void ShowCurrentContextCard()
    {
        if (scope is null)
        {
            return;
        }
        PassageCard.IsVisible = true;
    }

    private async void RemoveContext_Click(object? sender, RoutedEventArgs e)
    {
        // Only the attached passage is removed; the manuscript itself is never modified.
        routing?.Cancel(); var gen = generation; var sourceLibrary = library; var thread = conversation?.Id;
        bool accepted;
        try { await StopRequestAsync(); accepted = true; }
        catch { return; }
        if (gen != generation || !ReferenceEquals(sourceLibrary, library) || thread != conversation?.Id)
        {
            return;
        }
        removedSelection = context;
        context = null;
        RememberScope(new LocalAgentScope(default, default, "series", null, null));
        attachedFinding = attachedReference = null;
        AttachedContextHost.Content = null;
        AttachedContextHost.IsVisible = false;
        await ReadRecentAsync(false);
    }

    private static string ScopeLabel(LocalPassageContext source) => L10n.F(
        source.WholeChapter ? "Whole chapter · {0}" : "Selected passage · {0}", source.ChapterTitle);

    private void RenderConversation()
    {
        // Detach the shared proposal panel from its previous parent before rebuilding the transcript.
        if (ProposalsPanel.Parent is Panel oldHost)
        {
            oldHost.Children.Remove(ProposalsPanel);
        }
        ProposalsPanel.Children.Clear();
        ConversationPanel.Children.Clear();
        var sorted = history.OrderBy(turn => turn.CreatedAt).ThenBy(turn => turn.Id).ToArray();
        EmptyConversation.IsVisible = sorted.Length == 0 && !PendingTurn.IsVisible;
        foreach (var turn in sorted)
        {
            var bubble = Bubble("You", turn.Question);
            if (turn.Context is { } source)
            {
                var disclosure = LiveTranslation.Header(new Expander
                {
                    Theme = (ControlTheme)this.FindResource("ChatDisclosure")!
                }, () => ScopeLabel(source));
                // The passage box is built only when the author first opens it.
                disclosure.Expanding += (_, _) =>
                {
                    if (disclosure.Content is null)
                    {
                        disclosure.Content = new TextBox
                        {
                            Text = source.Passage,
                            IsReadOnly = true,
                            AcceptsReturn = true,
                            MaxHeight = 150,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        };
                    }
                };
                ((StackPanel)bubble.Child!).Children.Add(disclosure);
            }
            else if (turn.Scope is { } turnScope)
            {
                ((StackPanel)bubble.Child!).Children.Add(
                    LiveTranslation.Text(new TextBlock { FontSize = 11 }, () => L10n.T(turnScope.Kind == "book" ? "Book" : "Series")));
            }
            if (turn.AttachedContext is { } attached)
            {
                var inner = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = attached.Title, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                        LiveTranslation.Header(new Expander { Content = new SelectableTextBlock { Text = attached.Excerpt, TextWrapping = Avalonia.Media.TextWrapping.Wrap } },
                            () => L10n.T("More details"))
                    }
                };
                ((StackPanel)bubble.Child!).Children.Add(new Border { Child = inner, Classes = { "chatProposal" } });
            }
            ConversationPanel.Children.Add(bubble);
            var replyPanel = new StackPanel
            {
                Spacing = 10,
                Children = { new TextBlock { Text = "Belretor", FontSize = 11, FontWeight = Avalonia.Media.FontWeight.SemiBold } }
            };
            replyPanel.Children.Add(new SelectableTextBlock
            {
                Text = turn.Reply,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                LineHeight = 22
            });
            if (turn.State != "complete")
            {
                replyPanel.Children.Add(LiveTranslation.Text(new TextBlock { FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    () => L10n.T(turn.State == "failed" ? "failed" : "Request stopped. Your draft is unchanged.")));
            }
            var proposalPanel = turn.Id == sorted[^1].Id ? ProposalsPanel : new StackPanel { Spacing = 10 };
            RenderReferenceProposals(turn, proposalPanel);
            RenderManuscriptProposal(turn, proposalPanel);
            RenderChapterEdits(turn, proposalPanel);
            RenderReportLinks(turn, proposalPanel);
            if (proposalPanel.Children.Count > 0)
            {
                replyPanel.Children.Add(proposalPanel);
            }

            var reply = new Border { Child = replyPanel, Classes = { "chatBubble" } };
            ConversationPanel.Children.Add(reply);
        }
    }

    private static Border Bubble(string role, string text)
    {
        var panel = new StackPanel
        {
            Spacing = 6,
            Children = { LiveTranslation.Text(new TextBlock { FontSize = 11, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                () => L10n.T(role)), new SelectableTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, LineHeight = 21 } }
        };
        var bubble = new Border { Child = panel };
        bubble.Classes.Add("chatBubble");
        bubble.Classes.Add("chatAuthor");
        return bubble;
    }

    private bool IsAtConversationEnd =>
        ConversationScroll.Extent.Height - ConversationScroll.Viewport.Height - ConversationScroll.Offset.Y < 48;

    private void ScrollConversation(bool force = false)
    {
        // Never yank a reader who scrolled up to re-read earlier messages; sending a new
        // message forces the scroll.
        if (!force && !IsAtConversationEnd)
        {
            return;
        }

        // Apply after Avalonia has laid out the newly added bubbles, and skip a late dispatch once the
        // view is no longer visible.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () =>
            {
                if (IsEffectivelyVisible)
                {
                    ConversationScroll.ScrollToEnd();
                }
            },
            Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Re-read the selection or chapter content the next time Send is about to use it. Never silently
    /// widen or retarget to another library or book.
    /// </summary>
    /// <returns>false (and leaves the new target unsaved) when the captured passage fails validation.</returns>
    public bool RefreshSelectedPassage()
    {
        // A series-only scope has no selected manuscript to refresh. A whole-book scope also owns no local
        // passage, but its exact selected book must not drift into some other book on the same machine.
        if (IsRunning || scope?.Kind is "book" or "series" || context is null)
        {
            return true;
        }
        var captured = CaptureSelectedPassage?.Invoke();
        if (captured is null)
        {
            removedSelection = null;
            return true;
        }
        if (captured == removedSelection)
        {
            // The author explicitly chose a series-only memory for this destination. Do not switch from
            // that boundary to the same document merely because another Send enters this chapter.
            return true;
        }
        removedSelection = null;
        if (captured.LibraryId != context.LibraryId || captured.BookId != context.BookId)
        {
            return true;
        }
        try
        {
            captured.Validate();
        }
        catch (InvalidDataException exception)
        {
            StatusText.Text = L10n.Error(exception).ToString();
            return false;
        }
        if (captured == context)
        {
            return true;
        }
        context = captured;
        scope = LocalAgentScope.From(captured);
        ShowPassage(captured);
        FilterTargets();
        UpdateAvailability();
        return true;
    }
}
