namespace Belretor.Domain;

/// <summary>
/// Historical placeholder summary for features that were scaffolded before Belretor
/// was wired. New runs use <c>ReviewAgentRun</c> and <c>ReviewPrompt</c>.
/// </summary>
[Obsolete("New review runs use ReviewAgentRun and ReviewPrompt. Do not call ReviewStub.")]
public static class ReviewStub
{
    public const string StubSummary =
        "Stub review — no Belretor call. Notes are placeholders so the desk IA can be walked. The draft was not changed.";
}
