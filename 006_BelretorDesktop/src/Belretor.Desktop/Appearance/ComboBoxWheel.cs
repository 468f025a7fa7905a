/*
 * Adds an attached boolean to ComboBox that, when true, keeps a closed combo box from changing its
 * selection on the mouse wheel and scrolls the nearest scrollable ancestor ScrollViewer instead.
 * The static constructor hooks property changes, so setting the value adds or removes a bubbling
 * wheel handler on that box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

using Avalonia.Interactivity;

namespace Belretor.Desktop.Appearance;

public static class ComboBoxWheel
{
    public static readonly AttachedProperty<bool> PassWhenClosedProperty =
        AvaloniaProperty.RegisterAttached<ComboBox, bool>(
            "PassWhenClosed", typeof(ComboBoxWheel));

    public static bool GetPassWhenClosed(ComboBox box) => box.GetValue(PassWhenClosedProperty);
    public static void SetPassWhenClosed(ComboBox box, bool value) => box.SetValue(PassWhenClosedProperty, value);

    static ComboBoxWheel()
    {
        PassWhenClosedProperty.Changed.AddClassHandler<ComboBox>((box, args) =>
        {
            // OnWheel is one static method, so RemoveHandler matches the delegate that AddHandler
            // registered.
            if (args.GetNewValue<bool>())
                box.AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, RoutingStrategies.Bubble);
            else
                box.RemoveHandler(InputElement.PointerWheelChangedEvent, OnWheel);
        });
    }

    private static void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // An open drop-down keeps its own wheel scrolling through its list.
        if (sender is not ComboBox box || box.IsDropDownOpen || e.Handled) return;
        // The event is marked handled even when nothing scrolls, so the closed box never changes
        // its selection.
        e.Handled = true;
        if (Math.Abs(e.Delta.Y) < double.Epsilon) return;
        var scroller = ScrollableAncestor(box);
        if (scroller is null) return;
        // With an extent of 900 and a viewport of 400, max is 500; a delta of 1 at offset 120
        // moves to 70, which is 50 pixels per wheel unit.
        var max = Math.Max(0, scroller.Extent.Height - scroller.Viewport.Height);
        scroller.Offset = new Vector(scroller.Offset.X,
            Math.Clamp(scroller.Offset.Y - e.Delta.Y * 50, 0, max));
    }

    private static ScrollViewer? ScrollableAncestor(Visual from)
    {
        // Viewers whose content fits within half a pixel are skipped, so scrolling reaches an
        // outer viewer that can actually move.
        for (var node = from.GetVisualParent(); node is not null; node = node.GetVisualParent())
            if (node is ScrollViewer scroller && scroller.Extent.Height > scroller.Viewport.Height + 0.5)
                return scroller;
        return null;
    }
}
