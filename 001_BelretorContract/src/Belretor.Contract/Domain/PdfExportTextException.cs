/*
 * Carries an unprintable code point in its message as U+ plus at least four uppercase hex digits,
 * e.g. 233 gives U+00E9; Code labels this failure.
 */
namespace Belretor.Domain;

/// <summary>Desk App pack failure for unprintable manuscript text.</summary>
public sealed class PdfExportTextException : Exception
{
    public const string Code = "pdf_font_unsupported";

    public PdfExportTextException(int codePoint)
        : base(
            $"The print font cannot render U+{codePoint:X4}. Choose or upload a TrueType font supporting this character in Style, or download the EPUB instead. The draft is unchanged.")
    {
    }
}
