/*
 * Pairs an availability flag and a reason for unavailability with an asynchronous book analysis
 * that takes a request and a continuity tool session.
 */
using Belretor.AgentTools;
using Belretor.Core;

namespace Belretor.Desktop.Agents;

public interface IBookAnalysisAdapter
{
    bool Available { get; }

    string UnavailableReason { get; }

    Task<BookAnalysisOutput> AnalyseAsync(
        BookAnalysisRequest request,
        ContinuityToolSession session,
        CancellationToken cancellationToken);
}
