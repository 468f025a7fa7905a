/*
 * Holds a cover image's bytes and MIME type, and maps JPEG, PNG or WebP to a file name, throwing
 * for any other type.
 */
namespace Belretor.Domain;

public sealed record EpubCover(byte[] Bytes, string ContentType)
{
    public string FileName => ContentType switch
    {
        "image/jpeg" => "cover.jpg",
        "image/png" => "cover.png",
        "image/webp" => "cover.webp",
        _ => throw new ArgumentException("Unsupported cover image type.")
    };
}
