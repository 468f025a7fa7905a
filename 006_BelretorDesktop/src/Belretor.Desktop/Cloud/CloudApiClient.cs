/*
 * Wraps the Cloud HTTP API as typed calls. Each public method picks a method and path under
 * api/v1/cloud/ and goes through the shared SendAsync. SendAsync adds the bearer token and an
 * optional If-None-Match, and turns any status other than success or 304 into a CloudApiException
 * with a message for the writer. Typed calls then read the JSON body and refuse a null one.
 * Credentials given to SetCredentials apply to every later request unless a call passes its own
 * token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Belretor.Core.Cloud;
using Belretor.Domain;

namespace Belretor.Desktop.Cloud;

/// <summary>Belretor Cloud's API under /api/v1/cloud/, sent with this computer's device credentials.</summary>
public sealed class CloudApiClient(HttpClient http) : ICloudApi
{
    /// <summary>
    /// Null until SetCredentials gives some; requests then go out without an Authorization header.
    /// </summary>
    private CloudCredentials? credentials;

    public void SetCredentials(CloudCredentials? value) => credentials = value;

    public Task<CloudRegistrationResult> RegisterAsync(CloudRegistrationRequest request, CancellationToken ct) =>
        SendAsync<CloudRegistrationResult>(HttpMethod.Post, "register", request, ct);

    public Task<CloudDeviceChallenge> StartDeviceAsync(CloudDeviceStart start, CancellationToken ct) =>
        SendAsync<CloudDeviceChallenge>(HttpMethod.Post, "device/start", start, ct);

    public Task<CloudDeviceToken> PollDeviceAsync(CloudDevicePoll poll, CancellationToken ct) =>
        SendAsync<CloudDeviceToken>(HttpMethod.Post, "device/poll", poll, ct);

    public Task<CloudAccountStatus> AccountAsync(CancellationToken ct) =>
        SendAsync<CloudAccountStatus>(HttpMethod.Get, "account", null, ct);

    public Task<CloudStorageUsage> StorageAsync(CancellationToken ct) =>
        SendAsync<CloudStorageUsage>(HttpMethod.Get, "storage", null, ct);

    /// <summary>Revokes a device with its own token, which may already be cleared from this client.</summary>
    public async Task RevokeAsync(Guid deviceId, CancellationToken ct, string accessToken)
    {
        // The response is disposed unread: only a failing status matters, and SendAsync has
        // already thrown for it.
        using var response = await SendAsync(HttpMethod.Delete, $"devices/{deviceId}", null, null, ct, accessToken);
    }

    public Task<IReadOnlyList<CloudLibraryInfo>> LibrariesAsync(CancellationToken ct) =>
        SendAsync<IReadOnlyList<CloudLibraryInfo>>(HttpMethod.Get, "libraries", null, ct);

    public Task<IReadOnlyList<CloudSnapshotInfo>> SnapshotsAsync(Guid libraryId, CancellationToken ct) =>
        SendAsync<IReadOnlyList<CloudSnapshotInfo>>(HttpMethod.Get, $"libraries/{libraryId}/snapshots", null, ct);

    public Task<CloudSyncState> SnapshotAsync(Guid libraryId, Guid snapshotId, CancellationToken ct) =>
        SendAsync<CloudSyncState>(HttpMethod.Get, $"libraries/{libraryId}/snapshots/{snapshotId}", null, ct);

    public Task<CloudSyncState> ReadAsync(Guid libraryId, CancellationToken ct) =>
        SendAsync<CloudSyncState>(HttpMethod.Get, $"libraries/{libraryId}", null, ct);

    public Task<CloudSyncPushResult> PushAsync(Guid libraryId, CloudSyncPush push, CancellationToken ct) =>
        SendAsync<CloudSyncPushResult>(HttpMethod.Post, $"libraries/{libraryId}/push", push, ct);

    /// <summary>Reads the library unless it still matches the ETag this computer last read.</summary>
    public async Task<CloudLibraryRead> ReadForSyncAsync(Guid libraryId, string? knownETag, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, $"libraries/{libraryId}", null, knownETag, ct);
        var etag = response.Headers.ETag?.Tag;
        // On 304 the state is null and the flag is true, so callers must check the flag before the
        // state. The ETag is returned either way for the next call.
        return response.StatusCode == HttpStatusCode.NotModified
            ? new(null!, true, etag)
            : new(await ReadAsync<CloudSyncState>(response, ct), false, etag);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var response = await SendAsync(method, path, body, null, ct);
        return await ReadAsync<T>(response, ct);
    }

    /// <summary>
    /// A body of JSON null deserializes to null and becomes an error here.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct) =>
        await response.Content.ReadFromJsonAsync<T>(ct) ?? throw new InvalidDataException("Cloud sent an empty answer.");

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, object? body, string? knownETag, CancellationToken ct, string? token = null)
    {
        // The relative path is resolved against the HttpClient's base address.
        using var request = new HttpRequestMessage(method, "api/v1/cloud/" + path)
        { Content = body is null ? null : JsonContent.Create(body) };
        // An explicit token takes precedence, which lets RevokeAsync use a device's token after
        // the client's credentials were cleared.
        if ((token ?? credentials?.AccessToken) is { } bearer)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (knownETag is not null)
            request.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Parse(knownETag));
        var response = await http.SendAsync(request, ct);
        // 304 counts as success here so ReadForSyncAsync can tell it apart; calls without an ETag
        // never ask for it.
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotModified)
            return response;
        // Disposed before throwing, since the caller never receives it. 401, 402 and 507 get their
        // own messages; every other status gets a general one.
        response.Dispose();
        throw new CloudApiException(response.StatusCode, response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Sign in again to connect this computer to Cloud.",
            HttpStatusCode.PaymentRequired => "Cloud sync needs an active subscription. Subscribe to back up and sync this library; it stays on this computer.",
            HttpStatusCode.InsufficientStorage => "Cloud storage is full, so sync is paused. Your library stays on this computer.",
            _ => "Cloud could not complete that request. Your library stays on this computer; try again later."
        });
    }
}
