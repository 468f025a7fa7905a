namespace Belretor.Domain;

/// <summary>
/// EPUB media type. One constant keeps the value used in manifests and in
/// HTTP response headers from drifting apart.
/// </summary>
public static class EpubMedia
{
    public const string MimeType = "application/epub+zip";
}
