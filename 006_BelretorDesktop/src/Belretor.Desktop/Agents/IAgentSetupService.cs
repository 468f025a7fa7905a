/*
 * Sets up an agent harness: detection takes a configured path, while sign-in takes an executable
 * path and comes in an awaited form and a synchronous opening call, alongside a call that opens
 * installation.
 */
using Belretor.AgentTools;
using Belretor.Core;

namespace Belretor.Desktop.Agents;

public interface IAgentSetupService
{
    Task<AgentInstallation> DetectAsync(AgentHarness harness, string configuredPath, CancellationToken cancellationToken);

    Task<AgentSignInResult> SignInAsync(AgentHarness harness, string executablePath, CancellationToken cancellationToken);

    void OpenInstall(AgentHarness harness);

    void OpenSignIn(AgentHarness harness, string executablePath);
}
