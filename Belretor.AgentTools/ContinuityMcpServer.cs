/*
 * Runs an MCP server over stdio that holds no tool logic of its own. Main reads the pipe name and
 * capability from the environment and builds the server from Options. The list handler asks the
 * broker for "_catalogue" and returns the tools it sends back. The call handler forwards each tool
 * name and its arguments unchanged. Every handler call goes through ContinuityWire.CallAsync,
 * which opens a new pipe connection for each request.
 */
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Belretor.AgentTools;

/// <summary>
/// The Belretor MCP server that an agent tool starts over stdio. It lists the tools the broker grants
/// (its <c>_catalogue</c>) and forwards each call over BELRETOR_CONTINUITY_PIPE with
/// BELRETOR_CONTINUITY_CAPABILITY; the broker alone decides what is allowed.
/// </summary>
public static class ContinuityMcpServer
{
    public const string Name = "belretor";

    public static async Task<int> Main()
    {
        var pipe = Environment.GetEnvironmentVariable("BELRETOR_CONTINUITY_PIPE");
        var capability = Environment.GetEnvironmentVariable("BELRETOR_CONTINUITY_CAPABILITY");
        // If either variable is missing or empty, the process exits with code 2 and no server is
        // started.
        if (string.IsNullOrEmpty(pipe) || string.IsNullOrEmpty(capability))
        {
            Console.Error.WriteLine("BELRETOR_CONTINUITY_PIPE and BELRETOR_CONTINUITY_CAPABILITY must be set by Belretor.");
            return 2;
        }
        // RunAsync returns once the stdio transport ends, and Main then exits with 0.
        await using var server = McpServer.Create(new StdioServerTransport(Name), Options(pipe, capability));
        await server.RunAsync();
        return 0;
    }

    public static McpServerOptions Options(string pipe, string capability) => new()
    {
        ServerInfo = new Implementation { Name = Name, Version = "1.0" },
        Capabilities = new ServerCapabilities { Tools = new ToolsCapability() },
        Handlers = new McpServerHandlers
        {
            ListToolsHandler = async (_, ct) =>
            {
                var catalogue = await ContinuityWire.CallAsync(pipe, capability, "_catalogue",
                    ContinuityWire.Element(new { }), ct);
                // A refused catalogue becomes a protocol-level McpException, whereas failed tool
                // calls are returned as results.
                if (!catalogue.Ok)
                    throw new McpException(catalogue.Error ?? "Continuity request refused.");
                return new ListToolsResult
                {
                    Tools = catalogue.Result.Deserialize<List<Tool>>(McpJsonUtilities.DefaultOptions) ?? [],
                };
            },
            CallToolHandler = async (request, ct) =>
            {
                var call = request.Params!;
                // Missing arguments are sent as an empty JSON object, so the broker always
                // receives an object.
                var response = await ContinuityWire.CallAsync(pipe, capability, call.Name,
                    ContinuityWire.Element(call.Arguments ?? new Dictionary<string, JsonElement>()), ct);
                // A broker refusal is reported to the agent as an error result, with empty text if
                // no message was given. A success returns the broker's raw JSON as text.
                return new CallToolResult
                {
                    IsError = !response.Ok,
                    Content = [new TextContentBlock { Text = response.Ok ? response.Result.GetRawText() : response.Error ?? "" }],
                };
            },
        },
    };
}
