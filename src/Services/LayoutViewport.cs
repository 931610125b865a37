/*
 * Computes the region the layout needs: the 900 × 535 canvas grown to cover Logo and custom text
 * items, skipping hidden or disabled ones unless editing.
 */
using System.Linq;

namespace EltaBex.Launcher.Services;

public static class LayoutViewport
{
    public static LayoutBounds Measure(IReadOnlyDictionary<string, LayoutItem> layout, bool editing)
    {
        double left = 0, top = 0, right = LayoutStore.CanvasWidth, bottom = LayoutStore.CanvasHeight;
        foreach ((string key, LayoutItem item) in layout.Where(p => p.Key == "Logo" || LayoutStore.IsCustomText(p.Key)))
        {
            if (!editing && (!item.Visible || !item.Enabled)) continue;
            left = Math.Min(left, item.X);
            top = Math.Min(top, item.Y);
            right = Math.Max(right, item.X + item.Width);
            bottom = Math.Max(bottom, item.Y + item.Height);
        }
        if (editing)
        {
            // In editing mode, a 64 px margin is added and each edge is snapped outward to a 32 px
            // grid. For example, left -10 becomes floor(-74/32) × 32 = -96.
            left = Math.Floor((left - 64) / 32) * 32;
            top = Math.Floor((top - 64) / 32) * 32;
            right = Math.Ceiling((right + 64) / 32) * 32;
            bottom = Math.Ceiling((bottom + 64) / 32) * 32;
        }
        return new(left, top, right - left, bottom - top);
    }
}
