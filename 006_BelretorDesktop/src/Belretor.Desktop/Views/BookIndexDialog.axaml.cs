/*
 * Defines the three book index areas and the three results of opening an index.
 */
using System.Diagnostics.CodeAnalysis;

namespace Belretor.Desktop.Views;

public enum BookIndexArea
{
    Chapters,
    Characters,
    Lore
}

public enum BookIndexOpenResult
{
    Opened,
    KeptPrevious,
    Failed
}
