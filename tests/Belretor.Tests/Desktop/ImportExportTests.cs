/*
 * Drives ImportBookWindow and ExportWindow on the headless platform, handing file bytes straight
 * to the spots where a picker's result would arrive. Import tests build DOCX, EPUB or PDF bytes
 * with BookFiles and open the dialog over a blank owner. They wait for reading to end, rearrange
 * drafts through named controls, click Import, and read the result back as the library's
 * publication snapshot. The export test saves an uploaded Inter font to the book, picks it in
 * ExportWindow and saves the style. It then exports a pack and looks for the font in the EPUB, PDF
 * and DOCX inside. The font-download tests route LocalGoogleFonts through a handler that answers
 * only for Google's font and licence URLs.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using AvaloniaEdit;
using Belretor.Core.Library;
using Belretor.Desktop.Import;
using Belretor.Desktop.Publishing;
using Belretor.Desktop.Views;
using Belretor.Tests.Domain;
using Belretor.Tests.Persistence;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace Belretor.Tests.Desktop;

/// <summary>
/// Import and export as MainWindow opens ImportBookWindow and ExportWindow. The file a picker would hand over goes in where
/// the window's code takes it: the import's read function, the font inspector, the export's destination.
/// </summary>
[Collection("MainWindow")]
public sealed class ImportExportTests
{
    /// <summary>
    /// Two distinct chapter bodies, so assertions can tell which text ended up in which chapter.
    /// </summary>
    const string Road = "Mara left at dawn with the salt.", River = "The water was high that spring.";

    /// <summary>
    /// Polls up to 1500 times, running pending UI jobs and then waiting 10 ms, which is at least 15
    /// seconds. The final assert makes a timeout fail instead of letting the test run on.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 1500 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Assert.True(done());
    }

    /// <summary>
    /// Raises ClickEvent on the named button directly, so its click handler runs without simulated
    /// pointer input.
    /// </summary>
    static void Click(Control window, string name) => window.Get<Button>(name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // MainWindow.ImportBookAsync: the picked file read by BookImportPreview.ReadAsync, the request committed to the library.
    static async Task<(ImportBookWindow Window, Task<LocalBook?> Book)> OpenImportAsync(TempLibrary temp, byte[] bytes, string name)
    {
        // ShowDialog needs an owner window, so an empty one is shown first.
        var owner = new Window();
        owner.Show();
        // Each call wraps the same bytes in a new MemoryStream, so a repeated read starts from the
        // beginning. Import commits the request to the test's library.
        var window = new ImportBookWindow(token => BookImportPreview.ReadAsync(new MemoryStream(bytes), name, token),
            [], request => temp.Library.ImportBookAsync(request));
        // The dialog task is kept unawaited so the test can work the window. It completes with the
        // imported book when the dialog closes.
        var book = window.ShowDialog<LocalBook?>(owner);
        // The progress bar hides once reading has ended, whether it succeeded or failed; the
        // unreadable-file test relies on that too.
        await Until(() => !window.Get<ProgressBar>("ReadingProgress").IsVisible);
        return (window, book);
    }

    static async Task<LocalPublicationSnapshot> ImportAsync(TempLibrary temp, ImportBookWindow window, Task<LocalBook?> book)
    {
        Click(window, "ImportButton");
        await Until(() => book.IsCompleted);
        // The Result is assumed non-null because clicking Import should close the dialog with the
        // new book.
        return await temp.Library.CapturePublicationAsync(book.Result!.Id);
    }

    [AvaloniaTheory]
    [InlineData("salt.docx")]
    [InlineData("salt.epub")]
    [InlineData("salt.pdf")]
    public async Task ImportsABookWithItsChaptersReordered(string name)
    {
        await using var temp = await TempLibrary.CreateAsync();
        // The file extension picks the generator; any other extension, here .pdf, builds a PDF.
        var bytes = Path.GetExtension(name) switch
        {
            ".docx" => BookFiles.Docx(("Chapter 1: The Road", Road), ("Chapter 2: The River", River)),
            ".epub" => BookFiles.Epub("Salt", "p{margin:0}", ("The Road", Road), ("The River", River)),
            _ => BookFiles.Pdf(["Chapter 1", Road], ["Chapter 2", River]),
        };
        var (window, book) = await OpenImportAsync(temp, bytes, name);
        // Selecting the second draft and pressing Up moves River ahead of Road, which the
        // assertions below check.
        window.Get<ListBox>("ChapterList").SelectedIndex = 1;
        Click(window, "UpButton");

        // Chapters are sorted by SortOrder because the snapshot's own order is not relied on.
        var chapters = (await ImportAsync(temp, window, book)).Chapters.OrderBy(c => c.SortOrder).ToArray();

        Assert.Equal(2, chapters.Length);
        Assert.Contains(River, chapters[0].BodyMarkdown);
        Assert.Contains(Road, chapters[1].BodyMarkdown);
    }

    [AvaloniaFact]
    public async Task MergesSplitsAndLeavesOutChaptersBeforeImport()
    {
        await using var temp = await TempLibrary.CreateAsync();
        // Three chapters, so one can still be left out after the merge and split.
        var docx = BookFiles.Docx(("Chapter 1: The Road", Road), ("Chapter 2: The River", River), ("Chapter 3: Home", "They came back."));
        var (window, book) = await OpenImportAsync(temp, docx, "salt.docx");
        var list = window.Get<ListBox>("ChapterList");
        list.SelectedIndex = 1;
        Click(window, "MergeButton");
        // The caret at Road.Length is the point where SplitButton cuts the previewed chapter. The
        // assertions expect the first imported chapter to trim to exactly Road.
        window.Get<TextEditor>("PreviewEditor").CaretOffset = Road.Length;
        Click(window, "SplitButton");
        ((ImportChapterDraft)list.Items[2]!).Included = false;

        var chapters = (await ImportAsync(temp, window, book)).Chapters.OrderBy(c => c.SortOrder).ToArray();

        // The third draft was unticked, so only two chapters are imported, with these titles.
        Assert.Equal(["The Road", "Chapter 2"], chapters.Select(c => c.Title));
        Assert.Equal(Road, chapters[0].BodyMarkdown.Trim());
        Assert.Contains(River, chapters[1].BodyMarkdown);
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task KeepsAnEpubsFrontMatterForExportOnlyWhenAsked(bool keep)
    {
        await using var temp = await TempLibrary.CreateAsync();
        var epub = new MemoryStream();
        // A two-page EPUB whose first page holds the dedication.
        epub.Write(BookFiles.Epub("Salt", "p{margin:0}", ("Dedication", "For Ann."), ("The Road", Road)));
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposal must
        // happen before ToArray so the updated entries are written.
        using (var zip = new ZipArchive(epub, ZipArchiveMode.Update, true))
        {
            // The page is deleted and recreated with a bare XHTML body titled Dedication,
            // replacing what the generator wrote.
            zip.GetEntry("OEBPS/c1.xhtml")!.Delete();
            using var page = new StreamWriter(zip.CreateEntry("OEBPS/c1.xhtml").Open());
            page.Write("""<html xmlns="http://www.w3.org/1999/xhtml"><head><title>Dedication</title></head><body><p>For Ann.</p></body></html>""");
        }
        var (window, book) = await OpenImportAsync(temp, epub.ToArray(), "salt.epub");
        // The choice is set before Import, since it decides where the dedication goes.
        window.Get<CheckBox>("KeepMatterChoice").IsChecked = keep;

        var snapshot = await ImportAsync(temp, window, book);

        // Either way the dedication never becomes a chapter; only Road remains.
        Assert.Equal(Road, Assert.Single(snapshot.Chapters).BodyMarkdown.Trim());
        // The dedication reaches FrontMatterMarkdown only when KeepMatterChoice was ticked.
        Assert.Equal(keep, snapshot.Settings.FrontMatterMarkdown.Contains("For Ann."));
    }

    [AvaloniaTheory]
    [InlineData("damaged.pdf", "This PDF could not be read.")]
    [InlineData("drafts.zip", "Choose an EPUB, PDF or DOCX file.")]
    public async Task AFileThatCannotBeReadSaysSo(string name, string message)
    {
        await using var temp = await TempLibrary.CreateAsync();
        // Both cases get the same damaged bytes, so the file name alone decides the message: .pdf
        // is read and fails, and .zip is turned away by its extension.
        var (window, _) = await OpenImportAsync(temp, "%PDF-1.7 damaged"u8.ToArray(), name);

        // StartsWith allows the label to carry more text after the message.
        Assert.StartsWith(message, window.Get<TextBlock>("StatusLabel").Text);
        Assert.False(window.Get<Button>("ImportButton").IsEnabled);
        // The dialog never closes through Import here, so the test closes it.
        window.Close();
    }

    /// <summary>
    /// Loads the Inter Regular TrueType file that Avalonia.Fonts.Inter bundles as an avares asset
    /// and copies it into a byte array.
    /// </summary>
    static byte[] Inter()
    {
        using var font = new MemoryStream();
        AssetLoader.Open(new Uri("avares://Avalonia.Fonts.Inter/Assets/Inter-Regular.ttf")).CopyTo(font);
        return font.ToArray();
    }

    // ExportWindow.UploadFont_Click with the picked font and licence files.
    static LocalPublishingFont Upload(byte[] font, string licence) =>
        PublishingFontInspector.Read(font, "Inter-Regular.ttf", licence, "Author-provided font: Inter-Regular.ttf; original licence: OFL.txt");

    [AvaloniaFact]
    public async Task StylesABookWithAnUploadedFontAndExportsThePack()
    {
        // Any renderer directory already set is kept; otherwise the one StandIn finds is used. The
        // variable is left set for the rest of the process.
        Environment.SetEnvironmentVariable("BELRETOR_PRINT_RENDERER_DIRECTORY",
            Environment.GetEnvironmentVariable("BELRETOR_PRINT_RENDERER_DIRECTORY") ?? PublicationExportTests.StandIn());
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync(Road);
        // The OFL 1.1 text comes from a resource in PublishingFontInspector's assembly, so the
        // uploaded font carries a full licence.
        var ofl = new StreamReader(typeof(PublishingFontInspector).Assembly.GetManifestResourceStream("Publishing/FontLicences/OFL-1.1.txt")!).ReadToEnd();
        await temp.Library.SavePublishingFontAsync(chapter.BookId, Upload(Inter(), ofl));
        var window = new ExportWindow(temp.Library, (await temp.Library.ListBooksAsync()).Single());
        window.Show();
        // SaveStyleButton turning enabled is taken as the sign that the window has finished
        // loading the book's style.
        await Until(() => window.Get<Button>("SaveStyleButton").IsEnabled);
        Assert.False(window.Get<CheckBox>("PrintMatterChoice").IsChecked);
        var body = window.Get<ComboBox>("BodyFontPicker");
        // Items are matched by ToString, so the uploaded family appears in the picker under the
        // name Inter.
        body.SelectedItem = body.Items.First(item => item!.ToString() == "Inter");
        Click(window, "SaveStyleButton");
        // The button is enabled again once the save has finished, so the export below sees the
        // saved style.
        await Until(() => window.Get<Button>("SaveStyleButton").IsEnabled);
        window.Close();
        var path = Path.Combine(temp.Root, "Book.zip");

        // The pack format writes a zip that holds book.epub, book.pdf and book.docx, each opened
        // below.
        await new LocalPublicationService(temp.Library).ExportAsync(chapter.BookId, "pack", path);

        using var pack = ZipFile.OpenRead(path);
        using var epub = new ZipArchive(pack.GetEntry("book.epub")!.Open());
        Assert.Contains(epub.Entries, e => e.Name.EndsWith(".ttf", StringComparison.Ordinal));
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(pack.GetEntry("book.pdf")!.Open());
        // PdfPig reports the font name of every letter, so at least one letter must be set in
        // Inter.
        Assert.Contains(pdf.GetPages().SelectMany(p => p.Letters), l => l.FontName.Contains("Inter"));
        using var docx = new MemoryStream();
        pack.GetEntry("book.docx")!.Open().CopyTo(docx);
        using var word = WordprocessingDocument.Open(docx, false);
        Assert.Contains(Road, word.MainDocumentPart!.Document!.Body!.InnerText);
        Assert.Contains("Inter", word.MainDocumentPart.StyleDefinitionsPart!.Styles!.OuterXml);
    }

    [AvaloniaFact]
    public void AFontWithoutItsLicenceIsRefused() =>
        Assert.Throws<ArgumentException>(() => Upload(Inter(), "Copyright 2020 The Inter Project Authors"));

    // ExportWindow's "Download" with LocalGoogleFonts on a client whose handler answers for Google's hosts.
    sealed class GoogleHosts(byte[] face, bool redirect) : HttpMessageHandler
    {
        /// <summary>
        /// Every response carries its request, and any URL not matched below gets 404. A custom
        /// handler is the end of the pipeline, so HttpClient does not follow the 302 and the caller
        /// sees it as sent.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var uri = request.RequestUri!;
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound) { RequestMessage = request };
            // Only a CSS query that starts with family=Inter: is served, so callers must ask for
            // the capitalised family name.
            if (uri.Host == "fonts.googleapis.com" && uri.Query.StartsWith("?family=Inter:", StringComparison.Ordinal))
                response = new HttpResponseMessage(redirect ? System.Net.HttpStatusCode.Found : System.Net.HttpStatusCode.OK)
                {
                    RequestMessage = request,
                    Content = new StringContent("@font-face { font-family: 'Inter'; font-style: normal; font-weight: 400; src: url(https://fonts.gstatic.com/s/inter/v1/Inter-400.ttf) format('truetype'); }")
                };
            else if (uri.AbsoluteUri == "https://raw.githubusercontent.com/google/fonts/main/ofl/inter/OFL.txt")
                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                { RequestMessage = request, Content = new StreamContent(typeof(LocalGoogleFonts).Assembly.GetManifestResourceStream("Publishing/FontLicences/OFL-1.1.txt")!) };
            else if (uri.AbsoluteUri == "https://fonts.gstatic.com/s/inter/v1/Inter-400.ttf")
                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK) { RequestMessage = request, Content = new ByteArrayContent(face) };
            return Task.FromResult(response);
        }
    }

    [AvaloniaFact]
    public async Task DownloadsAGoogleFontWithItsOriginalLicence()
    {
        // redirect false makes the CSS request answer 200.
        using var http = new HttpClient(new GoogleHosts(Inter(), redirect: false));

        // The lowercase "inter" still gets served, so DownloadAsync must send the family as Inter,
        // the only form the handler matches.
        var font = Assert.Single(await new LocalGoogleFonts(http).DownloadAsync("inter"));

        // Family, weight 400 and upright style match the single @font-face in the served CSS.
        Assert.Equal(("Inter", 400, false), (font.Family, font.Weight, font.Italic));
        Assert.Contains("SIL OPEN FONT LICENSE", font.LicenceText);
        // Source records the gstatic URL the face was fetched from.
        Assert.Contains("fonts.gstatic.com", font.Source);
    }

    [AvaloniaFact]
    public async Task AGoogleFontThatRedirectsIsRefused()
    {
        using var http = new HttpClient(new GoogleHosts(Inter(), redirect: true));

        // With redirect true the CSS comes back as 302 Found, and the download ends in
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => new LocalGoogleFonts(http).DownloadAsync("Inter"));
    }
}
