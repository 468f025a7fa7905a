using System.IO.Pipes;
using System.Text.Json;
using Belretor.AgentTools;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Xunit;

namespace Belretor.Tests.Agents;

/// <summary>The Belretor MCP server, talking to a broker end that grants one capability.</summary>
public sealed class ContinuityMcpServerTests : IAsyncDisposable
{
    /// <summary>
    /// The only capability the broker accepts; the second test sends another value so that it is
    /// refused.
    /// </summary>
    private const string Granted = "GRANTED";
    private readonly string directory = Directory.CreateTempSubdirectory("mdc-test-").FullName;
    private readonly CancellationTokenSource stop = new();
    private readonly List<ContinuityWireRequest> requests = [];
    private readonly Task broker;
    private readonly List<McpServer> servers = [];

    public ContinuityMcpServerTests() => broker = ServeAsync();

    /// <summary>
    /// On Windows the pipe takes the temp directory's name. Elsewhere .NET serves named pipes over
    /// Unix domain sockets and uses a rooted name as the socket path, so the socket file sits
    /// inside the directory that DisposeAsync deletes.
    /// </summary>
    private string PipeName => OperatingSystem.IsWindows() ? Path.GetFileName(directory) : Path.Combine(directory, "ipc");

    // One request per connection, as ContinuityToolBroker answers it.
    private async Task ServeAsync()
    {
        // One server instance, so connections are taken one at a time; Disconnect at the end of
        // each pass frees it for the next.
        await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        while (!stop.IsCancellationRequested)
        {
            // Cancellation while waiting ends the loop without an exception, so the await on
            // broker in DisposeAsync completes.
            try { await pipe.WaitForConnectionAsync(stop.Token); } catch (OperationCanceledException) { return; }
            var request = await ContinuityWire.ReadAsync<ContinuityWireRequest>(pipe, stop.Token);
            requests.Add(request);
            // A refused answer carries a null payload and a message containing "refused", which
            // the second test looks for.
            await ContinuityWire.WriteAsync(pipe, request.Capability != Granted
                ? new ContinuityWireResponse(false, ContinuityWire.Element(null), "Continuity request refused. Refresh source or request scope.")
                : new ContinuityWireResponse(true, request.Operation == "_catalogue"
                    ? ContinuityWire.Element(new[] { new Tool { Name = "read_chapter_passage", InputSchema = ContinuityWire.Element(new { type = "object" }) } })
                    : ContinuityWire.Element(new { Text = "The gate at dawn.", Asked = request.Arguments }), null), stop.Token);
            pipe.Disconnect();
        }
    }

    // The server as the agent tool runs it, over a pair of in-memory pipes in place of its stdio.
    private async Task<McpClient> StartAsync(string capability)
    {
        // Two one-way pipes: the server reads toServer and writes toClient, and the client uses
        // the opposite ends.
        System.IO.Pipelines.Pipe toServer = new(), toClient = new();
        var server = McpServer.Create(new StreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream()),
            ContinuityMcpServer.Options(PipeName, capability));
        servers.Add(server);
        _ = server.RunAsync(stop.Token);
        return await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()),
            cancellationToken: TestContext.Current.CancellationToken);
    }

    [Fact]
    public async Task Lists_the_granted_tools_and_forwards_a_call_with_the_capability()
    {
        await using var client = await StartAsync(Granted);
        var ct = TestContext.Current.CancellationToken;

        var tools = await client.ListToolsAsync(cancellationToken: ct);
        var result = await client.CallToolAsync("read_chapter_passage", new Dictionary<string, object?> { ["offset"] = 4 }, cancellationToken: ct);

        Assert.Equal(["read_chapter_passage"], tools.Select(t => t.Name));
        Assert.NotEqual(true, result.IsError);
        // The single text block holds JSON. The test expects the camel-case names text and asked,
        // though the broker built Text and Asked.
        var answer = JsonDocument.Parse(Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text).RootElement;
        Assert.Equal("The gate at dawn.", answer.GetProperty("text").GetString());
        Assert.Equal(4, answer.GetProperty("asked").GetProperty("offset").GetInt32());
        // Listing the tools produced a "_catalogue" request before the call, and both requests
        // carried the capability.
        Assert.Equal([("_catalogue", Granted), ("read_chapter_passage", Granted)], requests.Select(r => (r.Operation, r.Capability)));
    }

    [Fact]
    public async Task A_refused_capability_reaches_the_agent_as_a_tool_error()
    {
        await using var client = await StartAsync("STOLEN");
        var ct = TestContext.Current.CancellationToken;

        var result = await client.CallToolAsync("read_chapter_passage", new Dictionary<string, object?>(), cancellationToken: ct);

        Assert.True(result.IsError);
        Assert.Contains("refused", Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text);
        // With the catalogue refused, listing the tools fails outright as an McpException rather
        // than as a tool error.
        await Assert.ThrowsAnyAsync<McpException>(() => client.ListToolsAsync(cancellationToken: ct).AsTask());
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets the broker loop and the servers finish before they are awaited and
        // disposed.
        stop.Cancel();
        await broker;
        foreach (var server in servers) await server.DisposeAsync();
        Directory.Delete(directory, true);
    }
}
