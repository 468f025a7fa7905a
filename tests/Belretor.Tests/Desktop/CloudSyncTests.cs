using System.Net;
using System.Text.Json;
using Belretor.Core.Cloud;
using Belretor.Desktop.Cloud;
using Belretor.Persistence.Sqlite;
using Belretor.Stubs.CloudServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Belretor.Tests.Desktop;

/// <summary>Cloud jobs through CloudApiClient and CloudSyncCoordinator against the stand-in Cloud server.</summary>
public sealed class CloudSyncTests : IAsyncLifetime
{
	static readonly Guid LibraryId = Guid.NewGuid();
	static CancellationToken Ct => TestContext.Current.CancellationToken;
	readonly CloudStandIn cloud = new();
	readonly string folder = Directory.CreateTempSubdirectory("belretor-cloud-").FullName;
	WebApplication server = null!;

	public async ValueTask InitializeAsync()
	{
		server = CloudStandIn.Build(["--urls", "http://127.0.0.1:0"], cloud);
		await server.StartAsync(Ct);
	}

	public async ValueTask DisposeAsync()
	{
		await server.DisposeAsync();
		Directory.Delete(folder, true);
	}

	[Fact]
	public async Task Without_a_subscription_the_account_shows_it_and_sync_is_refused()
	{
		var device = await SignInAsync();
		device.Library.Put("book/1", "Draft");

		Assert.False((await device.Api.AccountAsync(Ct)).Entitled);
		var refused = await Assert.ThrowsAsync<CloudApiException>(device.SyncAsync);
		Assert.Equal(HttpStatusCode.PaymentRequired, refused.StatusCode);
		Assert.Contains("subscription", refused.Message);
	}

	[Fact]
	public async Task A_revoked_device_is_signed_out()
	{
		var device = await SignInAsync();
		await device.Api.RevokeAsync(device.Credentials.DeviceId, Ct, device.Credentials.AccessToken);

		var error = await Assert.ThrowsAsync<CloudApiException>(() => device.Api.AccountAsync(Ct));
		Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
	}

	[Theory]
	[InlineData(true, "This computer")]
	[InlineData(false, "Other computer")]
	public async Task A_stale_push_becomes_a_conflict_resolved_either_way(bool keepLocal, string kept)
	{
		cloud.Entitled = true;
		var (here, other) = (await SignInAsync(), await SignInAsync());
		here.Library.Put("book/1", "Draft");
		await here.SyncAsync();
		await other.SyncAsync();
		other.Library.Put("book/1", "Other computer");
		await other.SyncAsync();
		here.Library.Put("book/1", "This computer");

		var conflict = Assert.Single((await here.SyncAsync()).Conflicts);
		Assert.Equal(("book/1", "This computer", false), (conflict.Key, conflict.Label, conflict.LocalUnchanged));
		Assert.Contains("Other computer", conflict.RemotePreview);

		await here.Sync.ResolveAsync(here.Credentials.AuthorId, LibraryId, "Library", here.Library, conflict, keepLocal, Ct);
		Assert.Empty((await here.SyncAsync()).Conflicts);
		Assert.Empty((await other.SyncAsync()).Conflicts);
		Assert.All(new[] { here, other }, device => Assert.Contains(kept, device.Library.Records["book/1"].Payload));
	}

	[Fact]
	public async Task A_chapter_from_another_computer_waits_with_what_names_it_until_chosen()
	{
		cloud.Entitled = true;
		var (here, other) = (await SignInAsync(), await SignInAsync());
		var chapter = Guid.NewGuid();
		other.Library.Put("chapter/" + chapter, "Chapter one");
		other.Library.Put("revision/1", "Revision of " + chapter);
		await other.SyncAsync();

		var held = Assert.Single((await here.SyncAsync()).Conflicts);
		Assert.Equal((null, true), (held.Local, held.LocalUnchanged));
		Assert.Empty(here.Library.Records);

		await here.Sync.ResolveAsync(here.Credentials.AuthorId, LibraryId, "Library", here.Library, held, false, Ct);
		Assert.Empty((await here.SyncAsync()).Conflicts);
		Assert.Equal(other.Library.Records.Keys.Order(), here.Library.Records.Keys.Order());
	}

	[Fact]
	public async Task The_latest_snapshot_restores_into_a_new_folder_that_keeps_syncing_and_an_older_one_as_a_new_library()
	{
		cloud.Entitled = true;
		var device = await SignInAsync();
		await using var library = await LocalLibrary.CreateAsync(Path.Combine(folder, "library"), "Library", Ct);
		var id = library.Info.Id;
		var series = await library.CreateSeriesAsync("Saga", Ct);
		async Task RenameAsync(string title)
		{
			var entry = Assert.Single(await library.ListBibleEntriesAsync(series.Id, Ct));
			await library.SaveBibleEntryAsync(new(entry.Id, series.Id, "character", title, "", "", entry.Revision), Ct);
			await SyncAsync(device, library, id);
		}
		await library.SaveBibleEntryAsync(new(null, series.Id, "character", "Aria", "", ""), Ct);
		await SyncAsync(device, library, id);
		await RenameAsync("Aria Vance");

		var snapshots = await device.Api.SnapshotsAsync(id, Ct);
		var current = await device.Api.ReadAsync(id, Ct);
		var older = CloudSyncCoordinator.PrepareRestore(await device.Api.SnapshotAsync(id, snapshots[1].Id, Ct), current);
		await using (var copy = await LocalLibrary.RestoreCloudAsync(Path.Combine(folder, "older"), older, Ct))
			Assert.Equal("Aria", Assert.Single(await copy.ListBibleEntriesAsync(series.Id, Ct)).Title);
		Assert.NotEqual(id, older.LibraryId);

		var latest = CloudSyncCoordinator.PrepareRestore(await device.Api.SnapshotAsync(id, snapshots[0].Id, Ct), current);
		var destination = Path.Combine(folder, "recovered");
		await using (await LocalLibrary.RestoreCloudAsync(destination, latest, Ct)) { }
		await device.Sync.SeedReplicaAsync(device.Credentials.AuthorId, latest, destination, Ct);
		await RenameAsync("Aria Vance-Hale");
		await using var replica = await LocalLibrary.OpenAsync(destination, Ct);
		Assert.Empty((await SyncAsync(device, replica, id)).Conflicts);
		Assert.Equal("Aria Vance-Hale", Assert.Single(await replica.ListBibleEntriesAsync(series.Id, Ct)).Title);
	}

	async Task<Device> SignInAsync()
	{
		var api = new CloudApiClient(new HttpClient { BaseAddress = new Uri(server.Urls.First()) });
		var challenge = await api.StartDeviceAsync(new CloudDeviceStart("test"), Ct);
		var token = await api.PollDeviceAsync(new CloudDevicePoll(challenge.DeviceCode), Ct);
		var credentials = new CloudCredentials(token.AuthorId!.Value, token.DeviceId!.Value, token.AccessToken!);
		api.SetCredentials(credentials);
		return new(api, credentials, new CloudSyncCoordinator(api, Path.Combine(folder, Guid.NewGuid().ToString("N"))), new());
	}

	sealed record Device(CloudApiClient Api, CloudCredentials Credentials, CloudSyncCoordinator Sync, MemoryLibrary Library)
	{
		public Task<CloudSyncOutcome> SyncAsync() => CloudSyncTests.SyncAsync(this, Library, LibraryId);
	}

	static Task<CloudSyncOutcome> SyncAsync(Device device, ICloudSyncLibrary library, Guid libraryId) =>
		device.Sync.SyncAsync(device.Credentials.AuthorId, libraryId, "Library", library,
			async (records, expected, ct) => await library.ApplySyncRecordsAsync(records, expected, ct), Ct);

	sealed class MemoryLibrary : ICloudSyncLibrary
	{
		public readonly Dictionary<string, CloudSyncRecord> Records = new();

		public void Put(string key, string title) =>
			Records[key] = CloudSyncRecord.Create(key, key[..key.IndexOf('/')], JsonSerializer.Serialize(new { Title = title }));

		public Task<IReadOnlyList<CloudSyncRecord>> ReadSyncRecordsAsync(CancellationToken ct = default) =>
			Task.FromResult<IReadOnlyList<CloudSyncRecord>>(Records.Values.ToArray());

		public Task<CloudLocalApplyResult> ApplySyncRecordsAsync(IReadOnlyList<CloudSyncRecord> records,
			IReadOnlyDictionary<string, string> expected, CancellationToken ct = default)
		{
			var conflicts = records.Where(r => Records.GetValueOrDefault(r.Key)?.Hash != expected.GetValueOrDefault(r.Key)).Select(r => r.Key).ToArray();
			if (conflicts.Length == 0)
				foreach (var record in records)
					if (record.Deleted) Records.Remove(record.Key); else Records[record.Key] = record;
			return Task.FromResult(new CloudLocalApplyResult(conflicts));
		}
	}
}
