/*
 * Fetches an encrypted library snapshot from the short-lived download address in a
 * CloudLibraryPointer and turns it into a CloudSyncState. The pointer is checked for the required
 * fields and an allowed host before any request is made. The downloaded bytes must match both the
 * expected length and the SHA-256 hash before decryption. The data key and decrypted JSON are
 * wiped in a finally block. A client timeout, as opposed to the caller's own cancellation, is
 * reported as InvalidDataException.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Belretor.Core.Cloud;

namespace Belretor.Desktop.Cloud;

/// <summary>Downloads the short-lived object Cloud offers.</summary>
public static class PresignedSnapshot
{
    public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// With redirects off, a 3xx answer is rejected by the status check instead of being followed
    /// to a host that PresignedHostAllowed never saw.
    /// </summary>
    static readonly HttpClient Shared = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    { Timeout = DownloadTimeout };

    public static Task<CloudSyncState> ReadAsync(
        Guid authorId,
        Guid libraryId,
        CloudLibraryPointer pointer,
        CancellationToken ct) =>
        ReadAsync(Shared, authorId, libraryId, pointer, ct);

    /// <summary>
    /// The public overload passes Shared here, and callers can supply another invoker.
    /// </summary>
    public static async Task<CloudSyncState> ReadAsync(
        HttpMessageInvoker http,
        Guid authorId,
        Guid libraryId,
        CloudLibraryPointer pointer,
        CancellationToken ct)
    {
        // Every field used later is required here, which is what makes the null-forgiving accesses
        // below hold.
        if (pointer.Delivery != "presigned" ||
            string.IsNullOrWhiteSpace(pointer.Url) || string.IsNullOrWhiteSpace(pointer.Dek) ||
            string.IsNullOrWhiteSpace(pointer.ObjectHash) || pointer.SnapshotId is null || pointer.ByteCount is null)
            throw new InvalidDataException("Cloud did not offer a download.");
        if (!CloudObjectLayout.PresignedHostAllowed(pointer!.Url!))
            throw new InvalidDataException("Cloud offered a download on an unexpected host.");

        using var request = new HttpRequestMessage(HttpMethod.Get, pointer.Url);
        using var response = await SendAsync(http, request, ct).ConfigureAwait(false);
        if ((int)response.StatusCode is < 200 or > 299)
            throw new InvalidDataException("Cloud download did not return the object.");
        var bytes = await ReadBodyAsync(response, ct).ConfigureAwait(false);
        // The cheap length check runs before hashing, so a ByteCount of 1024 against 1023 received
        // bytes fails without computing SHA-256.
        if (bytes.LongLength != pointer.ByteCount!.Value)
            throw new InvalidDataException("Cloud download length did not match.");
        // ToHexString yields uppercase hex, so the comparison ignores case and also accepts a
        // lowercase ObjectHash.
        if (!Convert.ToHexString(SHA256.HashData(bytes))
                .Equals(pointer.ObjectHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Cloud download did not match.");

        var key = Convert.FromBase64String(pointer.Dek!);
        byte[]? json = null;
        try
        {
            // The scope is built from the author, library and snapshot ids, so Open receives a
            // context tied to exactly this snapshot.
            json = CloudSnapshotFraming.Open(key, bytes,
                CloudSnapshotFraming.SnapshotScope(authorId, libraryId, pointer.SnapshotId.Value), CloudEnvelope.DataKey);
            var body = System.Text.Json.JsonSerializer.Deserialize<SnapshotBody>(json);
            // Requires envelope version 1, a non-null State, a matching library id and protocol
            // version 1.
            if (body is not { Version: 1, State: { } state } || state.LibraryId != libraryId || state.ProtocolVersion != 1)
                throw new InvalidDataException("Cloud download could not be read.");
            return state;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (json is not null) CryptographicOperations.ZeroMemory(json);
        }
    }

    private static async Task<HttpResponseMessage> SendAsync(
        HttpMessageInvoker http, HttpRequestMessage request, CancellationToken ct)
    {
        // An OperationCanceledException without caller cancellation comes from the HttpClient
        // Timeout, so it becomes a data error.
        try { return await http.SendAsync(request, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new InvalidDataException("Cloud download timed out."); }
    }

    // The timeout can fire while the body is already in flight, after validation succeeded.
    private static async Task<byte[]> ReadBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try { return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new InvalidDataException("Cloud download timed out."); }
    }

    private sealed record SnapshotBody(int Version, CloudSyncState State);
}
