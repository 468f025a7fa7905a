/*
 * Analyses one continuity passage with a tool session, exposing an availability flag and a reason
 * for when analysis is unavailable.
 */
using Belretor.AgentTools;
using Belretor.Core;

namespace Belretor.Desktop.Agents;

public interface IContinuityAnalysisAdapter
{
    bool Available { get; }

    string UnavailableReason { get; }

    Task<ContinuityAnalysisResult> AnalyseAsync(
        ContinuityAnalysisPassage passage,
        ContinuityToolSession tools,
        CancellationToken cancellationToken);
}
