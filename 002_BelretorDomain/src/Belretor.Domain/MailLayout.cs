/*
 * Builds a branded email as a subject plus matching plain-text and HTML bodies. Callers either
 * pass plain paragraphs with an optional button to the first Letter overload, which turns them
 * into pieces, or pass a mixed piece list to the second overload. Visible filters those pieces,
 * and TextBody and HtmlBody render the same filtered list, footer and optional reminder links, so
 * both bodies carry the same content in the same order. The HTML header also references an inline
 * part named cid:belretor-icon on every letter.
 */
using System.Net;

namespace Belretor.Domain;

/// <summary>
/// The single look every Belretor letter wears: cream paper, ink lettering, a thin rule, and the Belretor
/// mark at the head.
/// </summary>
public static class MailLayout
{
    /// <summary>
    /// Hex colour strings interpolated into the HTML templates below, so changing one restyles
    /// every letter built here.
    /// </summary>
    public const string Ink = "#161311";
    public const string InkSoft = "#5b5349";
    public const string Paper = "#f4efe6";
    public const string PaperRaised = "#fffdf8";
    public const string Rule = "#e4d9c8";
    public const string RuleInk = "#7a7165";
    public const string Accent = "#9a3a28";
    public const string Wordmark = "Belretor";
    public const string Tagline = "The fiction desk";
    /// <summary>
    /// Used as the footer whenever the caller's footer is null or whitespace.
    /// </summary>
    public const string Closing = "You write. Belretor keeps the bible honest.";

    /// <summary>
    /// Accepts only absolute URIs with the http or https scheme, so null, a relative path like
    /// /reset, or a mailto: link all give false.
    /// </summary>
    public static bool IsSafeHttpLink(string? link)
        => Uri.TryCreate(link, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    public static MailContent Letter(
        string subject,
        string heading,
        IReadOnlyList<string> paragraphs,
        string? buttonLabel = null,
        string? buttonUrl = null,
        string? footer = null,
        string? unsubscribeLabel = null,
        string? unsubscribeUrl = null,
        string? manageLabel = null,
        string? manageUrl = null)
    {
        // Subject and heading must be non-blank; null or whitespace throws before any piece is
        // built.
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        ArgumentException.ThrowIfNullOrWhiteSpace(heading);
        // Whitespace-only paragraphs are dropped first, so a list like ["", " "] counts as empty
        // and throws.
        var lines = paragraphs.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        if (lines.Count == 0)
            throw new ArgumentException("A letter needs at least one paragraph.", nameof(paragraphs));
        // Paragraphs keep their order and the button, if any, always comes last; a button URL that
        // fails the http/https check drops the button silently, along with its label.
        var pieces = lines.Select(line => new LetterPiece(Paragraph: line)).ToList();
        if (IsSafeHttpLink(buttonUrl))
            pieces.Add(new LetterPiece(ButtonLabel: buttonLabel, ButtonUrl: buttonUrl));
        // The piece overload filters everything again, so it repeats the subject and heading
        // checks.
        return Letter(subject, heading, pieces, footer, unsubscribeLabel, unsubscribeUrl, manageLabel, manageUrl);
    }

    /// <summary>
    /// One letter made of paragraphs, picture slots, and links, in order. An image rides as a
    /// <c>cid:</c> reference and the mail host must carry it as an inline attachment, or the reader sees no
    /// frame at all. Anything that is not such a reference is dropped rather than sent unchecked.
    /// </summary>
    public static MailContent Letter(
        string subject,
        string heading,
        IReadOnlyList<LetterPiece> pieces,
        string? footer = null,
        string? unsubscribeLabel = null,
        string? unsubscribeUrl = null,
        string? manageLabel = null,
        string? manageUrl = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        ArgumentException.ThrowIfNullOrWhiteSpace(heading);
        // Any surviving piece passes this count, so a letter whose only piece is one valid image
        // or button is accepted even with no paragraph.
        var visible = Visible(pieces).ToList();
        if (visible.Count == 0)
            throw new ArgumentException("A letter needs at least one paragraph.", nameof(pieces));
        // A rejected unsubscribe or manage URL becomes null, which removes both its label and link
        // from the text and HTML bodies.
        var unsubscribe = IsSafeHttpLink(unsubscribeUrl) ? unsubscribeUrl : null;
        var manage = IsSafeHttpLink(manageUrl) ? manageUrl : null;
        // A caller's footer is trimmed; a blank one falls back to Closing.
        var note = string.IsNullOrWhiteSpace(footer) ? Closing : footer.Trim();
        return new MailContent(
            subject.Trim(),
            TextBody(heading, visible, note, unsubscribeLabel, unsubscribe, manageLabel, manage),
            HtmlBody(heading, visible, note, unsubscribeLabel, unsubscribe, manageLabel, manage));
    }

    /// <summary>
    /// Lazily splits each piece into single-kind pieces in the fixed order paragraph, image,
    /// button, dropping each part that fails its own check. For example, one piece with text, a
    /// cid:cover image and an ftp: button yields two pieces, text then image. Both body builders
    /// rely on each yielded piece having exactly one kind set.
    /// </summary>
    private static IEnumerable<LetterPiece> Visible(IReadOnlyList<LetterPiece> pieces)
    {
        foreach (var piece in pieces)
        {
            var paragraph = string.IsNullOrWhiteSpace(piece.Paragraph) ? null : piece.Paragraph;
            var image = IsInlineImage(piece.ImageSrc) ? piece.ImageSrc : null;
            var button = IsSafeHttpLink(piece.ButtonUrl) ? piece.ButtonUrl : null;
            if (paragraph is not null)
                yield return new LetterPiece(Paragraph: paragraph);
            if (image is not null)
                yield return new LetterPiece(ImageSrc: image, ImageAlt: piece.ImageAlt);
            if (button is not null)
                yield return new LetterPiece(ButtonLabel: piece.ButtonLabel, ButtonUrl: button);
        }
    }

    /// <summary>
    /// Produces the plain-text body as lines joined by a newline, opening with the wordmark, the
    /// tagline, a blank line, the heading and another blank line.
    /// </summary>
    private static string TextBody(
        string heading,
        IReadOnlyList<LetterPiece> pieces,
        string footer,
        string? unsubscribeLabel,
        string? unsubscribeUrl,
        string? manageLabel,
        string? manageUrl)
    {
        var lines = new List<string> { Wordmark, Tagline, "", heading, "" };
        // Marks that the last thing written was a button URL, so a following paragraph gets a
        // blank line to separate it. Consecutive paragraphs get no blank line. For example,
        // paragraph, button, paragraph gives "P1", "", label, url, "", "P2".
        var tappable = false;
        foreach (var piece in pieces)
        {
            if (piece.ImageSrc is not null)
            {
                lines.Add("");
                // An image has no text form, so it is written as its trimmed alt text, or
                // "Picture" when the alt is blank.
                lines.Add(string.IsNullOrWhiteSpace(piece.ImageAlt) ? "Picture" : piece.ImageAlt.Trim());
                tappable = false;
            }
            else if (piece.ButtonUrl is not null)
            {
                lines.Add("");
                // A blank label is left out, but the URL is always written so the reader can still
                // follow it.
                if (!string.IsNullOrWhiteSpace(piece.ButtonLabel))
                    lines.Add(piece.ButtonLabel!.Trim());
                lines.Add(piece.ButtonUrl);
                tappable = true;
            }
            else
            {
                if (tappable)
                    lines.Add("");
                lines.Add(piece.Paragraph!);
                tappable = false;
            }
        }
        // The footer is always set off by a blank line.
        lines.Add("");
        lines.Add(footer);
        if (!string.IsNullOrWhiteSpace(unsubscribeUrl))
        {
            lines.Add("");
            // The unsubscribe block is set off by a blank line, while the manage label and link
            // that follow it are written directly below with no gap.
            lines.Add(string.IsNullOrWhiteSpace(unsubscribeLabel) ? "Turn off this reminder" : unsubscribeLabel.Trim());
            lines.Add(unsubscribeUrl);
        }
        if (!string.IsNullOrWhiteSpace(manageUrl))
        {
            lines.Add(string.IsNullOrWhiteSpace(manageLabel) ? "Manage reminders" : manageLabel.Trim());
            lines.Add(manageUrl);
        }
        return string.Join('\n', lines);
    }

    /// <summary>
    /// A picture slot rides as <c>cid:&lt;content-id&gt;</c>, and the mail host must carry that part inline or the
    /// slot stays blank. The check is deliberately narrow: only a Content-ID-shaped reference is accepted,
    /// so a letter can never carry a remote image.
    /// </summary>
    public static bool IsInlineImage(string? src)
        => src is not null
            && src.StartsWith("cid:", StringComparison.Ordinal)
            && src.Length >= 5
            && src[4..].All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Emits one picture slot. The width of 496 is the 560-pixel card minus 32 pixels of padding on
    /// each side. A blank alt becomes alt="".
    /// </summary>
    private static string ImageHtml(string src, string? alt)
    {
        var reference = WebUtility.HtmlEncode(src);
        var description = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(alt) ? "" : alt.Trim());
        return $"<img src=\"{reference}\" width=\"496\" alt=\"{description}\" style=\"display:block;width:100%;max-width:496px;height:auto;margin:0 0 16px;border:0;border-radius:6px;\" />";
    }

    /// <summary>
    /// A blank label falls back to "Open". The URL appears twice, as the button's href and as
    /// visible text under "Or paste this link". Both copies are HTML-encoded, so an &amp; shows as
    /// &amp;amp; in the markup but the link still resolves to the original URL.
    /// </summary>
    private static string ButtonHtml(string? buttonLabel, string buttonUrl)
    {
        var label = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(buttonLabel) ? "Open" : buttonLabel.Trim());
        var url = WebUtility.HtmlEncode(buttonUrl);
        return $$"""
<table role="presentation" cellspacing="0" cellpadding="0" style="margin:8px 0 20px;">
  <tr>
    <td style="background:{{Accent}};border-radius:2px;">
      <a href="{{url}}" style="display:inline-block;padding:12px 20px;font-family:ui-sans-serif,system-ui,sans-serif;font-size:15px;line-height:1;color:{{PaperRaised}};text-decoration:none;">{{label}}</a>
    </td>
  </tr>
</table>
<p style="margin:0 0 16px;font-family:ui-sans-serif,system-ui,sans-serif;font-size:13px;line-height:1.5;color:{{RuleInk}};">Or paste this link:<br /><span style="word-break:break-all;">{{url}}</span></p>
""";
    }

    /// <summary>
    /// Produces the HTML body, a fixed-width card on a paper background built from nested
    /// presentation tables with inline styles.
    /// </summary>
    private static string HtmlBody(
        string heading,
        IReadOnlyList<LetterPiece> pieces,
        string footer,
        string? unsubscribeLabel,
        string? unsubscribeUrl,
        string? manageLabel,
        string? manageUrl)
    {
        // Each piece is checked for an image first, then a button, and is otherwise treated as a
        // paragraph. The null-forgiving Paragraph is sound only because Visible guarantees every
        // piece that reaches here has exactly one kind set. Paragraph text is HTML-encoded before
        // it is wrapped.
        var blocks = string.Concat(pieces.Select(piece => piece.ImageSrc is not null
            ? ImageHtml(piece.ImageSrc, piece.ImageAlt)
            : piece.ButtonUrl is not null
                ? ButtonHtml(piece.ButtonLabel, piece.ButtonUrl)
                : $$$"""<p style="margin:0 0 16px;font-family:Georgia,'Times New Roman',serif;font-size:17px;line-height:1.5;color:{{{Ink}}};">{{{WebUtility.HtmlEncode(piece.Paragraph!)}}}</p>"""));
        // Collects zero, one or two reminder links. Two are joined with a middle dot, and with
        // none the reminders paragraph is omitted entirely.
        var reminderControls = new List<string>();
        if (!string.IsNullOrWhiteSpace(unsubscribeUrl))
        {
            var label = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(unsubscribeLabel) ? "Turn off this reminder" : unsubscribeLabel.Trim());
            reminderControls.Add($"<a href=\"{WebUtility.HtmlEncode(unsubscribeUrl)}\" style=\"color:{RuleInk};text-decoration:underline;\">{label}</a>");
        }
        if (!string.IsNullOrWhiteSpace(manageUrl))
        {
            var label = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(manageLabel) ? "Manage reminders" : manageLabel.Trim());
            reminderControls.Add($"<a href=\"{WebUtility.HtmlEncode(manageUrl)}\" style=\"color:{RuleInk};text-decoration:underline;\">{label}</a>");
        }
        var reminders = reminderControls.Count == 0
            ? ""
            : $"<p style=\"margin:12px 0 0;font-family:ui-sans-serif,system-ui,sans-serif;font-size:12px;line-height:1.5;color:{RuleInk};\">{string.Join(" · ", reminderControls)}</p>";
        // The heading is encoded twice, once for the title and once for the h1, and the footer is
        // encoded too. Blocks and reminders are inserted as-is because their parts were already
        // encoded when they were built.
        return $$"""
<!DOCTYPE html>
<html lang="en">
<head>
  <meta charset="utf-8" />
  <meta name="viewport" content="width=device-width, initial-scale=1" />
  <title>{{WebUtility.HtmlEncode(heading)}}</title>
</head>
<body style="margin:0;padding:0;background:{{Paper}};color:{{Ink}};">
  <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="background:{{Paper}};">
    <tr>
      <td align="center" style="padding:32px 16px;">
        <table role="presentation" width="560" cellspacing="0" cellpadding="0" style="width:100%;max-width:560px;background:{{PaperRaised}};border:1px solid {{Rule}};">
          <tr>
            <td style="padding:28px 32px 16px;border-bottom:1px solid {{Rule}};">
              <table role="presentation" cellspacing="0" cellpadding="0">
                <tr>
                  <td style="padding:0 12px 0 0;vertical-align:middle;">
                    <img src="cid:belretor-icon" width="32" height="32" alt="" style="display:block;width:32px;height:32px;border:0;border-radius:7px;" />
                  </td>
                  <td style="vertical-align:middle;">
                    <p style="margin:0;font-family:Georgia,'Times New Roman',serif;font-size:22px;letter-spacing:-0.02em;color:{{Accent}};">{{Wordmark}}</p>
                    <p style="margin:4px 0 0;font-family:Georgia,'Times New Roman',serif;font-size:13px;color:{{RuleInk}};">{{Tagline}}</p>
                  </td>
                </tr>
              </table>
            </td>
          </tr>
          <tr>
            <td style="padding:28px 32px 8px;">
              <h1 style="margin:0 0 18px;font-family:Georgia,'Times New Roman',serif;font-size:26px;line-height:1.25;font-weight:normal;color:{{Ink}};">{{WebUtility.HtmlEncode(heading)}}</h1>
              {{blocks}}
            </td>
          </tr>
          <tr>
            <td style="padding:8px 32px 28px;font-family:ui-sans-serif,system-ui,sans-serif;font-size:13px;line-height:1.5;color:{{InkSoft}};">
              {{WebUtility.HtmlEncode(footer)}}
              {{reminders}}
            </td>
          </tr>
        </table>
      </td>
    </tr>
  </table>
</body>
</html>
""";
    }

    /// <summary>
    /// One unit of a letter. Paragraphs, picture slots, and buttons may be mixed in any order.
    /// </summary>
    public readonly record struct LetterPiece(
        string? Paragraph = null,
        string? ButtonLabel = null,
        string? ButtonUrl = null,
        string? ImageSrc = null,
        string? ImageAlt = null);
}
