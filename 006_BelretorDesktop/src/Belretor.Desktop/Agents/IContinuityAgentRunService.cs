/*
 * Reports availability and its reason per harness, then runs a prompt through a harness executable
 * with a continuity tool session and a list of allowed tools, returning text; the model id is
 * optional and defaults to null.
 */
using Belretor.AgentTools;
using Belretor.Core;

namespace Belretor.Desktop.Agents;

public interface IContinuityAgentRunService
{
    bool Available(AgentHarness harness);

    string UnavailableReason(AgentHarness harness);

    Task<string> RunAsync(
        AgentHarness harness,
        string executablePath,
        string prompt,
        ContinuityToolSession session,
        IReadOnlyList<string> allowedTools,
        CancellationToken cancellationToken,
        string? modelId = null);
}
