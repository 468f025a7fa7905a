/*
 * Tests LocalEmbeddingModelManager against a handler that serves bytes from a dictionary keyed by
 * URL, with a temporary cache folder for each test that Dispose removes. The manifest is E5Small
 * with its file list replaced by two tiny pinned files. Their sizes and SHA-256 hashes always come
 * from the good Model and Vocabulary arrays, so a test can serve different bytes and check the
 * result. VerifyAsync's "missing", "ready" and "corrupt" answers are checked before and after
 * DownloadAsync.
 */
using System.Security.Cryptography;
using Belretor.Desktop.Continuity;
using Xunit;

namespace Belretor.Tests.Desktop;

/// <summary>"Download local search model" through LocalEmbeddingModelManager, with a handler serving a small pinned manifest.</summary>
public sealed class LocalEmbeddingModelManagerTests : IDisposable
{
	static CancellationToken Ct => TestContext.Current.CancellationToken;
	static readonly byte[] Model = [1, 2, 3, 4, 5, 6, 7, 8], Vocabulary = [9, 10, 11];
	/// <summary>
	/// xUnit creates a new instance for each test, so each test gets its own folder.
	/// </summary>
	readonly string cache = Directory.CreateTempSubdirectory("belretor-model-").FullName;

	public void Dispose() => Directory.Delete(cache, true);

	[Fact]
	public async Task A_download_matching_the_manifest_verifies_as_ready()
	{
		var models = Manager(Model, Vocabulary);
		var progress = new Reported();
		Assert.Equal("missing", await models.VerifyAsync(Ct));

		await models.DownloadAsync(progress, Ct);

		// The last progress report equals the manifest's DownloadBytes total.
		Assert.Equal(models.Manifest.DownloadBytes, progress.Last);
		Assert.Equal("ready", await models.VerifyAsync(Ct));
	}

	[Fact]
	public async Task A_download_whose_bytes_do_not_match_the_manifest_is_refused()
	{
		// The served vocabulary differs from the pinned one only in its last byte, 12 against 11.
		var models = Manager(Model, [9, 10, 12]);

		await Assert.ThrowsAsync<InvalidDataException>(() => models.DownloadAsync(null, Ct));

		Assert.Equal("missing", await models.VerifyAsync(Ct));
		// After the refused download no file, partial or whole, is left anywhere in the cache.
		Assert.Empty(Directory.GetFiles(cache, "*", SearchOption.AllDirectories));
	}

	[Theory]
	[InlineData("changed")]
	[InlineData("truncated")]
	[InlineData("deleted")]
	public async Task A_damaged_model_verifies_as_corrupt(string damage)
	{
		var models = Manager(Model, Vocabulary);
		await models.DownloadAsync(null, Ct);
		var file = Path.Combine(models.ModelDirectory, "model.onnx");

		// changed keeps all 8 bytes but turns the last into 0, truncated keeps the first 4 bytes,
		// and deleted removes the file.
		if (damage == "deleted") File.Delete(file);
		else File.WriteAllBytes(file, damage == "changed" ? [1, 2, 3, 4, 5, 6, 7, 0] : Model[..4]);

		Assert.Equal("corrupt", await models.VerifyAsync(Ct));
	}

	LocalEmbeddingModelManager Manager(byte[] model, byte[] vocabulary)
	{
		// The pins always hash the good arrays, whatever bytes the model and vocabulary parameters
		// serve.
		var manifest = LocalEmbeddingModelManifest.E5Small with { Files = [Pinned("model.onnx", Model), Pinned("sentencepiece.bpe.model", Vocabulary)] };
		var served = new Served(new() { [manifest.Files[0].Url] = model, [manifest.Files[1].Url] = vocabulary });
		return new(cache, manifest, new HttpClient(served));
	}

	static LocalEmbeddingModelFile Pinned(string name, byte[] bytes) =>
		new(name, new Uri("https://models.example/" + name), bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)));

	sealed class Served(Dictionary<Uri, byte[]> files) : HttpMessageHandler
	{
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
			Task.FromResult(new HttpResponseMessage { Content = new ByteArrayContent(files[request.RequestUri!]) });
	}

	sealed class Reported : IProgress<long>
	{
		public long Last;
		/// <summary>
		/// Keeps only the most recent value.
		/// </summary>
		public void Report(long value) => Last = value;
	}
}
