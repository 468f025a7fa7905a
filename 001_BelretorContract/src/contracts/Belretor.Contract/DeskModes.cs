namespace Belretor.Domain;

/// <summary>
/// The two desk modes. In either mode the writer keeps their work.
/// </summary>
public static class DeskModes
{
    public const string Write = "write";
    public const string DownloadOnly = "download_only";
}
