/*
 * Lists the actions that agent setup can request, from install to check.
 */
namespace Belretor.Desktop.Views;

public enum AgentSetupAction
{
    Install,
    SignIn,
    Prefer,
    ChooseExecutable,
    AutoDetect,
    Guide,
    CopyInstall,
    CopySignIn,
    TerminalSignIn,
    Use,
    Check
}
