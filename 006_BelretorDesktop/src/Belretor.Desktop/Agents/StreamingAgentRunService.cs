/*
 * Extends the run service with an overload that also takes a progress sink, which may be null, for
 * streamed string updates.
 */
using System.Text.Json;
using Belretor.AgentTools;

namespace Belretor.Desktop.Agents;

public interface IStreamingAgentRunService : IAgentRunService
{
    Task<AgentReply> RunAsync(
        AgentHarness harness,
        string executablePath,
        AgentWritingRequest request,
        IProgress<string>? progress,
        CancellationToken cancellationToken);
}
