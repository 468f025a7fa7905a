namespace Belretor.Domain;

/// <summary>
/// The machine-stable kind of an outbound message (<c>outbox_message.kind</c>).
/// </summary>
public static class MailKinds
{
    public const string WaitlistAck = "waitlist_ack";
    public const string EmailConfirm = "email_confirm";
    public const string EmailChange = "email_change";
    public const string PasswordReset = "password_reset";
    /// <summary>An arc invitation.</summary>
    public const string ArcInvite = "arc_invite";
    /// <summary>An outstanding-feedback nudge to one arc reader.</summary>
    public const string ArcNudge = "arc_nudge";
    /// <summary>A writer asking for a Kindle-ready EPUB.</summary>
    public const string KindleEpub = "kindle_epub";
    public const string OpsWaitlist = "ops_waitlist";
    /// <summary>New-registration notice to ops.</summary>
    public const string OpsRegister = "ops_register";
    /// <summary>In-app feedback notice to ops.</summary>
    public const string OpsFeedback = "ops_feedback";
    /// <summary>Cancellation notice to ops.</summary>
    public const string OpsCancellation = "ops_cancellation";
    /// <summary>Payment receipt.</summary>
    public const string Receipt = "receipt";
    /// <summary>The "a quiet day is okay" writing reminder (opt-in).</summary>
    public const string WritingQuiet = "writing_quiet";
    /// <summary>The "small steps add up" daily chapter reminder (opt-in).</summary>
    public const string WritingDaily = "writing_daily";
    /// <summary>The quiet post-use feedback ask (opt-in).</summary>
    public const string FeedbackAsk = "feedback_ask";
    /// <summary>Desk guide: the editor.</summary>
    public const string DeskGuideEditor = "desk_guide_editor";
    /// <summary>Desk guide: the plot.</summary>
    public const string DeskGuidePlot = "desk_guide_plot";
    /// <summary>Desk guide: the pulse.</summary>
    public const string DeskGuidePulse = "desk_guide_pulse";
    /// <summary>Desk guide: keeping a copy of your work.</summary>
    public const string DeskGuideExport = "desk_guide_export";
    /// <summary>Reply after an NPS score is recorded.</summary>
    public const string NpsReply = "nps_reply";
}
