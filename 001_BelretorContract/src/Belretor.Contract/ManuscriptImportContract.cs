namespace Belretor.Domain;

/// <summary>
/// Upload guardrails for the manuscript import endpoint.
/// </summary>
public static class ManuscriptImportLimits
{
    /// <summary>Refuse an upload larger than this with a clear message.</summary>
    public const int MaxUploadBytes = 20 * 1024 * 1024;

    /// <summary>The per-request ceiling for one import request body (160 MiB).</summary>
    public const long MaxCommitRequestBytes = MaxUploadBytes * 8L;
}
