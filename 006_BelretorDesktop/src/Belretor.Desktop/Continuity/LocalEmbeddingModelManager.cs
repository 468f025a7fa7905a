/*
 * Checks and fetches a pinned set of model files in a per-user folder, against each file's size
 * and SHA-256 hash from the manifest. VerifyAsync only reads what is already on disk and reports
 * one of three states. DownloadAsync writes every file into a sibling ".download" folder and moves
 * it into place only after all of them pass. Both methods compare hashes through Matches.
 */
using System.Security.Cryptography;

namespace Belretor.Desktop.Continuity;

/// <summary>The local copy of one pinned model: verified against its manifest, downloaded only when the user asks.</summary>
public sealed class LocalEmbeddingModelManager
{
    private readonly HttpClient http;

    public LocalEmbeddingModelManager() : this(DefaultCacheDirectory) { }

    public LocalEmbeddingModelManager(string cacheDirectory, LocalEmbeddingModelManifest? manifest = null, HttpClient? http = null)
    {
        Manifest = manifest ?? LocalEmbeddingModelManifest.E5Base;
        // Slashes in the model id become underscores so the id stays one folder level: model id
        // "org/name" at revision "r1" gives cacheDirectory/org_name/r1.
        ModelDirectory = Path.Combine(cacheDirectory, Manifest.ModelId.Replace('/', '_'), Manifest.Revision);
        this.http = http ?? new HttpClient();
    }

    /// <summary>Default per-user model cache, beside the desktop settings.</summary>
    public static string DefaultCacheDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belretor", "models");

    public LocalEmbeddingModelManifest Manifest { get; }
    public string ModelDirectory { get; }

    /// <summary>"ready" when every file holds its pinned bytes, "missing" when none is present, else "corrupt".</summary>
    public async Task<string> VerifyAsync(CancellationToken ct = default)
    {
        var present = 0;
        foreach (var file in Manifest.Files)
        {
            var path = Path.Combine(ModelDirectory, file.Name);
            if (!File.Exists(path)) continue;
            present++;
            // The length is checked before hashing, so a file of the wrong size is rejected
            // without being read.
            if (new FileInfo(path).Length != file.Bytes) return "corrupt";
            await using var stream = File.OpenRead(path);
            if (!Matches(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false), file)) return "corrupt";
        }
        // A partial set still counts as "corrupt": two of three files present and matching is
        // neither "ready" nor "missing".
        return present == 0 ? "missing" : present == Manifest.Files.Count ? "ready" : "corrupt";
    }

    /// <summary>Fetches every file into a staging folder; installs them only once all match the manifest.</summary>
    public async Task DownloadAsync(IProgress<long>? progress = null, CancellationToken ct = default)
    {
        // Any staging folder left from an earlier run is cleared first, so no stale file is
        // installed.
        var staging = ModelDirectory + ".download";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        try
        {
            long received = 0;
            var buffer = new byte[81920];
            foreach (var file in Manifest.Files)
            {
                // ResponseHeadersRead streams the body through the buffer instead of holding it
                // all in memory.
                using var response = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long length = 0;
                await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await using (var target = File.Create(Path.Combine(staging, file.Name)))
                    for (int read; (read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0;)
                    {
                        hash.AppendData(buffer, 0, read);
                        await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        length += read;
                        // The reported progress is a running total across files: after a finished
                        // 5,000-byte file, reading the next file's first 1,000 bytes reports
                        // 6,000.
                        progress?.Report(received + length);
                    }
                // A mismatch throws before the installed copy is touched, and the finally block
                // removes only the staging folder.
                if (length != file.Bytes || !Matches(hash.GetHashAndReset(), file))
                    throw new InvalidDataException($"The downloaded {file.Name} does not match the pinned model manifest.");
                received += length;
            }
            // After the move the staging path no longer exists, so on success the finally block
            // does nothing.
            if (Directory.Exists(ModelDirectory)) Directory.Delete(ModelDirectory, true);
            Directory.Move(staging, ModelDirectory);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    private static bool Matches(byte[] hash, LocalEmbeddingModelFile file)
        => Convert.ToHexString(hash).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
}
