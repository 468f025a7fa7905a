/*
 * A three-valued account sign-in state, with Unknown as the default value.
 */
namespace Belretor.Desktop.Agents;

public enum AgentAccountState { Unknown, SignedOut, SignedIn }
