namespace Belretor.Domain;

/// <summary>Manuscript container formats accepted by the import desk.</summary>
public static class ImportFormats
{
    public const string Zip = "zip";
    public const string Epub = "epub";
    public const string Pdf = "pdf";
    public const string Docx = "docx";
}
