/*
 * Loads the desk-guide pictures from resources embedded in this assembly and wraps each one as an
 * inline JPEG attachment tagged with its content id, which DeskGuideMail refers to through Cid.
 */
using System.Reflection;

namespace Belretor.Domain;

/// The pictures that go with the desk-guide emails. Each is carried with the
/// message, and the email points at it by content id, so it draws wherever the email
/// opens.
public static class DeskGuideShots
{
    public const string EditorId = "desk-guide-editor";
    public const string PlotId = "desk-guide-plot";
    public const string TimelineId = "desk-guide-timeline";
    public const string PulseId = "desk-guide-pulse";
    public const string ExportId = "desk-guide-export";

    /// <summary>
    /// Each call reads the resource again and returns a new byte array.
    /// </summary>
    public static MailAttachment Editor() => Attachment("editor.jpg", EditorId);
    public static MailAttachment Plot() => Attachment("plot.jpg", PlotId);
    public static MailAttachment Timeline() => Attachment("timeline.jpg", TimelineId);
    public static MailAttachment Pulse() => Attachment("pulse.jpg", PulseId);
    public static MailAttachment Export() => Attachment("export.jpg", ExportId);

    public static string Cid(string contentId) => "cid:" + contentId;

    private static MailAttachment Attachment(string fileName, string contentId)
        => new(fileName, "image/jpeg", Read(fileName), contentId, "inline");

    /// <summary>
    /// Single throws if no resource name, or more than one, ends with fileName, so the ending must
    /// be unique.
    /// </summary>
    private static byte[] Read(string fileName)
    {
        var assembly = typeof(DeskGuideShots).Assembly;
        var name = assembly.GetManifestResourceNames()
            .Single(n => n.EndsWith(fileName, StringComparison.Ordinal));
        // A null stream becomes an error that names the file.
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Missing desk guide picture " + fileName + ".");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}

/// <summary>
/// ContentId and ContentDisposition default to null, and DeskGuideShots sets both.
/// </summary>
public sealed record MailAttachment(
    string FileName, string ContentType, byte[] Bytes,
    string? ContentId = null, string? ContentDisposition = null);
