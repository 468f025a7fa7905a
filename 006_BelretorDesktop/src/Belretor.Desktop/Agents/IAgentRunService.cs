/*
 * Runs one writing request through a harness executable and returns the agent's reply.
 */
using Belretor.AgentTools;
using Belretor.Core;

namespace Belretor.Desktop.Agents;

public interface IAgentRunService
{
    Task<AgentReply> RunAsync(
        AgentHarness harness,
        string executablePath,
        AgentWritingRequest request,
        CancellationToken cancellationToken);
}
