/*
 * Assembles the four desk-guide emails, one for each step from 0 to 3, in two stages. Editor,
 * Plot, Pulse and Export each build a MailDraft through Draft, which fixes that step's subject,
 * template id, buttons and inline pictures from DeskGuideShots. The internal Content methods then
 * render such a draft into MailContent through Letter, which adds the greeting, the body, the
 * buttons and the unsubscribe footer. Each picture a body names by content id must also be among
 * the draft's attachments, or the image will not show.
 */
namespace Belretor.Domain;

/// Builds the finished letter for each step, picks one still to send, and fills
/// in the links that step may name.
public static class DeskGuideMail
{
    /// <summary>
    /// The template id for each step, which Draft copies onto the draft as given.
    /// </summary>
    public const string EditorTemplateId = "desk_guide_editor_v1";
    public const string PlotTemplateId = "desk_guide_plot_v1";
    public const string PulseTemplateId = "desk_guide_pulse_v1";
    public const string ExportTemplateId = "desk_guide_export_v1";

    /// <summary>
    /// Step 0. Draft derives the kind, payload and idempotency key from the step number, so each
    /// builder needs its own number.
    /// </summary>
    public static MailDraft Editor(
        string email, string name, DeskGuideRules.OpenLinks links,
        string unsubscribeUrl, string manageUrl, Guid userId) =>
        Draft(0, email, "The manuscript desk", EditorTemplateId, name, links,
              unsubscribeUrl, manageUrl, userId,
              [DeskGuideShots.Editor()]);

    /// <summary>
    /// Step 1 is the only step with two pictures, because PlotContent names both the plot and the
    /// timeline content ids.
    /// </summary>
    public static MailDraft Plot(
        string email, string name, DeskGuideRules.OpenLinks links,
        string unsubscribeUrl, string manageUrl, Guid userId) =>
        Draft(1, email, "Plot and the timeline", PlotTemplateId, name, links,
              unsubscribeUrl, manageUrl, userId,
              [DeskGuideShots.Plot(), DeskGuideShots.Timeline()]);

    public static MailDraft Pulse(
        string email, string name, DeskGuideRules.OpenLinks links,
        string unsubscribeUrl, string manageUrl, Guid userId) =>
        Draft(2, email, "How the book feels", PulseTemplateId, name, links,
              unsubscribeUrl, manageUrl, userId,
              [DeskGuideShots.Pulse()]);

    /// <summary>
    /// Step 3 is the last step, and its body tells the reader that the series of notes ends here.
    /// </summary>
    public static MailDraft Export(
        string email, string name, DeskGuideRules.OpenLinks links,
        string unsubscribeUrl, string manageUrl, Guid userId) =>
        Draft(3, email, "Style and the pack", ExportTemplateId, name, links,
              unsubscribeUrl, manageUrl, userId,
              [DeskGuideShots.Export()]);

    // --- The finished letters ---------------------------------------------

    internal static MailContent EditorContent(MailDraft draft) => Letter(draft,
        "Where you write",
    [
        Piece("This is the first of four notes about the desk, one a day."),
        Image("desk-guide-editor",
              "The manuscript desk. A suggestion sits on one sentence, with Accept and Reject."),
        Piece("Open a book and choose Write. The page is the chapter list, the draft, and Chat."),
        Piece("The draft stays yours. Select a passage and ask. A suggestion appears on that span. " +
              "Accept puts it in. Reject leaves the sentence as you wrote it."),
        Piece("The footer shows Saved, Saving, or Unsaved.")
    ]);

    internal static MailContent PlotContent(MailDraft draft) => Letter(draft,
        "Lines, chapters, and when",
    [
        Piece("Plot is a grid on the series. Lines run down. Chapters run across, in reading order. It is for planning."),
        Image("desk-guide-plot",
              "The plot grid. Lines down the side, chapters across, a beat in each cell you fill."),
        Piece("Chat on that page can help you fill a line or a beat when you ask. It does not write the chapter."),
        Piece("Timeline is the when of the same series. Events sit on a board, by plot line, by timeframe, or by character. You pin the events."),
        Image("desk-guide-timeline",
              "The timeline. Plot lines in rows, months across, events you pinned on the board."),
        Piece("Give the series a calendar and dated chapters show along it.")
    ]);

    internal static MailContent PulseContent(MailDraft draft) => Letter(draft,
        "Pulse",
    [
        Piece("Pulse follows one book in reading order. Wider chapters are longer. Scene breaks and how much is dialogue come from the draft, and that reading is free."),
        Image("desk-guide-pulse",
              "Pulse. Tension, momentum, excitement, and dread along the chapters."),
        Piece("You can ask Belretor to mark tension, momentum, excitement, and dread. That pass spends credits. Points you place yourself stay when you run it again."),
        Piece("Pulse never changes the chapter.")
    ]);

    internal static MailContent ExportContent(MailDraft draft) => Letter(draft,
        "When the draft is ready",
    [
        Piece("Style sits on the book. The usual typesetting, or rules of your own. Those rules shape the EPUB and the print PDF. They do not rewrite the chapter."),
        Image("desk-guide-export",
              "Export. Download Pack is the EPUB and the print PDF. Style shapes both."),
        Piece("Export has one main action: Download Pack. That zip is the EPUB and the print PDF. You upload them. There is no publish button."),
        Piece("Ebook, PDF, Send to Kindle, and the retailer checklist sit beside it. On a trial, the ebook in the pack is watermarked. The manuscript you download from Settings is not."),
        Piece("That is the last of these four notes. Product news stays on until you stop it.")
    ]);

    /// <summary>
    /// Builds the draft for one step. The email is trimmed, but the name is kept exactly as given,
    /// and Transactional is always false. The idempotency key is made from the user id and the
    /// step, so rebuilding the same step for the same user gives DeskGuideRules the same inputs.
    /// </summary>
    private static MailDraft Draft(
        int step, string email, string subject, string templateId, string name,
        DeskGuideRules.OpenLinks links, string unsubscribeUrl, string manageUrl,
        Guid userId, IReadOnlyList<MailAttachment> shots)
        => new(
            Kind: DeskGuideRules.Kind(step),
            RecipientEmail: email.Trim(),
            Subject: subject,
            TemplateId: templateId,
            TemplatePayload: DeskGuideRules.Payload(step),
            Transactional: false,
            RecipientName: name,
            Link: links.PrimaryUrl,
            Attachments: shots,
            IdempotencyKey: DeskGuideRules.IdempotencyKey(userId, step),
            UnsubscribeUrl: unsubscribeUrl,
            ManageUrl: manageUrl,
            LinkLabel: links.PrimaryLabel,
            SecondLink: links.SecondUrl,
            SecondLabel: links.SecondLabel);

    /// <summary>
    /// Renders a draft in a fixed order: the greeting built from the recipient name, then the body,
    /// then any buttons, then the footer with the stop and preference links.
    /// </summary>
    private static MailContent Letter(
        MailDraft draft, string heading, IReadOnlyList<MailLayout.LetterPiece> body)
    {
        // The greeting is placed first so that it comes before every body piece.
        var pieces = new List<MailLayout.LetterPiece>
        {
            new(Paragraph: FeedbackAskRules.Greeting(draft.RecipientName))
        };
        pieces.AddRange(body);

        // A button is added only when MailLayout.IsSafeHttpLink accepts its link. Otherwise that
        // button is dropped and the letter still renders, so it can have zero, one or two buttons,
        // with the primary one first.
        if (MailLayout.IsSafeHttpLink(draft.Link))
            pieces.Add(new(ButtonUrl: draft.Link, ButtonLabel: draft.LinkLabel));
        if (MailLayout.IsSafeHttpLink(draft.SecondLink))
            pieces.Add(new(ButtonUrl: draft.SecondLink, ButtonLabel: draft.SecondLabel));

        return MailLayout.Letter(
            subject: draft.Subject,
            heading: heading,
            pieces: pieces,
            footer: "These notes go only to authors who asked for product news.",
            unsubscribeLabel: "Stop these notes",
            unsubscribeUrl: draft.UnsubscribeUrl,
            manageLabel: "Email preference",
            manageUrl: draft.ManageUrl);
    }

    /// <summary>
    /// Wraps one line of text as a plain paragraph piece.
    /// </summary>
    private static MailLayout.LetterPiece Piece(string paragraph) => new(paragraph);

    /// <summary>
    /// Makes an image piece whose source is the cid form of contentId, so desk-guide-pulse becomes
    /// cid:desk-guide-pulse. The id must equal the ContentId of an attachment on the same draft, as
    /// set in DeskGuideShots.
    /// </summary>
    private static MailLayout.LetterPiece Image(string contentId, string alt) => new(
        ImageSrc: DeskGuideShots.Cid(contentId), ImageAlt: alt);
}
