/*
 * Builds the Sparkle updater's RSS 2.0 appcast for a DesktopRelease as an XML string. The channel
 * always carries a title and link. An item is added only when the release passes
 * DesktopReleases.IsValid and an osx-arm64 DMG asset with a signature accepted by ValidEdSignature
 * is found. The item's enclosure URL comes from DesktopDownloadLinks.InstallerUrl. The release
 * notes are filtered by XmlText before they are embedded.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Belretor.Domain.Distribution;

/// Renders the desktop Writer Sparkle appcast as a pure domain value —
/// no regex over markup, no file IO. Only a signed Apple-silicon DMG is
/// offered as an update.
public static class DesktopAppcast
{
    static readonly XNamespace Sparkle =
        "http://www.andymatuschak.org/xml-namespaces/sparkle";

    /// <summary>
    /// Passing no download base makes InstallerUrl build the enclosure URL under the downloads
    /// page, not the public download host.
    /// </summary>
    public static string Render(DesktopRelease release)
    {
        return Render(release, null);
    }

    public static string Render(DesktopRelease release, string? downloadBase)
    {
        var channel = new XElement("channel",
            new XElement("title", "Belretor updates"),
            new XElement("link", "https://belretor.com/downloads"));
        // An invalid release or no matching asset still yields a well-formed feed whose channel
        // has no item. SingleOrDefault throws if two or more assets match.
        var update = DesktopReleases.IsValid(release)
            ? release.Assets.SingleOrDefault(asset =>
                asset.Rid == "osx-arm64"
                && asset.Format == "dmg"
                && DesktopReleases.ValidEdSignature(asset.EdSignature))
            : null;
        if (update is not null)
        {
            channel.Add(
                new XElement("item",
                    new XElement("title", "Belretor " + release.Version),
                    new XElement("pubDate", release.PublishedAt.UtcDateTime
                        .ToString("R", CultureInfo.InvariantCulture)),
                    new XElement(Sparkle + "minimumSystemVersion", "14.0.0"),
                    new XElement(Sparkle + "hardwareRequirements", "arm64"),
                    new XElement("description",
                        "<pre>" + System.Net.WebUtility.HtmlEncode(
                            XmlText(release.Notes)) + "</pre>"),
                    new XElement("enclosure",
                        new XAttribute("url", DesktopDownloadLinks.InstallerUrl(
                            release.Version, update.FileName, downloadBase)),
                        new XAttribute("length", update.Size),
                        new XAttribute("type", "application/octet-stream"),
                        new XAttribute(Sparkle + "version", release.Version),
                        new XAttribute(Sparkle + "shortVersionString",
                            release.Version),
                        new XAttribute(Sparkle + "edSignature",
                            update.EdSignature!))));
        }
        var document = new XDocument(
            new XElement("rss",
                new XAttribute("version", "2.0"),
                new XAttribute(XNamespace.Xmlns + "sparkle", Sparkle),
                channel));
        return document.ToString();
    }

    static string XmlText(string text)
    {
        var result = new System.Text.StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            var value = rune.Value;
            if (value is 0x9 or 0xA or 0xD
                || value is >= 0x20 and <= 0xD7FF
                || value is >= 0xE000 and <= 0xFFFD
                || value is >= 0x10000 and <= 0x10FFFF)
            {
                result.Append(rune);
            }
        }
        return result.ToString();
    }
}
