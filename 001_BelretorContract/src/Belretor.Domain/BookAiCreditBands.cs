namespace Belretor.Domain;

/// <summary>Words for the cost bands of <see cref="BookAiActions.Band"/>.</summary>
public static class BookAiCreditBands
{
    public static string Label(string band) => band switch
    {
        "low" => "Low",
        "medium" => "Medium",
        "high" => "High",
        _ => band ?? "",
    };
}
