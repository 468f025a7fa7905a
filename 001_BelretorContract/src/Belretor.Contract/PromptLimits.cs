namespace Belretor.Domain;

/// <summary>
/// Maximum accepted length for user-supplied prompts and instructions.
/// </summary>
public static class PromptLimits
{
    /// <summary>AI image generation prompt.</summary>
    public const int ImaginePromptMaxChars = 1200;

    /// <summary>AI Sweep's freeform instruction.</summary>
    public const int SweepInstructionMaxChars = 1000;

    /// <summary>One manuscript chapter's prose sent to the timeline.</summary>
    public const int TimelineManuscriptMaxChars = 20000;

    /// <summary>Manuscript excerpt sent to an import extractor.</summary>
    public const int ImportExtractManuscriptMaxChars = 28000;
}
