/*
 * Lists the allowed Align values. IsValid accepts an exact, case-sensitive match, or null or blank
 * for unset.
 */
namespace Belretor.Domain;

public static class BookStyleTypeAlign
{
    public static readonly IReadOnlyList<string> All =
    [
        "left",
        "center",
        "right",
        "justify",
    ];

    public static bool IsValid(string? value) =>
        string.IsNullOrWhiteSpace(value) ||
        All.Contains(value, StringComparer.Ordinal);
}
