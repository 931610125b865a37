/*
 * Decides whether a mouse press may drag the window. Alt always allows it. Otherwise, walking up
 * from the pressed element, an element named WindowGrip allows it, and a button, text box,
 * selector or thumb refuses it. If neither is found, dragging is allowed only outside editing
 * mode.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace EltaBex.Launcher;

public static class WindowDragPolicy
{
    public static bool CanDrag(DependencyObject? origin, bool editing, bool altPressed)
    {
        if (altPressed) return true;
        for (var current = origin; current is not null; current = Parent(current))
        {
            if (current is FrameworkElement { Name: "WindowGrip" }) return true;
            if (current is ButtonBase or System.Windows.Controls.Primitives.TextBoxBase or Selector or Thumb)
                return false;
        }
        return !editing;
    }

    /// <summary>
    /// Uses the visual tree where possible, and the logical parent for content elements such as
    /// text runs, which have no visual parent.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject child) =>
        child is Visual or Visual3D
            ? VisualTreeHelper.GetParent(child)
            : child is FrameworkContentElement content
                ? content.Parent
                : LogicalTreeHelper.GetParent(child);
}
