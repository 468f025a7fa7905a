namespace Belretor.Domain;

/// <summary>
/// Writes the body to the store before running the database commit: a failed
/// or cancelled store write never reaches the commit, so the row stays
/// untouched.
/// </summary>
public static class ManuscriptVersionWrites
{
    public static async Task<T> CommitAsync<T>(
        IManuscriptStore store,
        string key,
        string body,
        Func<Task<T>> commit,
        CancellationToken cancellationToken = default)
    {
        await store.PutTextAsync(key, body, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        return await commit();
    }
}
