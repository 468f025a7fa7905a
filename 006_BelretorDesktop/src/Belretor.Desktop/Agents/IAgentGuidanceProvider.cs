/*
 * Exposes a read-only agent guidance snapshot through a single property.
 */
using Belretor.AgentTools;
using Belretor.Core;

namespace Belretor.Desktop.Agents;

public interface IAgentGuidanceProvider
{
    AgentGuidanceSnapshot Guidance { get; }
}
