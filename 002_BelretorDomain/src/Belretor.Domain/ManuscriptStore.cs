namespace Belretor.Domain;

/// <summary>Where chapter and bible bodies, pictures and book assets live, by storage key.</summary>
public interface IManuscriptStore
{
    Task PutTextAsync(string key, string content, CancellationToken cancellationToken = default);
    Task<string?> GetTextAsync(string key, CancellationToken cancellationToken = default);
    Task<byte[]?> GetBytesAsync(string key, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>Storage keys are scoped per owner: <c>{ownerId}/…</c>.</summary>
public static class ManuscriptStorageKeys
{
    /// <summary>Forward slashes, no empty segments, no leading slash.</summary>
    public static string Normalise(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return string.Join('/', key.Trim().Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>True when the key sits under the owner's prefix.</summary>
    public static bool IsOwnedBy(Guid ownerId, string storageKey) =>
        !string.IsNullOrWhiteSpace(storageKey)
        && Normalise(storageKey).StartsWith(ownerId.ToString("D") + "/", StringComparison.OrdinalIgnoreCase);
}
