/*
 * One rendered PDF page image, possibly null, with its page count.
 */
using Avalonia.Media.Imaging;

namespace Belretor.Desktop.Publishing;

public sealed record PdfPagePreview(Bitmap? Image, int PageCount);
