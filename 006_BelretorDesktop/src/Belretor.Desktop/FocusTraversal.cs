using Avalonia.Controls;
using Avalonia.Input;

namespace Belretor.Desktop;

/// <summary>One Tab step through a panel, next or previous.</summary>
public sealed record TraversalRequest(NavigationDirection FocusNavigationDirection);

public static class FocusTraversal
{
    /// <summary>Moves the keyboard focus one step on from where it is, as Tab would inside this control.</summary>
    public static bool MoveFocus(this Control control, TraversalRequest request) =>
        TopLevel.GetTopLevel(control)?.FocusManager?.TryMoveFocus(request.FocusNavigationDirection) == true;
}
