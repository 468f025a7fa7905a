namespace Belretor.Domain;

/// <summary>
/// Liveness for the lazy self-repair that backfills a manuscript's Bible chapters from its stored file.
/// That repair must never be able to fail a read, so it is isolated here as a pure seam that can be
/// driven with a throwing step.
/// </summary>
public static class LegacyManuscriptRepair
{
    /// <summary>
    /// Runs a legacy repair step best-effort. Returns whether it completed. A repair failure is reported
    /// through the seam and swallowed so the enclosing read still succeeds on the manuscript it loaded.
    /// Cancellation is not swallowed: it propagates out of the repair, so a disconnected client can stop
    /// a repair that would otherwise run on.
    /// </summary>
    public static async Task<bool> TryAsync(Func<Task> repair, Action<string>? reportFailure = null)
    {
        try
        {
            await repair();
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The type name only - the exception message can carry the manuscript's own title, which must
            // not be logged.
            reportFailure?.Invoke(ex.GetType().Name);
            return false;
        }
    }
}
