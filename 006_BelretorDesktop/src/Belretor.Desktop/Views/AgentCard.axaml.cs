/*
 * Renders one agent harness as a setup card and hands user actions back to its owner. The
 * constructor fills in the fixed harness texts, then shows a default "not checked" installation.
 * SetInstallation is where an installation state and a preferred flag become status text and
 * button visibility; it is called again for each new state. Two buttons only toggle local panels;
 * the rest raise ActionRequested with an AgentSetupAction and leave the work to the subscriber.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class AgentCard : UserControl
{
    public AgentHarness Harness { get; }
    /// <summary>
    /// The card is passed as the sender, so one handler can serve many cards and read the card's
    /// Harness and Installation.
    /// </summary>
    public event Action<AgentCard, AgentSetupAction>? ActionRequested;
    public AgentModelPicker Models => ModelChoices;

    public AgentCard() : this(AgentHarness.All[0]) { }

    /// <summary>
    /// Starting state: no path and an Unknown account, so Found-dependent controls begin hidden.
    /// </summary>
    public AgentInstallation Installation { get; private set; } = new(null,
        L10n.M("Not checked"),
        L10n.M("Check for an installed tool, or install one below."),
        AgentAccountState.Unknown);

    public AgentCard(AgentHarness harness)
    {
        Harness = harness;
        // Named controls are only assigned here, so every text assignment must come after this
        // call.
        InitializeComponent();
        AgentName.Text = harness.Name;
        DescriptionText.Text = L10n.T(harness.Description);
        InstallCommandText.Text = harness.InstallCommand(AgentHarness.CurrentPlatform);
        SetInstallation(Installation, false);
    }

    public void SetInstallation(AgentInstallation installation, bool preferred)
    {
        Installation = installation;
        ModelChoices.RefreshLanguage();
        DescriptionText.Text = L10n.T(Harness.Description);
        InstallHeading.Text = L10n.F("Install {0} from {1}", Harness.Name, Harness.UnixInstaller.Host);
        RunInstallerButton.Content = L10n.F("Install {0}", Harness.Name);
        AccountText.IsVisible = installation.Found;
        // Unknown and any other state fall to the last arm, whose wording depends on whether the
        // harness supports writing.
        AccountText.Text = installation.Account switch
        {
            AgentAccountState.SignedIn => L10n.T("Signed in"),
            AgentAccountState.SignedOut => L10n.T("Sign in with your account to finish setup."),
            _ => L10n.T(Harness.SupportsWriting ? "Account status is unavailable. You can still try this agent." : "Not checked")
        };
        StatusText.Text = preferred
            ? L10n.F("Preferred · {0}", installation.Status)
            : installation.Status;
        DetailText.Text = installation.Detail;
        PathText.Text = installation.Path ?? L10n.T("No tool location selected");
        SignInButton.IsEnabled = PreferButton.IsEnabled = installation.Found;
        CopySignInButton.IsVisible = TerminalSignInButton.IsVisible = PreferButton.IsVisible = installation.Found;
        // When a tool is found, exactly one of these two buttons shows: Sign in for SignedOut,
        // Reauthenticate otherwise.
        SignInButton.IsVisible = installation.Found && installation.Account == AgentAccountState.SignedOut;
        ReauthenticateButton.IsVisible = installation.Found && installation.Account != AgentAccountState.SignedOut;
        UseButton.IsVisible = UseButton.IsEnabled = installation.Found && Harness.SupportsWriting;
        SignInButton.Content = installation.Account == AgentAccountState.SignedIn
            ? L10n.T("Sign in again…") : L10n.T("Sign in…");
        PreferButton.Content = preferred ? L10n.T("Preferred agent") : L10n.T("Set as preferred");
        // Keeps Prefer disabled when nothing was found and also disables it when already
        // preferred, e.g. Found true and preferred true gives false.
        PreferButton.IsEnabled &= !preferred;
        InstallButton.IsVisible = !installation.Found;
        // When no tool is found, the review panel keeps whatever visibility the user toggled.
        if (installation.Found) InstallReview.IsVisible = false;
    }

    /// <summary>
    /// Pure view toggles; they raise no action.
    /// </summary>
    void Troubleshooting_Click(object? s, RoutedEventArgs e) => Troubleshooting.IsVisible = !Troubleshooting.IsVisible;
    void Install_Click(object? s, RoutedEventArgs e) => InstallReview.IsVisible = !InstallReview.IsVisible;
    void RunInstall_Click(object? s, RoutedEventArgs e) => ActionRequested?.Invoke(this, AgentSetupAction.Install);
    void CopyInstall_Click(object? s, RoutedEventArgs e) => ActionRequested?.Invoke(this, AgentSetupAction.CopyInstall);
    void CopySignIn_Click(object? s, RoutedEventArgs e) => ActionRequested?.Invoke(this, AgentSetupAction.CopySignIn);
    void SignIn_Click(object? s, RoutedEventArgs e) => ActionRequested?.Invoke(this, AgentSetupAction.SignIn);
    void TerminalSignIn_Click(object? s, RoutedEventArgs e) => ActionRequested?.Invoke(this, AgentSetupAction.TerminalSignIn);
    void Prefer_Click(object? s, RoutedEventArgs e) => ActionRequested?.Invoke(this, AgentSetupAction.Prefer);
    void Use_Click(object? s, RoutedEventArgs e) => ActionRequested?.Invoke(this, AgentSetupAction.Use);
    void Check_Click(object? s, RoutedEventArgs e) => ActionRequested?.Invoke(this, AgentSetupAction.Check);
    void Choose_Click(object? s, RoutedEventArgs e) => ActionRequested?.Invoke(this, AgentSetupAction.ChooseExecutable);
    void Auto_Click(object? s, RoutedEventArgs e) => ActionRequested?.Invoke(this, AgentSetupAction.AutoDetect);
    void Guide_Click(object? s, RoutedEventArgs e) => ActionRequested?.Invoke(this, AgentSetupAction.Guide);
}
