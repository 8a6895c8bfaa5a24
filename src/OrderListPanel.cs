/*
 * Stacks visible child controls top to bottom, each offset by its own Margin inside the panel's
 * Padding. Adding, removing, resizing, showing or hiding a child calls PerformLayout, whose
 * OnLayout override runs ArrangeCards. ArrangeCards caches the width, the padding, the visible count,
 * the total height and a hash of the child order and left margins, and returns early when all five
 * match the last pass. When it changes
 * the scroll range it sets a flag that makes OnLayout adjust the scrollbars and arrange again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Printer
{
    // ── OrderListPanel ─────────────────────────────────────────
    // Flicker-free container for the order list cards. Stacks child cards
    // vertically using their margins; uses double-buffering so updates
    // are painted off-screen and blitted once.
    internal class OrderListPanel : Panel
    {
        public OrderListPanel()
        {
            SetStyle(
                ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer,
                true);
        }

        // ---- Child <-> panel events ---------------------------------
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            if (e.Control != null)
            {
                // VisibleChanged is hooked too, since hiding a card must close the gap it leaves.
                e.Control.SizeChanged += OnChildChanged;
                e.Control.VisibleChanged += OnChildChanged;
            }
            PerformLayout();
        }

        protected override void OnControlRemoved(ControlEventArgs e)
        {
            if (e.Control != null)
            {
                e.Control.SizeChanged -= OnChildChanged;
                e.Control.VisibleChanged -= OnChildChanged;
            }
            base.OnControlRemoved(e);
            PerformLayout();
        }

        private void OnChildChanged(object sender, EventArgs e)
        {
            PerformLayout();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            ArrangeCards();

            // A changed scroll range can change the client size; re-arrange a bounded
            // number of times so the cards settle.
            int startDepth = _relayoutDepth;
            try
            {
                while (_scrollRangeChanged && _relayoutDepth < 3)
                {
                    // Clearing the flag before each round means the loop goes on only while
                    // ArrangeCards keeps changing the range.
                    _scrollRangeChanged = false;
                    _relayoutDepth++;
                    try
                    {
                        // Exceptions from the scrollbar adjustment are swallowed, so the arrange
                        // still runs.
                        AdjustFormScrollbars(true);
                    }
                    catch (Exception) { }
                    ArrangeCards();
                }
            }
            finally
            {
                // The rounds count up until the loop ends; restoring in finally keeps the depth
                // counter balanced if ArrangeCards throws.
                _relayoutDepth = startDepth;
            }
        }

        // ---- Layout --------------------------------------------------
        // Re-entrancy / loop safety
        private int _relayoutDepth;
        private bool _scrollRangeChanged;

        /// <summary>
        /// Cached inputs of the last arrange; the −1 starting values make the first pass always
        /// run.
        /// </summary>
        private int _lastWidth = -1;
        private int _lastVisible = -1;
        private int _lastHeightSum = -1;
        private int _lastOrderHash = 0;
        private Padding _lastPadding;

        private void ArrangeCards()
        {
            Size hostSize = ClientSize;
            int avail = hostSize.Width;
            if (avail <= 0) return;

            // Gather visible children and a hash of the child order.
            int visible = 0;
            int heightSum = 0;
            // A multiply-by-31 hash over every child and its left margin, hidden ones included, so
            // reordering or moving a card sideways changes it; unchecked lets it wrap on overflow.
            int orderHash = 0x11;
            foreach (Control c in Controls)
            {
                orderHash = unchecked((orderHash * 31 + c.GetHashCode()) * 31 + c.Margin.Left);
                if (!c.Visible) continue;
                visible++;
                // Margin.Vertical is top plus bottom margin, matching the spacing the placement
                // loop uses.
                heightSum += c.Height + c.Margin.Vertical;
            }

            // Skip when nothing we track has changed.
            if (avail == _lastWidth
                && visible == _lastVisible
                && heightSum == _lastHeightSum
                && orderHash == _lastOrderHash
                && Padding == _lastPadding) return;

            _lastWidth = avail;
            _lastPadding = Padding;
            _lastVisible = visible;
            _lastHeightSum = heightSum;
            _lastOrderHash = orderHash;

            // Example: Padding 5 top and bottom, two visible 40-pixel cards with margins 3 and 3
            // give heightSum 92 and contentH 102.
            int contentH = visible == 0
                ? Padding.Vertical
                : Padding.Top + heightSum + Padding.Bottom;

            // A width of zero sets no horizontal scroll range.
            Size newMin = new Size(0, Math.Max(contentH, ClientSize.Height));
            if (AutoScrollMinSize != newMin)
            {
                AutoScrollMinSize = newMin;   // changing range is followed up in OnLayout
                _scrollRangeChanged = true;
            }

            Point offset = ScrollLayout.OffsetOf(this);
            int left = Padding.Left + offset.X;
            int y = Padding.Top + offset.Y;

            foreach (Control c in Controls)
            {
                if (!c.Visible) continue;
                int x = left + c.Margin.Left;
                // A card's top margin comes before it and its bottom margin after it, so the
                // margins of adjacent cards add up.
                y += c.Margin.Top;
                if (c.Left != x || c.Top != y)
                    c.Location = new Point(x, y);
                y += c.Height + c.Margin.Bottom;
            }
        }
    }
}
