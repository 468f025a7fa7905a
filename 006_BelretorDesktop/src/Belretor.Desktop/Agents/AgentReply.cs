using Belretor.Core.Library;

namespace Belretor.Desktop.Agents;

/// <summary>An agent's answer: the reply shown in chat, and the edits it proposes for the author to apply.</summary>
public sealed record AgentReply(string Reply, string? Replacement = null)
{
    public string? Continuation { get; init; }

    public IReadOnlyList<LocalChapterEditProposal>? ChapterEdits { get; init; }

    /// <summary>The reply's raw "references" array (character/place/lore proposals), when it has one.</summary>
    public string? References { get; init; }
}

/// <summary>An agent run that could not give a usable answer; <see cref="NeedsSignIn"/> sends the author to Settings.</summary>
public sealed class AgentRunException(string message, bool needsSignIn = false) : Exception(message)
{
    public bool NeedsSignIn { get; } = needsSignIn;
}

/// <summary>A continuity run handed back unfinished; <see cref="State"/> is the run state to keep.</summary>
public sealed class ContinuityHandoffException(string message, string? state = null) : Exception(message)
{
    public string? State { get; } = state;
}
