using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace Belretor.AgentTools;

/// <summary>
/// One request or response on the continuity pipe: a 4-byte little-endian length, then that many bytes of
/// UTF-8 JSON in <see cref="Json"/> (web) form. The broker takes one request per connection.
/// </summary>
public static class ContinuityWire
{
    private const int MaximumFrame = 4 * 1024 * 1024;

    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    public static JsonElement Element(object? value) => JsonSerializer.SerializeToElement(value, Json);

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 2 or > MaximumFrame)
            throw new InvalidDataException("Invalid continuity frame.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken);
        return JsonSerializer.Deserialize<T>(body, Json) ?? throw new InvalidDataException("Empty continuity frame.");
    }

    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// The agent's end: connects to the broker's pipe (a named pipe on Windows, the socket path elsewhere),
    /// sends one request with the capability and reads its answer.
    /// </summary>
    public static async Task<ContinuityWireResponse> CallAsync(string pipe, string capability, string operation,
        JsonElement arguments, CancellationToken cancellationToken)
    {
        await using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(TimeSpan.FromSeconds(30), cancellationToken);
        await WriteAsync(client, new ContinuityWireRequest(capability, operation, arguments), cancellationToken);
        return await ReadAsync<ContinuityWireResponse>(client, cancellationToken);
    }
}

public sealed record ContinuityWireRequest(string Capability, string Operation, JsonElement Arguments);

public sealed record ContinuityWireResponse(bool Ok, JsonElement Result, string? Error);
