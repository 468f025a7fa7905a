using System.Net;
using Belretor.Core.Cloud;
using Belretor.Core.Library;

namespace Belretor.Desktop.Cloud;
/// <summary>Authenticated identity.</summary>
public sealed record CloudCredentials(Guid AuthorId, Guid DeviceId, string AccessToken);
/// <summary>A library state read, or a not-modified result with its ETag.</summary>
public sealed record CloudLibraryRead(CloudSyncState State, bool NotModified, string? ETag);
public interface ICloudApi
{
    Task<CloudSyncState> ReadAsync(Guid libraryId, CancellationToken ct);
    Task<CloudSyncPushResult> PushAsync(Guid libraryId, CloudSyncPush push, CancellationToken ct);
    /// <summary>Reads the library for sync; the default ignores the known ETag.</summary>
    async Task<CloudLibraryRead> ReadForSyncAsync(Guid libraryId, string? knownETag, CancellationToken ct)
    { var state = await ReadAsync(libraryId,ct); return new CloudLibraryRead(state,false,null); }
    Task<CloudLibraryPointer?> PointerAsync(Guid libraryId, long cursor, CancellationToken ct) => Task.FromResult<CloudLibraryPointer?>(null);
}
/// <summary>Typed transport failure.</summary>
public sealed class CloudApiException(HttpStatusCode status, string message) : Exception(message) { public HttpStatusCode StatusCode { get; } = status; }
