/*
 * Shows one card for each tool in AgentHarness.All, detects each tool's install, lists its models
 * and turns card actions into setup calls. The AgentPreferences object holds each tool's chosen
 * executable path and the preferred tool; Configure replaces it and passes it to each card's model
 * list. A full check goes through the cards one after another under a single cancellation source,
 * which a newer check or StopChecks cancels, while checks started by a card action use no token.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

/// <summary>Settings › AI agents: one card per agent tool, checked on this computer.</summary>
public sealed class AgentSettingsView : UserControl
{
    private readonly IAgentSetupService setup;
    private readonly IAgentModelService models;
    private readonly List<AgentCard> cards = [];
    private AgentPreferences preferences = new(null);
    private CancellationTokenSource? checks;

    public event Action<Uri>? LinkRequested;
    public event Action? AgentRequested;

    public AgentSettingsView() : this(new AgentSetupService(), new AgentModelService()) { }

    public AgentSettingsView(IAgentSetupService setup, IAgentModelService models)
    {
        this.setup = setup;
        this.models = models;
        var panel = new StackPanel { Spacing = 16 };
        foreach (var harness in AgentHarness.All)
        {
            var card = new AgentCard(harness);
            // Each card raises ActionRequested with itself as the sender, so the action is handled
            // by ActAsync for that card.
            card.ActionRequested += async (sender, action) => await ActAsync(sender, action);
            cards.Add(card);
            panel.Children.Add(card);
        }
        Content = panel;
    }

    public void Configure(AgentPreferences value)
    {
        preferences = value;
        foreach (var card in cards) card.Models.Configure(card.Harness.Id, value);
        RefreshLanguage();
    }

    public void RefreshLanguage()
    {
        // Passes each card its stored installation again, along with whether it is the preferred
        // tool, without running detection.
        foreach (var card in cards) card.SetInstallation(card.Installation, preferences.Preferred == card.Harness.Id);
    }

    public void StopChecks()
    {
        checks?.Cancel();
        checks = null;
    }

    public async Task CheckAsync()
    {
        StopChecks();
        // The source is disposed when this call ends; the finally clears the field only if no
        // newer CheckAsync or StopChecks has replaced it.
        using var run = new CancellationTokenSource();
        checks = run;
        try
        {
            // Cards are checked in turn, so one slow detection delays the rest, and cancellation
            // stops at whichever card is being checked.
            foreach (var card in cards) await CheckAsync(card, run.Token);
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (ReferenceEquals(checks, run)) checks = null;
        }
    }

    private async Task CheckAsync(AgentCard card, CancellationToken cancellationToken)
    {
        // When no path is stored an empty string is passed, which is the same state AutoDetect
        // creates by clearing the path.
        var installation = await setup.DetectAsync(card.Harness, preferences.PathFor(card.Harness.Id) ?? "", cancellationToken);
        card.SetInstallation(installation, preferences.Preferred == card.Harness.Id);
        // Models are listed only when detection found an executable path; otherwise the card's
        // model list is left as it was.
        if (installation.Path is { } path)
            card.Models.SetModels(await models.ListAsync(card.Harness, path, cancellationToken));
    }

    private async Task ActAsync(AgentCard card, AgentSetupAction action)
    {
        var harness = card.Harness;
        var path = card.Installation.Path;
        switch (action)
        {
            case AgentSetupAction.Install:
                setup.OpenInstall(harness);
                break;
            case AgentSetupAction.CopyInstall:
                await CopyAsync(harness.InstallCommand(AgentHarness.CurrentPlatform));
                break;
            // The sign-in actions need a detected path; without one no case matches and the action
            // does nothing.
            case AgentSetupAction.CopySignIn when path is not null:
                await CopyAsync(harness.LoginCommand(path, AgentHarness.CurrentPlatform));
                break;
            case AgentSetupAction.TerminalSignIn when path is not null:
                setup.OpenSignIn(harness, path);
                break;
            case AgentSetupAction.SignIn when path is not null:
                // Card actions run with CancellationToken.None, so StopChecks does not interrupt
                // them; the card is checked again afterwards to pick up the result.
                await setup.SignInAsync(harness, path, CancellationToken.None);
                await CheckAsync(card, CancellationToken.None);
                break;
            case AgentSetupAction.ChooseExecutable:
                var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
                // With no window host there is no picker, and the action ends without any message.
                if (storage is null) return;
                var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = L10n.F("Choose the {0} tool file", harness.Name),
                    AllowMultiple = false,
                });
                // A cancelled picker, or a pick that has no local file path, leaves the stored
                // path unchanged.
                if (picked.FirstOrDefault()?.TryGetLocalPath() is not { } chosen) return;
                preferences.SetPath(harness.Id, chosen);
                await CheckAsync(card, CancellationToken.None);
                break;
            case AgentSetupAction.AutoDetect:
                preferences.SetPath(harness.Id, null);
                await CheckAsync(card, CancellationToken.None);
                break;
            case AgentSetupAction.Check:
                await CheckAsync(card, CancellationToken.None);
                break;
            case AgentSetupAction.Prefer:
                preferences.SetPreferred(harness.Id);
                RefreshLanguage();
                break;
            // Use does what Prefer does, then raises AgentRequested.
            case AgentSetupAction.Use:
                preferences.SetPreferred(harness.Id);
                RefreshLanguage();
                AgentRequested?.Invoke();
                break;
            case AgentSetupAction.Guide:
                LinkRequested?.Invoke(harness.Guide);
                break;
        }
    }

    private async Task CopyAsync(string text)
    {
        // When there is no clipboard, the copy is skipped without any message.
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text);
    }
}
