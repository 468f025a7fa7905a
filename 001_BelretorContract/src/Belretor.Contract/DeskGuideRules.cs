namespace Belretor.Domain;

/// <summary>
/// The enrolled introduction: an opt-in four-letter desk tour. Letter n is due n + 1 days
/// after enrollment, and never sooner than a day after the previous letter was sent.
/// </summary>
public static class DeskGuideRules
{
    public const int Editor = 0;
    public const int Plot = 1;
    public const int Pulse = 2;
    public const int Export = 3;
    public const int Count = 4;

    /// <summary>The delivery sweep's read ahead.</summary>
    public const int BatchLimit = 50;

    /// <summary>The per-letter footer. Literal product text, never model output.</summary>
    public const string Footer =
        "These notes go only to authors who asked for product news.";

    /// <summary>Minimum space between one enrolled letter and the next.</summary>
    public static readonly TimeSpan Gap = TimeSpan.FromDays(1);

    /// <summary>How often a sweep looks for due letters.</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Which letter is next, if any is due. <c>sentAt</c> is ordered editor, plot,
    /// pulse, export; null is unsent.
    /// </summary>
    public static int? DueStep(
        DateTimeOffset enrolledAt,
        IReadOnlyList<DateTimeOffset?> sentAt,
        DateTimeOffset utcNow)
    {
        if (sentAt.Count != Count)
        {
            throw new ArgumentException("A desk guide has four letters.", nameof(sentAt));
        }

        var nextStep = -1;
        for (var step = 0; step < Count; step++)
        {
            if (sentAt[step] is null)
            {
                nextStep = step;
                break;
            }
        }

        if (nextStep < 0)
        {
            return null;
        }

        var earliest = enrolledAt + TimeSpan.FromDays(nextStep + 1);
        if (nextStep > 0 && sentAt[nextStep - 1] is { } priorSent)
        {
            var afterGap = priorSent + Gap;
            if (afterGap > earliest)
            {
                earliest = afterGap;
            }
        }

        return utcNow >= earliest ? nextStep : null;
    }

    /// <summary>The one-time delivery kind stored on the reminder row.</summary>
    public static string Kind(int step) => step switch
    {
        Editor => "desk_guide_editor",
        Plot => "desk_guide_plot",
        Pulse => "desk_guide_pulse",
        Export => "desk_guide_export",
        _ => throw new ArgumentOutOfRangeException(nameof(step)),
    };

    /// <summary>The literal payload — only <c>kind</c>, nothing the server computed.</summary>
    public static string Payload(int step) => "{\"kind\":\"" + Kind(step) + "\"}";

    /// <summary>The durable key that guards against sending a letter twice.</summary>
    public static string IdempotencyKey(Guid userId, int step) =>
        $"desk-guide:{userId:D}:{Kind(step)}";

    /// <summary>
    /// A desk guide's open controls. Each letter falls back to the library when there is
    /// no book or series to open.
    /// </summary>
    public readonly record struct OpenLinks(
        string PrimaryUrl,
        string PrimaryLabel,
        string? SecondUrl = null,
        string? SecondLabel = null);

    public static OpenLinks EditorLinks(string origin, Guid? bookId)
    {
        if (bookId is not { } id)
        {
            return new OpenLinks(LibraryUrl(origin), "Open your library");
        }

        return new OpenLinks(WriteUrl(origin, id), "Open the manuscript");
    }

    public static OpenLinks PlotLinks(string origin, Guid? seriesId, Guid? bookId)
    {
        if (seriesId is not { } series)
        {
            return new OpenLinks(LibraryUrl(origin), "Open your library");
        }

        return new OpenLinks(
            PlotUrl(origin, series, bookId),
            "Open Plot",
            TimelineUrl(origin, series, bookId),
            "Open Timeline");
    }

    public static OpenLinks PulseLinks(string origin, Guid? bookId)
    {
        if (bookId is not { } id)
        {
            return new OpenLinks(LibraryUrl(origin), "Open your library");
        }

        return new OpenLinks(PulseUrl(origin, id), "Open Pulse");
    }

    public static OpenLinks ExportLinks(string origin, Guid? bookId)
    {
        if (bookId is not { } id)
        {
            return new OpenLinks(LibraryUrl(origin), "Open your library");
        }

        return new OpenLinks(ExportUrl(origin, id), "Open Export", StyleUrl(origin, id), "Open Style");
    }

    public static string LibraryUrl(string origin) => Join(origin, "/library");

    public static string WriteUrl(string origin, Guid bookId) =>
        Join(origin, $"/books/{bookId:D}/write");

    public static string PlotUrl(string origin, Guid seriesId, Guid? bookId) =>
        WithBook(Join(origin, $"/series/{seriesId:D}/plot"), bookId);

    public static string TimelineUrl(string origin, Guid seriesId, Guid? bookId) =>
        WithBook(Join(origin, $"/series/{seriesId:D}/timeline"), bookId);

    public static string PulseUrl(string origin, Guid bookId) =>
        Join(origin, $"/books/{bookId:D}/pulse");

    public static string ExportUrl(string origin, Guid bookId) =>
        Join(origin, $"/books/{bookId:D}/export");

    public static string StyleUrl(string origin, Guid bookId) =>
        Join(origin, $"/books/{bookId:D}/style");

    private static string WithBook(string url, Guid? bookId) =>
        bookId is { } id ? $"{url}?book={id:D}" : url;

    private static string Join(string? origin, string path)
    {
        var trimmed = (origin ?? "").Trim().TrimEnd('/');
        if (trimmed.Length == 0)
        {
            trimmed = "https://app.belretor.example";
        }

        var local = path.StartsWith('/') ? path : "/" + path;
        return trimmed + local;
    }
}
