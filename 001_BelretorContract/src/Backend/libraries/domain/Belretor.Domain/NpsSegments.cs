namespace Belretor.Domain;

/// <summary>Who a desk letter goes to: one answer band, every respondent, or one author.</summary>
public static class NpsSegments
{
    public static bool IsKnown(string? value) =>
        value is "promoters" or "passives" or "detractors" or "respondents" or "one";
}
