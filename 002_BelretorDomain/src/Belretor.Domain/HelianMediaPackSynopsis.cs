namespace Belretor.Domain;

/// <summary>Synopsis inputs for the Helian media pack — details.md only, never summary.md.</summary>
public static class HelianMediaPackSynopsis
{
    public static string FromDetails(string book0Details, string book1Details) =>
        HelianMediaPackBible.FromDetails(book0Details, book1Details);
}
