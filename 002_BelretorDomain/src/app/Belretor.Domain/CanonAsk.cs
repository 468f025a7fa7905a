using System.Text;

namespace Belretor.Domain;

/// <summary>
/// Ask a grounded question about the canon. The model answers from a compiled pack — it never writes a
/// scene. Prompt version is bumped only when the instructions change, so answers stay reproducible.
/// </summary>
public static class CanonAsk
{
    public const string PromptVersion = "1";

    public static string SystemInstructions() =>
        "You are Belretor, a fiction writing desk. Answer only from the facts already found.\n" +
        "Each fact includes the passage it came from. If the facts are silent, say so.\n" +
        "Do not invent canon. You never write or rewrite a chapter.\n" +
        "Keep world truth, a person's belief, and what the reader knows separate.\n" +
        "If the request is from one person's point of view, do not tell the model — or the author — that this person knows a world fact they have not learned.\n" +
        "Never mention tools, models, or embeddings.";

    public static string UserTurn(string question, CanonPack pack)
    {
        var sb = new StringBuilder();
        sb.AppendLine(pack.PromptBlock);
        sb.AppendLine();
        sb.AppendLine("Author’s question:");
        sb.AppendLine(question.Trim());
        sb.AppendLine();
        sb.AppendLine("Answer from the facts above only. Name the passage when you use a fact.");
        return sb.ToString();
    }

    /// <summary>Deterministic fallback when no model is available — still grounded, still non-drafting.</summary>
    public static string FallbackAnswer(string question, CanonPack pack)
    {
        if (pack.Items.Count == 0) return "Nothing in the found facts answers that yet.";
        var sb = new StringBuilder();
        var q = (question ?? "").Trim();
        sb.Append("From the facts already found");
        if (q.Length > 0) sb.Append(" for ").Append('“').Append(q).Append('”');
        sb.AppendLine(":");
        foreach (var item in pack.Items.Take(6))
        {
            sb.Append("- ").Append(item.Text);
            if (!string.IsNullOrWhiteSpace(item.Evidence)) sb.Append(" (").Append('“').Append(item.Evidence).Append('”').Append(")");
            sb.AppendLine();
        }
        return sb.ToString().TrimEnd();
    }
}
