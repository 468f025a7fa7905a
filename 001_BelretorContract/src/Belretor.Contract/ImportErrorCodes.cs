namespace Belretor.Domain;

/// <summary>
/// Stable reasons an uploaded file could not be read into a draft.
/// Transport layers map these to HTTP codes and user-facing copy, but the
/// vocabulary lives here so every consumer speaks one language.
/// </summary>
public static class ImportErrorCodes
{
    public const string UnsupportedType = "unsupported_type";
    public const string Empty = "empty";
    public const string TooLarge = "too_large";
    public const string ZipUnsafe = "zip_unsafe";
    public const string NoChapters = "no_chapters";
    public const string PdfNoText = "pdf_no_text";
    public const string DocxNoText = "docx_no_text";
    public const string TooComplex = "too_complex";

    /// <summary>Human-readable sentence for the wire.</summary>
    public static string Message(string code) => code switch
    {
        Empty => "That file is empty.",
        TooLarge => "That file is larger than 20 MB.",
        UnsupportedType => "Use a zip, EPUB, PDF, or Word file of your draft.",
        ZipUnsafe => "That zip could not be opened safely.",
        NoChapters => "No chapters were found in that file.",
        PdfNoText => "That PDF has no extractable text. Export a zip or EPUB if you can.",
        DocxNoText => "That Word file has no extractable text.",
        TooComplex => "That file is too complex to import.",
        _ => "That file could not be imported.",
    };
}

/// <summary>
/// The import-extract vocabulary: the reading run and the candidates it proposes.
/// </summary>
public static class ImportExtractStatuses
{
    public const string Running = "running";
    public const string Complete = "complete";
    public const string Failed = "failed";
    public const string NotConfigured = "not_configured";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Running, Complete, Failed, NotConfigured,
    };

    public static bool IsValid(string value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// <summary>Uses the same status labels as AI runs.</summary>
    public static string Label(string value) => TaskCopy.StatusLabel(value);
}

public static class ImportExtractProposalStatuses
{
    public const string Proposed = "proposed";
    public const string Accepted = "accepted";
    public const string Dismissed = "dismissed";
    public const string Merged = "merged";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Proposed, Accepted, Dismissed, Merged,
    };

    public static bool IsValid(string value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);
    public static bool IsOpen(string value) => value == Proposed;
}

/// <summary>
/// Length bounds, validation, name collision and merge rules for import proposals.
/// </summary>
public static class ImportExtractRules
{
    public const int TitleMaxLength = 200;
    public const int BodyMaxLength = 12000;

    /// <summary>
    /// Validates an approved proposal. Returns null when valid.
    /// </summary>
    public static string? ValidateProposal(string entryType, string title, string body)
    {
        if (!BibleEntryTypes.IsValid(entryType))
        {
            return "Proposal type must be character, place, lore, or plot.";
        }

        var titleProblem = TitleRules.Validate(title);
        if (titleProblem is not null)
        {
            return titleProblem;
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            return "Proposal body is required.";
        }

        if (body.Length > BodyMaxLength)
        {
            return $"Proposal body must be {BodyMaxLength} characters or fewer.";
        }

        return null;
    }

    /// <summary>
    /// The existing entry whose name or alias collides with the proposal, or null.
    /// </summary>
    public static Entities.BibleEntry? FindNameCollision(
        IEnumerable<Entities.BibleEntry> existing,
        string entryType,
        string title,
        string? aliases = null)
    {
        var sheets = existing.ToList();
        var hit = BibleNameMatch.FindCollision(sheets.Select(BibleNameMatch.From), entryType, title, aliases);
        return hit is null ? null : sheets.FirstOrDefault(e => e.Id == hit.Id);
    }

    /// <summary>
    /// Body an approved proposal writes when the same name already exists: the prior body
    /// is kept and the proposal is marked as an import, so an author's wording is never
    /// overwritten by a model's guess.
    /// </summary>
    public static string MergeBodies(string existingBody, string proposalBody)
    {
        var proposal = proposalBody.Trim();
        if (string.IsNullOrWhiteSpace(existingBody))
        {
            return proposal;
        }

        return existingBody.TrimEnd() + "\n\n---\n\nFrom import:\n\n" + proposal;
    }
}
