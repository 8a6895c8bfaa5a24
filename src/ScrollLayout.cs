/*
 * Turns a scrollable control's display rectangle into the offset that its children's positions
 * should be shifted by.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Printer
{
    // ── ScrollLayout ─────────────────────────────────────────────
    // Compute the live scroll offset of an AutoScroll ScrollableControl.
    // Panel.DisplayRectangle.X/Y go negative when the user has scrolled; adding
    // the returned offset onto the content origin draws everything at the right visual spot.
    internal static class ScrollLayout
    {
        internal static Point OffsetOf(ScrollableControl c)
        {
            // A null control or one without AutoScroll gives a zero offset.
            if (c == null || !c.AutoScroll) return Point.Empty;
            Rectangle dr = c.DisplayRectangle;
            // Subtracting Padding makes the offset zero when nothing is scrolled, so callers add
            // their own padding on top.
            return new Point(
                dr.X - c.Padding.Left,
                dr.Y - c.Padding.Top);
        }
    }
}
