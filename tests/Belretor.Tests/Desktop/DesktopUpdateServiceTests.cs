/*
 * Checks DesktopUpdateService against an in-memory handler that returns one fixed status and
 * release JSON, and a TimeProvider whose clock the test moves by hand. Service builds each
 * instance as installed version 1.0.0 on linux-x64, so the release version and asset rid chosen in
 * a test decide the outcome. Each test runs CheckAsync and then reads Available, ShowNotification
 * and Status. The handler records every request URI, so tests can count fetches or see which feed
 * URL was used.
 */
using System.Net;
using Belretor.Desktop.Updates;
using Xunit;

namespace Belretor.Tests.Desktop;

/// <summary>The update check through DesktopUpdateService, with a handler serving the release feed.</summary>
public class DesktopUpdateServiceTests
{
	[Fact]
	public async Task A_newer_release_from_the_configured_feed_is_offered_until_dismissed()
	{
		var feed = new Feed(HttpStatusCode.OK, Release("1.1.0"));
		// The variable is process-wide and is set before the service is built; the finally clears
		// it so the override does not reach other tests.
		Environment.SetEnvironmentVariable("BELRETOR_UPDATE_FEED", "http://127.0.0.1:8765/stable.json");
		try
		{
			using var service = Service(feed);
			await service.CheckAsync(manual: true);

			Assert.Equal("http://127.0.0.1:8765/stable.json", Assert.Single(feed.Requests)?.ToString());
			// 1.1.0 is newer than the 1.0.0 that Service installs, so it is offered and the
			// notification shows.
			Assert.Equal(("1.1.0", true), (service.Available?.Version, service.ShowNotification));
			Assert.Equal("Belretor 1.1.0 is ready to download.", service.Status);
			service.Dismiss();
			Assert.False(service.ShowNotification);
		}
		finally { Environment.SetEnvironmentVariable("BELRETOR_UPDATE_FEED", null); }
	}

	/// <summary>
	/// Cases: the same version as installed; an osx-arm64-only asset on a linux-x64 service; a
	/// two-part version "1.1" that ends in the failed-check message; and a 404 from the feed.
	/// </summary>
	[Theory]
	[InlineData(HttpStatusCode.OK, "1.0.0", "linux-x64", "You’re up to date.")]
	[InlineData(HttpStatusCode.OK, "1.1.0", "osx-arm64", "This release has no installer for this computer.")]
	[InlineData(HttpStatusCode.OK, "1.1", "linux-x64", "Could not check for updates. Your app and library still work offline. Try again later.")]
	[InlineData(HttpStatusCode.NotFound, "1.1.0", "linux-x64", "There is no public desktop release yet.")]
	public async Task A_check_that_offers_nothing_says_why(HttpStatusCode status, string version, string rid, string message)
	{
		using var service = Service(new Feed(status, Release(version, rid)));
		await service.CheckAsync(manual: true);

		Assert.Null(service.Available);
		Assert.Equal(message, service.Status);
	}

	[Fact]
	public async Task Automatic_checks_run_at_most_once_a_day_and_only_when_on()
	{
		var feed = new Feed(HttpStatusCode.OK, Release("1.0.0"));
		var clock = new Clock();
		using var service = Service(feed, clock);

		// Without manual, these are automatic checks: the first fetches, the second at the same
		// instant does not, and the one 25 hours later fetches again, giving 2 requests.
		await service.CheckAsync();
		await service.CheckAsync();
		clock.Now += TimeSpan.FromHours(25);
		await service.CheckAsync();
		Assert.Equal(2, feed.Requests.Count);

		// Once automatic checks are off, even two days later no further request is made.
		service.SetAutomatic(false);
		clock.Now += TimeSpan.FromDays(2);
		await service.CheckAsync();
		Assert.Equal(2, feed.Requests.Count);
	}

	static DesktopUpdateService Service(Feed feed, TimeProvider? clock = null) =>
		new(new HttpClient(feed), new UpdatePreferences(), "1.0.0", "linux-x64", clock);

	static string Release(string version, string rid = "linux-x64")
	{
		// The asset format follows the rid prefix: osx gives dmg and anything else gives deb. The
		// hash is 64 hex characters, the length of a SHA-256 digest.
		var format = rid.StartsWith("osx", StringComparison.Ordinal) ? "dmg" : "deb";
		return $$"""
			{"schemaVersion":1,"version":"{{version}}","publishedAt":"2026-12-01T09:00:00Z","notes":"Fixes.","assets":[
			{"rid":"{{rid}}","format":"{{format}}","fileName":"Belretor-{{version}}-{{rid}}.{{format}}","size":1,"sha256":"{{new string('a', 64)}}"}]}
			""";
	}

	/// <summary>
	/// Answers every request with the same status and body whatever the URI, after recording the
	/// URI.
	/// </summary>
	sealed class Feed(HttpStatusCode status, string body) : HttpMessageHandler
	{
		public readonly List<Uri?> Requests = [];

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
		{
			Requests.Add(request.RequestUri);
			return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
		}
	}

	/// <summary>
	/// Now is a public field that tests advance directly, and GetUtcNow returns it unchanged.
	/// </summary>
	sealed class Clock : TimeProvider
	{
		public DateTimeOffset Now = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

		public override DateTimeOffset GetUtcNow() => Now;
	}
}
