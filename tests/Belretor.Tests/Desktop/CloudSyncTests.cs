using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaEdit;
using Belretor.Core.Cloud;
using Belretor.Desktop;
using Belretor.Desktop.Cloud;
using Belretor.Desktop.ViewModels;
using Belretor.Desktop.Views;
using Belretor.Tests.Persistence;
using Belretor.Persistence.Sqlite;
using Belretor.Stubs.CloudServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Belretor.Tests.Desktop;

/// <summary>Cloud jobs through MainWindow's Cloud code, CloudSyncCoordinator and LocalLibrary against the stand-in Cloud server.</summary>
[Collection("MainWindow")]
public sealed class CloudSyncTests : IAsyncLifetime
{
	/// <summary>
	/// One id for the in-memory libraries, shared by every test in the class.
	/// </summary>
	static readonly Guid LibraryId = Guid.NewGuid();
	static CancellationToken Ct => TestContext.Current.CancellationToken;
	readonly CloudStandIn cloud = new();
	readonly string folder = Directory.CreateTempSubdirectory("belretor-cloud-").FullName;
	WebApplication server = null!;

	public async ValueTask InitializeAsync()
	{
		// Port 0 lets the system choose a port. server.Urls, read once the server has started,
		// gives the address every client here uses.
		server = CloudStandIn.Build(["--urls", "http://127.0.0.1:0"], cloud);
		await server.StartAsync(Ct);
	}

	public async ValueTask DisposeAsync()
	{
		await server.DisposeAsync();
		Directory.Delete(folder, true);
	}

	[AvaloniaFact]
	public async Task Without_a_subscription_sync_is_refused_and_a_revoked_computer_is_signed_out()
	{
		await using var temp = await TempLibrary.CreateAsync();
		var (window, _, _, view) = await OpenWindowAsync(temp);
		var availability = view.FindControl<TextBlock>("Availability")!;
		// Entitled is not set in this test, so Cloud reports that a subscription is needed.
		await ShellTests.Until(() => availability.Text!.Contains("needs an active subscription"));
		Assert.False(view.FindControl<CheckBox>("EnableLibrary")!.IsEnabled);

		var url = server.Urls.First();
		await server.DisposeAsync();
		server = CloudStandIn.Build(["--urls", url]);
		await server.StartAsync(Ct);
		Click(view, "RefreshAccountButton");
		await ShellTests.Until(() => view.FindControl<TextBlock>("DeviceStatus")!.Text == "Sign in again to connect this computer to Cloud.");
		Assert.True(view.FindControl<Button>("ConnectButton")!.IsVisible);
		window.Close();
	}

	[AvaloniaTheory]
	[InlineData(true, "This computer.")]
	[InlineData(false, "Other computer.")]
	public async Task A_chapter_changed_on_two_computers_becomes_a_choice_resolved_either_way(bool keepLocal, string kept)
	{
		cloud.Entitled = true;
		await using var temp = await TempLibrary.CreateAsync();
		var (window, desk, editor, view) = await OpenWindowAsync(temp);
		var (id, chapter) = (desk.Library!.Info.Id, desk.Session!.Current!.Id);
		var enable = view.FindControl<CheckBox>("EnableLibrary")!;
		var status = view.FindControl<TextBlock>("ProtectionStatus")!;
		await ShellTests.Until(() => enable.IsEnabled);
		// Turning Cloud on starts a first backup, which the test awaits through the status line.
		enable.IsChecked = true;
		await ShellTests.Until(() => status.Text!.StartsWith("Last Cloud backup"));
		editor.Document.Insert(0, "This computer.");
		// Ctrl+S saves the local edit as a revision before the other computer changes the same
		// chapter.
		window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
		await ShellTests.Until(() => desk.Revisions.Count > 0 && !desk.Busy);

		var other = await SignInAsync();
		var state = await other.Api.ReadAsync(id, Ct);
		var copyFolder = Path.Combine(folder, "other");
		// Before the window syncs, the other computer restores the cloud state into its own
		// folder, seeds its coordinator with that state, saves its own text and syncs.
		await using (var copy = await LocalLibrary.RestoreCloudAsync(copyFolder, state, Ct))
		{
			await other.Sync.SeedReplicaAsync(other.Credentials.AuthorId, state, copyFolder, Ct);
			var theirs = await copy.ReadChapterAsync(chapter, Ct);
			await copy.SaveChapterAsync(new(theirs.Id, theirs.Revision, theirs.ContentHash, "One", "Other computer.", "save"), Ct);
			await SyncAsync(other, copy, id);
		}

		Click(view, "SyncButton");
		await ShellTests.Until(() => window.FindControl<Control>("CloudChoiceBanner")!.IsVisible);
		// The banner's buttons are found through the window rather than the Cloud view and clicked
		// by raising the event.
		window.FindControl<Button>(keepLocal ? "KeepLocalChoiceButton" : "UseCloudChoiceButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await ShellTests.Until(() => status.Text!.StartsWith("Last Cloud backup") && editor.Text == kept);
		// Whichever text was kept is what the cloud's chapter record holds afterwards.
		Assert.Contains(kept, (await other.Api.ReadAsync(id, Ct)).Records.Single(r => r.Key == "chapter/" + chapter).Payload);
		window.Close();
	}

	[Fact]
	public async Task A_chapter_from_another_computer_waits_with_what_names_it_until_chosen()
	{
		cloud.Entitled = true;
		var (here, other) = (await SignInAsync(), await SignInAsync());
		var chapter = Guid.NewGuid();
		other.Library.Put("chapter/" + chapter, "Chapter one");
		// The revision's title names the chapter, tying it to that record.
		other.Library.Put("revision/1", "Revision of " + chapter);
		await other.SyncAsync();

		// The chapter from the other computer is held as a conflict with nothing local. The
		// revision that names it is not applied either, leaving this library empty.
		var held = Assert.Single((await here.SyncAsync()).Conflicts);
		Assert.Equal((null, true), (held.Local, held.LocalUnchanged));
		Assert.Empty(here.Library.Records);

		// Once the held chapter is resolved with false, the next sync has no conflicts and brings
		// both records across.
		await here.Sync.ResolveAsync(here.Credentials.AuthorId, LibraryId, "Library", here.Library, held, false, Ct);
		Assert.Empty((await here.SyncAsync()).Conflicts);
		Assert.Equal(other.Library.Records.Keys.Order(), here.Library.Records.Keys.Order());

		// Both computers change the chapter: this one's push is refused, and the other's new revision of it waits too.
		other.Library.Put("chapter/" + chapter, "Their chapter");
		other.Library.Put("revision/2", "Revision of " + chapter);
		await other.SyncAsync();
		here.Library.Put("chapter/" + chapter, "Our chapter");
		Assert.Equal("chapter/" + chapter, Assert.Single((await here.SyncAsync()).Conflicts).Key);
		// The other computer's revision/2 is held back along with the chapter it names.
		Assert.DoesNotContain("revision/2", here.Library.Records.Keys);
	}

	[Fact]
	public async Task The_latest_snapshot_restores_into_a_new_folder_that_keeps_syncing_and_an_older_one_as_a_new_library()
	{
		cloud.Entitled = true;
		var device = await SignInAsync();
		await using var library = await LocalLibrary.CreateAsync(Path.Combine(folder, "library"), "Library", Ct);
		var id = library.Info.Id;
		var series = await library.CreateSeriesAsync("Saga", Ct);
		// Renames the single bible entry, passing its revision, then syncs, so each rename reaches
		// the cloud.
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
		// snapshots[1] is the older snapshot, with Aria. Preparing it against the current state
		// gives it a new library id, checked below.
		var older = CloudSyncCoordinator.PrepareRestore(await device.Api.SnapshotAsync(id, snapshots[1].Id, Ct), current);
		await using (var copy = await LocalLibrary.RestoreCloudAsync(Path.Combine(folder, "older"), older, Ct))
			Assert.Equal("Aria", Assert.Single(await copy.ListBibleEntriesAsync(series.Id, Ct)).Title);
		Assert.NotEqual(id, older.LibraryId);

		var latest = CloudSyncCoordinator.PrepareRestore(await device.Api.SnapshotAsync(id, snapshots[0].Id, Ct), current);
		var destination = Path.Combine(folder, "recovered");
		// The restored library is disposed at once, so the folder is closed before its replica is
		// seeded and reopened.
		await using (await LocalLibrary.RestoreCloudAsync(destination, latest, Ct)) { }
		await device.Sync.SeedReplicaAsync(device.Credentials.AuthorId, latest, destination, Ct);
		// A rename made after the restore must come through to the replica with no conflict.
		await RenameAsync("Aria Vance-Hale");
		await using var replica = await LocalLibrary.OpenAsync(destination, Ct);
		Assert.Empty((await SyncAsync(device, replica, id)).Conflicts);
		Assert.Equal("Aria Vance-Hale", Assert.Single(await replica.ListBibleEntriesAsync(series.Id, Ct)).Title);
	}

	// The window with Cloud pointed at the stand-in, its Cloud folder in the test's folder, signed in through Settings → Cloud.
	async Task<(MainWindow, DeskViewModel, TextEditor, CloudSyncView)> OpenWindowAsync(TempLibrary temp)
	{
		// App.Cloud is set by reflection, and the old value is put back in finally.
		var cloudLinks = typeof(App).GetProperty(nameof(App.Cloud))!;
		var (links, data) = (cloudLinks.GetValue(Application.Current), Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
		cloudLinks.SetValue(Application.Current, new CloudServiceLinks(new Uri(server.Urls.First())));
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp.Root);
		try
		{
			var (window, desk, editor) = await ShellTests.OpenChapterAsync(temp);
			var view = window.FindControl<SettingsView>("Settings")!.CloudControls;
			Click(view, "ConnectButton");
			return (window, desk, editor, view);
		}
		finally
		{
			// Both overrides are undone once the window is open and Connect has been clicked, so
			// later tests see the original values.
			cloudLinks.SetValue(Application.Current, links);
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
		}
	}

	static void Click(CloudSyncView view, string button) =>
		view.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

	async Task<Device> SignInAsync()
	{
		var api = new CloudApiClient(new HttpClient { BaseAddress = new Uri(server.Urls.First()) });
		var challenge = await api.StartDeviceAsync(new CloudDeviceStart("test"), Ct);
		// The test expects the poll to return a token with the author, device and access token all
		// set.
		var token = await api.PollDeviceAsync(new CloudDevicePoll(challenge.DeviceCode), Ct);
		var credentials = new CloudCredentials(token.AuthorId!.Value, token.DeviceId!.Value, token.AccessToken!);
		api.SetCredentials(credentials);
		// Each device gets its own coordinator folder under the test folder and an empty in-memory
		// library.
		return new(api, credentials, new CloudSyncCoordinator(api, Path.Combine(folder, Guid.NewGuid().ToString("N"))), new());
	}

	sealed record Device(CloudApiClient Api, CloudCredentials Credentials, CloudSyncCoordinator Sync, MemoryLibrary Library)
	{
		public Task<CloudSyncOutcome> SyncAsync() => CloudSyncTests.SyncAsync(this, Library, LibraryId);
	}

	/// <summary>
	/// Local changes go through the library's own ApplySyncRecordsAsync, which may report
	/// conflicts.
	/// </summary>
	static Task<CloudSyncOutcome> SyncAsync(Device device, ICloudSyncLibrary library, Guid libraryId) =>
		device.Sync.SyncAsync(device.Credentials.AuthorId, libraryId, "Library", library,
			async (records, expected, ct) => await library.ApplySyncRecordsAsync(records, expected, ct), Ct);

	sealed class MemoryLibrary : ICloudSyncLibrary
	{
		public readonly Dictionary<string, CloudSyncRecord> Records = new();

		/// <summary>
		/// The record kind is the part of the key before the first slash, so a key must contain
		/// one. The payload is a JSON object holding Title.
		/// </summary>
		public void Put(string key, string title) =>
			Records[key] = CloudSyncRecord.Create(key, key[..key.IndexOf('/')], JsonSerializer.Serialize(new { Title = title }));

		public Task<IReadOnlyList<CloudSyncRecord>> ReadSyncRecordsAsync(CancellationToken ct = default) =>
			Task.FromResult<IReadOnlyList<CloudSyncRecord>>(Records.Values.ToArray());

		public Task<CloudLocalApplyResult> ApplySyncRecordsAsync(IReadOnlyList<CloudSyncRecord> records,
			IReadOnlyDictionary<string, string> expected, CancellationToken ct = default)
		{
			// A key conflicts when its current hash differs from the expected one. A key absent on
			// both sides has null for each and does not conflict. For example, if chapter/x is
			// expected at h1 but held at h2, chapter/x is listed.
			var conflicts = records.Where(r => Records.GetValueOrDefault(r.Key)?.Hash != expected.GetValueOrDefault(r.Key)).Select(r => r.Key).ToArray();
			// All or nothing: any conflict leaves every record unapplied.
			if (conflicts.Length == 0)
				foreach (var record in records)
					if (record.Deleted) Records.Remove(record.Key); else Records[record.Key] = record;
			return Task.FromResult(new CloudLocalApplyResult(conflicts));
		}
	}
}
