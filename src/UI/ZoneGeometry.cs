using System.Drawing;

namespace ArcheAgeLive;

static class ZoneGeometry
{
    internal static Rectangle Resolve(Rectangle selected, Rectangle desktop, bool expanded)
    {
        // Selections smaller than 40 by 25 pixels yield an empty zone.
        if (selected.Width < 40 || selected.Height < 25) return Rectangle.Empty;
        // The long arithmetic keeps the 90/70 pixel expansion from overflowing int before clamping
        // to the desktop.
        long left = selected.Left, top = selected.Top, right = selected.X + (long)selected.Width, bottom = selected.Y + (long)selected.Height;
        if (expanded) { left -= 90; right += 90; top -= 70; bottom += 70; }
        int x = (int)Math.Max(desktop.Left, left), y = (int)Math.Max(desktop.Top, top);
        int r = (int)Math.Min(desktop.Right, right), b = (int)Math.Min(desktop.Bottom, bottom);
        return r <= x || b <= y ? Rectangle.Empty : Rectangle.FromLTRB(x, y, r, b);
    }
}
