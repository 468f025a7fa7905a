/*
 * Lists the models a harness offers, given its executable path, asynchronously and with
 * cancellation.
 */
using Belretor.AgentTools;
using Belretor.Core;

namespace Belretor.Desktop.Agents;

public interface IAgentModelService
{
    Task<IReadOnlyList<AgentModel>> ListAsync(
        AgentHarness harness,
        string executablePath,
        CancellationToken cancellationToken);
}
