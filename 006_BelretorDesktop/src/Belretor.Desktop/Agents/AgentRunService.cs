/*
 * Runs an agent once for a writing request, with no Belretor tools, and turns its output into an
 * AgentReply. The last JSON object in the output is parsed, and its reply field is required. The
 * other fields are kept only when the request allows them, and output that cannot be parsed
 * becomes the reply itself.
 */
using System.Text.Json;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Agents;

/// <summary>The ordinary one-turn writing run: the agent gets the request's own prompt and no tools.</summary>
public sealed class AgentRunService : IStreamingAgentRunService
{
    public Task<AgentReply> RunAsync(AgentHarness harness, string executablePath, AgentWritingRequest request,
        CancellationToken cancellationToken) => RunAsync(harness, executablePath, request, null, cancellationToken);

    public async Task<AgentReply> RunAsync(AgentHarness harness, string executablePath, AgentWritingRequest request,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // No session and an empty tool list, so no MCP server is registered for this run.
        var raw = await AgentProcess.RunAgentAsync(harness, executablePath, request.Prompt(), request.ModelId, null, [],
            cancellationToken);
        AgentReply reply;
        try
        {
            using var parsed = JsonDocument.Parse(ContinuityAgentRunService.JsonReply(raw));
            var root = parsed.RootElement;
            // A missing reply throws KeyNotFoundException and a non-string one
            // InvalidOperationException; both fall through to the raw-output catch.
            var text = root.GetProperty("reply").GetString() ?? throw new JsonException();
            string? replacement = request.SelectionLength > 0 && root.TryGetProperty("replacement", out var replacementValue)
                && replacementValue.ValueKind == JsonValueKind.String ? replacementValue.GetString() : null;
            // A continuation is kept only when the request allows one and it is a non-blank string
            // of at most 8000 characters; anything else is dropped without error.
            string? continuation = request.AllowContinuation && root.TryGetProperty("continuation", out var continuationValue)
                && continuationValue.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(continuationValue.GetString())
                && continuationValue.GetString()!.Length <= 8000 ? continuationValue.GetString() : null;
            reply = new AgentReply(text, replacement) { Continuation = continuation,
                References = root.TryGetProperty("references", out var references) && references.ValueKind == JsonValueKind.Array
                    ? references.GetRawText() : null };
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // The whole raw output becomes the chat reply, with no edits.
            reply = new AgentReply(raw);
        }
        // This check also runs after the fallback, so a required edit missing from unparseable
        // output still fails.
        if (request.RequireReplacement && reply.Replacement is null)
            throw new AgentRunException(L10n.T(
                "The agent did not return an edit. Try Rephrase again or give more specific instructions."), false);
        // Progress receives the finished reply once, not streamed pieces.
        progress?.Report(reply.Reply);
        return reply;
    }
}
