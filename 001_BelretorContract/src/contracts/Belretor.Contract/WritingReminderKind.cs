namespace Belretor.Domain;

/// <summary>
/// The kinds of reminder email sent to a registered writer — opt-in only.
/// <c>None</c> sends nothing and is the default until the writer opts in.
/// </summary>
public enum WritingReminderKind
{
    /// <summary>No mail. The value until the writer opts in.</summary>
    None = 0,
    /// <summary>"A quiet day is okay".</summary>
    Quiet = 1,
    /// <summary>"Small steps add up": a daily chapter reminder.</summary>
    Daily = 2,
}
