/*
 * Turns a library exception into LocalizedText. It first strips the parameter-name suffix that
 * ArgumentException appends, then maps a fixed set of English messages to shorter source strings.
 * Otherwise it tries each "library-error-" template from the English catalog as a pattern and
 * returns the first match with its captured values. If nothing matches, the raw message passes
 * through.
 */
using Avalonia;
using Avalonia.Automation;
using Belretor.Core;

namespace Belretor.Desktop.Localization;

internal static class LibraryErrorText
{
    /// <summary>
    /// Read once from the English catalog, because exception messages are English. Catalog order
    /// decides which template wins when several could match.
    /// </summary>
    private static readonly string[] Templates = [.. TranslationCatalog.ReadCatalog("en").Where(pair => pair.Key.StartsWith("library-error-", StringComparison.Ordinal)).Select(pair => pair.Value)];

    public static LocalizedText From(Exception error)
    {
        string message = error.Message;
        if (error is ArgumentException { ParamName: { } parameter })
        {
            // An ArgumentException with an empty message for the same parameter yields exactly the
            // suffix the runtime appends, whatever its wording, so it can be cut from the end.
            string suffix = new ArgumentException(string.Empty, parameter).Message;
            if (message.EndsWith(suffix, StringComparison.Ordinal)) message = message[..^suffix.Length];
        }
        string? stable = message switch
        {
            "Import between 1 and 200 chapters into a new book." => "A book can import up to 200 chapters at once.",
            "The imported manuscript must be no larger than 80 MB of UTF-8 text." => "This file exceeds the import limits. Try exporting a smaller document.",
            "Include at least one chapter containing manuscript text." => "Select at least one chapter with text.",
            "Choose an original manuscript with a valid filename." or "Choose an EPUB, PDF or Word document." => "Choose an EPUB, PDF or DOCX file.",
            "The original manuscript must be no larger than 20 MB." => "Choose a file smaller than 20 MB.",
            "Import titles must be no longer than 500 characters." => "Give the book and each selected chapter a title (up to 500 characters).",
            _ => null
        };
        if (stable is not null) return L10n.M(stable);

        foreach (string template in Templates)
        {
            if (!SourceTemplate.TryCapture(message, template, out object[] values)) continue;
            Exception? inner = error.InnerException;
            if (inner is not null)
                for (int index = 0; index < values.Length; index++)
                    if (values[index] is string text && text == inner.Message) values[index] = From(inner);
            return L10n.M(template, values);
        }
        return L10n.M(error.Message);
    }
}
