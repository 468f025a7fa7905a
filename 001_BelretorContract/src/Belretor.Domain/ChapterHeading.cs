namespace Belretor.Domain;

/// <summary>
/// Pure chapter-heading rules. The displayed heading is derived state; stored chapter rows stay
/// structural (kind, optional structural number, title, sort order, markdown).
/// </summary>
public static class ChapterHeading
{
    /// <summary>A chapter number, when present, must not be negative.</summary>
    public static bool IsValidNumber(int? number) => number is null or >= 0;

    /// <summary>
    /// Normalises a kind before storage. An unknown or missing kind is inferred from the title and
    /// number. Numbers are kept only for numbered chapters, and only when valid.
    /// </summary>
    public static (string Kind, int? Number) Resolve(string? kind, int? number, string? title)
    {
        // An explicit valid kind wins; otherwise the title's opening word and the number decide.
        string normalised = ChapterKinds.IsValid(kind) ? kind! : ChapterKinds.Infer(title, number);
        // Clears the number for non-numbered kinds and for negative values: ("prologue", 2) gives
        // ("prologue", null), and ("numbered", -1) gives ("numbered", null).
        if (!ChapterKinds.PrintsNumber(normalised) || !IsValidNumber(number))
            number = null;
        return (normalised, number);
    }

    /// <summary>
    /// Blank or whitespace-only titles become "Untitled", and any other title is trimmed, so "
    /// Dinner " shows as "Dinner". PackLabel tests for this exact literal, so the two must stay in
    /// step.
    /// </summary>
    public static string DisplayTitle(string? title) =>
        string.IsNullOrWhiteSpace(title) ? "Untitled" : title!.Trim();

    /// <summary>
    /// Renders a heading from structural parts:
    /// numbered + 3 + "Dinner" → "3. Dinner"; an unnumbered chapter, or a numbered one without a
    /// number, shows its title alone; prologue/epilogue show their kind word ahead of the title,
    /// exactly once.
    /// </summary>
    public static string ListLabel(int? number, string? title) =>
        ListLabel(number is null ? ChapterKinds.Unnumbered : ChapterKinds.Numbered, number, title);

    public static string ListLabel(string? kind, int? number, string? title)
    {
        string display = DisplayTitle(title);
        // Unknown or missing kinds read as numbered, so a bad kind with number 3 still renders "3.
        // Dinner".
        string resolved = ChapterKinds.Normalise(kind);

        // A title that already names its kind is returned as is: "Prologue: Nightfall" stays,
        // while "Nightfall" becomes "Prologue · Nightfall".
        if (resolved == ChapterKinds.Prologue)
            return ChapterKinds.LooksLike(display, ChapterKinds.Prologue) ? display : "Prologue · " + display;
        if (resolved == ChapterKinds.Epilogue)
            return ChapterKinds.LooksLike(display, ChapterKinds.Epilogue) ? display : "Epilogue · " + display;
        if (resolved == ChapterKinds.Unnumbered)
            return display;

        return number is null
            ? display
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{number}. {display}");
    }

    /// <summary>
    /// A full, self-describing label for indexes, find results and search snippets — where a bare
    /// kind word with no title ("Prologue") tells the reader nothing. Unlike <see cref="ListLabel(string?, int?, string?)"/>,
    /// an untitled special keeps its kind visible: "Prologue", "Epilogue — Parting Words".
    /// </summary>
    public static string PackLabel(string? kind, int? number, string? title)
    {
        // The "Untitled" checks below depend on DisplayTitle's placeholder, so an untitled
        // prologue labels as "Prologue" rather than "Prologue — Untitled".
        string display = DisplayTitle(title);
        return ChapterKinds.Normalise(kind) switch
        {
            ChapterKinds.Prologue when ChapterKinds.LooksLike(display, ChapterKinds.Prologue) => display,
            ChapterKinds.Prologue => display == "Untitled" ? ChapterKinds.Prologue : "Prologue — " + display,
            ChapterKinds.Epilogue when ChapterKinds.LooksLike(display, ChapterKinds.Epilogue) => display,
            ChapterKinds.Epilogue => display == "Untitled" ? ChapterKinds.Epilogue : "Epilogue — " + display,
            _ => display,
        };
    }

    /// <summary>
    /// The bare opener word a manuscript uses ahead of a title: "Prologue", "Epilogue", or
    /// "Chapter n" for numbered work. Returning <c>null</c> means there is no standing opener — an
    /// unnumbered chapter, or a numbered one that carries no number.
    /// </summary>
    public static string? OpenerLabel(string? kind, int? number)
    {
        // Unknown kinds normalise to numbered here too, so they get "Chapter n" whenever a number
        // is present.
        return ChapterKinds.Normalise(kind) switch
        {
            ChapterKinds.Prologue => "Prologue",
            ChapterKinds.Epilogue => "Epilogue",
            ChapterKinds.Numbered when number is not null =>
                string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Chapter {number}"),
            _ => null,
        };
    }

    /// <summary>
    /// The ordinal mark for a chapter number: the number with its trailing full stop, "1.".
    /// <c>null</c> when there is no number.
    /// </summary>
    public static string? OrderMark(int? number) =>
        number is null
            ? null
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{number}.");

    // Kind-aware overload: only numbered chapters take the mark; prologues, epilogues and
    // unnumbered chapters get none.
    public static string? OrderMark(string? kind, int? number) =>
        ChapterKinds.PrintsNumber(kind) ? OrderMark(number) : null;

    /// <summary>
    /// Whether the chapter's own title already carries its kind word ("Epilogue", "Prologue"), so a
    /// standing opener label next to it would double the word. Only prologues and epilogues can
    /// qualify.
    /// </summary>
    public static bool TitleSuppliesKindLabel(string? kind, string? title)
    {
        // The raw title is passed on, and LooksLike trims it, so surrounding whitespace does not
        // change the answer.
        return ChapterKinds.Normalise(kind) switch
        {
            ChapterKinds.Prologue => ChapterKinds.LooksLike(title, ChapterKinds.Prologue),
            ChapterKinds.Epilogue => ChapterKinds.LooksLike(title, ChapterKinds.Epilogue),
            _ => false,
        };
    }

    /// <summary>
    /// A chapter's file name piece: a zero-padded sort prefix, then the title slug, prefixed with
    /// its kind word for prologues and epilogues — "00-prologue-nightfall", "01-dinner". A title
    /// that already opens with its own kind word ("Prologue: Nightfall" → "prologue-nightfall")
    /// is not prefixed again.
    /// </summary>
    public static string FileStem(string? kind, int? number, int sortOrder, string? title)
    {
        string slug = FileSlug.From(title ?? "");
        // Also covers a title that yields an empty slug, not only a missing one.
        if (string.IsNullOrEmpty(slug)) slug = "untitled";

        // The test is on the slug, so a slug that is exactly "prologue" or already starts with
        // "prologue-" is not prefixed again. This keeps the kind word from appearing twice.
        string typed = ChapterKinds.Normalise(kind) switch
        {
            ChapterKinds.Prologue when slug != "prologue" && !slug.StartsWith("prologue-", System.StringComparison.Ordinal)
                => "prologue-" + slug,
            ChapterKinds.Epilogue when slug != "epilogue" && !slug.StartsWith("epilogue-", System.StringComparison.Ordinal)
                => "epilogue-" + slug,
            _ => slug,
        };

        // "00" pads to at least two digits and never truncates: sort 3 gives "03-dinner", 12 gives
        // "12-dinner" and 100 gives "100-dinner".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{sortOrder:00}-{typed}");
    }

    /// <summary>
    /// The next free structural number for a new numbered chapter, given the existing chapters'
    /// numbers: one past the highest number in use. Ignores kind; callers restrict this to chapters
    /// that carry a number. 1 when no existing chapter has a number.
    /// </summary>
    public static int NextNumber(System.Collections.Generic.IEnumerable<int?> existing)
    {
        // highest starts at 0, so numbers below 1 never lift the result: [null, 4, 2] gives 5,
        // [-3] gives 1, and [] or [null] give 1.
        int highest = 0;
        bool any = false;
        foreach (int? number in existing)
        {
            if (number is null) continue;
            any = true;
            if (number.Value > highest) highest = number.Value;
        }
        return any ? highest + 1 : 1;
    }

    /// <summary>Tuple-taking shim for callers that don't carry a kind; an existing chapter with a
    /// number counts as numbered, one without as unnumbered.</summary>
    public static int SortForNew(System.Collections.Generic.IReadOnlyList<(int? Number, int SortOrder)> existing, int? number)
    {
        var labelled = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(existing, chapter =>
                (chapter.Number, chapter.SortOrder, chapter.Number is null
                    ? ChapterKinds.Unnumbered
                    : ChapterKinds.Numbered)));
        var kind = number is null ? ChapterKinds.Unnumbered : ChapterKinds.Numbered;
        return SortForNew(labelled, kind, number);
    }

    /// <summary>
    /// The sort slot for a new chapter appended by kind: a prologue takes the lowest slot in use,
    /// epilogues and unnumbered chapters go one past the highest slot, and a numbered chapter goes
    /// one past the highest slot among the prologues and the numbered chapters before it — so it
    /// lands ahead of the epilogue band. 0 for a book without chapters.
    /// </summary>
    public static int SortForNew(System.Collections.Generic.IReadOnlyList<(int? Number, int SortOrder, string Kind)> existing, string kind, int? number)
    {
        // This must come before the switch, because Min and Max throw on an empty sequence.
        if (existing.Count == 0) return 0;
        string resolved = ChapterKinds.Normalise(kind);
        // For numbered chapters, take prologue 0, "1" at 1, "2" at 2 and epilogue at 3. A new
        // number 3 then gets max(0, 1, 2) + 1 = 3. A null number lets every numbered chapter
        // count. If nothing qualifies, DefaultIfEmpty(-1) makes the result 0.
        return resolved switch
        {
            ChapterKinds.Prologue => System.Linq.Enumerable.Min(existing, chapter => chapter.SortOrder),
            ChapterKinds.Epilogue or ChapterKinds.Unnumbered => System.Linq.Enumerable.Max(existing, chapter => chapter.SortOrder) + 1,
            _ => System.Linq.Enumerable.Max(System.Linq.Enumerable.DefaultIfEmpty(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(existing, chapter =>
                    ChapterKinds.Normalise(chapter.Kind) == ChapterKinds.Prologue
                    || (ChapterKinds.PrintsNumber(chapter.Kind)
                        && (chapter.Number is null || number is null || chapter.Number < number))),
                chapter => chapter.SortOrder), -1)) + 1,
        };
    }
}
