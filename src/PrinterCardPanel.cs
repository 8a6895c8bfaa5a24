/*
 * Lays out visible child controls as equal-sized cards on a scrolling panel, either wrapped into
 * as many columns as fit the width or all in one row. Adding, removing or resizing a child and
 * every layout pass all lead into ArrangeCards. ArrangeCards measures with the static FitCols and
 * Measure math, sets AutoScrollMinSize, then positions each card shifted by the scroll offset from
 * ScrollLayout.OffsetOf. A bulk counter holds off arranging between BeginBulkUpdate and
 * EndBulkUpdate, and a flag blocks re-entry while moving cards raises further events. CardWidth
 * and CardHeight must both be at least 20 before any card is placed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Printer
{
    // ── PrinterCardPanel ────────────────────────────────────────────────────────
    // Flicker-free replacement for the stock FlowLayoutPanel, with BOTH modes:
    //   GridMode==true  → multi-row wrap across the panel width
    //   GridMode==false → all cards in one row (horizontal scrolling)
    internal sealed class PrinterCardPanel : Panel
    {
        /// <summary>
        /// GapX and GapY are the spacing between neighbouring cards; PadX is applied on both left
        /// and right in FitCols and in the single-row width.
        /// </summary>
        public const int GapX = 12;
        public const int GapY = 4;
        public const int PadX = 4;   // left padding
        /// <summary>
        /// Measure adds this once above and once below the cards.
        /// </summary>
        private const int PadY = 2;  // top padding

        /// <summary>
        /// Set while ArrangeCards moves children, so events raised by those moves do not start a
        /// nested pass.
        /// </summary>
        private bool _arranging;
        /// <summary>
        /// Nesting depth of bulk updates; ArrangeCards returns at once while it is above zero.
        /// </summary>
        private int _bulk;

        public PrinterCardPanel()
        {
            SetStyle(
                ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer,
                true);
            AutoScroll = true;
        }


        /// <summary>
        /// Calls nest, and each needs a matching EndBulkUpdate or ArrangeCards stays a no-op.
        /// </summary>
        public void BeginBulkUpdate() { _bulk++; }

        public void EndBulkUpdate()
        {
            // An unmatched End call is ignored, so the counter never goes below zero.
            if (_bulk <= 0) return;
            _bulk--;
            // Only the outermost End arranges, so one pass covers every change made in between.
            if (_bulk == 0) ArrangeCards();
        }
        // ── Public API ───────────────────────────────────────────────────

        /// <summary>
        /// true  : grid (wrap cards to new lines; columns fit available width).
        /// false : all cards in a single row.
        /// </summary>
        public bool GridMode { get; set; }

        public int CardWidth { get; set; }
        public int CardHeight { get; set; }

        /// <summary>Number of columns that fit in <paramref name="availWidth"/> (grid mode).</summary>
        public static int FitCols(int availWidth, int cardW)
        {
            // Widths under 20 count as 20, which also keeps the divisor positive.
            if (cardW < 20) cardW = 20;
            int inner = availWidth - 2 * PadX;
            if (inner < cardW) return 1;               // too narrow: wrap to 1 per row
            // Example: availWidth 500 and cardW 150 give inner 492, then 1 + 342 / 162 = 3
            // columns, since three cards and two gaps need 474.
            return 1 + (inner - cardW) / (cardW + GapX);
        }

        /// <summary>Rows / cols / required panel height for a given panel width.</summary>
        public static void Measure(int availWidth, int count, int cardW, int cardH,
            bool grid, out int cols, out int rows, out int contentH)
        {
            // Raising count to 1 keeps the row division from dividing by zero, so an empty panel
            // still measures as one row.
            if (count < 1) count = 1;
            if (cardW < 20) cardW = 20;
            if (cardH < 20) cardH = 20;
            cols = grid ? FitCols(availWidth, cardW) : count;
            // Caps columns at the card count, so a wide panel with few cards reports no empty
            // columns.
            if (cols > count) cols = count;
            rows = (count + cols - 1) / cols;       // ceil
            // Example: 7 cards in 3 columns of height 100 give rows 3 and contentH 4 + 300 + 8 =
            // 312; in single-row mode rows is always 1.
            contentH = 2 * PadY + rows * cardH + (rows - 1) * GapY;
        }

        /// <summary>Content height needed for the current panel width.</summary>
        public int ContentHeight(int availWidth)
        {
            int c, r, h;
            Measure(availWidth, CountVisible(), CardWidth, CardHeight, GridMode, out c, out r, out h);
            return h;
        }

        public int CountVisible()
        {
            int n = 0;
            foreach (Control c in Controls) if (c != null && c.Visible) n++;
            return n;
        }

        /// <summary>Reset scroll bar position to top-left. Safe to call any time (no-op if control not ready).</summary>
        public void ResetScroll()
        {
            try
            {
                // The position is assigned only while a scrollbar shows, and the catch swallows
                // any failure.
                if (HorizontalScroll.Visible || VerticalScroll.Visible)
                    AutoScrollPosition = new Point(0, 0);
            }
            catch { }
        }


        // ── Child <-> panel events ───────────────────────────────────────
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            // Hooking each child's SizeChanged makes any card resize rerun the layout;
            // OnControlRemoved unhooks it.
            if (e.Control != null)
                e.Control.SizeChanged += OnChildSizeChanged;
            ArrangeCards();
        }

        protected override void OnControlRemoved(ControlEventArgs e)
        {
            if (e.Control != null)
                e.Control.SizeChanged -= OnChildSizeChanged;
            base.OnControlRemoved(e);
            ArrangeCards();
        }

        private void OnChildSizeChanged(object sender, EventArgs e)
        {
            ArrangeCards();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            ArrangeCards();
        }

        // ── Layout ───────────────────────────────────────────────────────
        /// <summary>Force an immediate layout pass (safe / re-entrancy-guarded).</summary>
        public void ArrangeCards()
        {
            if (_arranging) return;
            if (IsDisposed) return;          // cleanup paths may fire events on a disposed panel
            if (_bulk > 0) return;           // single batch arrange at end of bulk pass
            // A zero or negative client width leaves the cards where they are.
            int avail = ClientSize.Width;
            if (avail <= 0) return;
            int count = CountVisible();
            if (count == 0)
            {
                // With no visible cards the scroll range is cleared, so no scrollbar is left from
                // earlier content.
                if (AutoScrollMinSize != Size.Empty)
                    AutoScrollMinSize = Size.Empty;
                return;
            }
            // Card sizes under 20 skip layout entirely instead of using the floor that Measure
            // applies.
            if (CardWidth < 20 || CardHeight < 20) return;

            // The flag is cleared in finally, so an exception while positioning cannot block every
            // later pass.
            _arranging = true;
            try
            {
                int cw = CardWidth;
                int ch = CardHeight;
                int cols;
                int rows;
                int contentH;
                Measure(avail, count, cw, ch, GridMode, out cols, out rows, out contentH);

                // If a vertical scrollbar will actually appear (content taller than the
                // available area), rewrap using the REDUCED width up front. Doing this here
                // (instead of a feedback loop) avoids the layout<->scrollbar ping-pong that
                // made cards/gaps shift visibly. Re-measure once and use that.
                if (GridMode
                    && !VerticalScroll.Visible
                    && contentH > ClientSize.Height
                    && avail > SystemInformation.VerticalScrollBarWidth + 80)
                {
                    // The 80-pixel condition above keeps this narrower re-measure for panels with
                    // room left beside the scrollbar.
                    Measure(avail - SystemInformation.VerticalScrollBarWidth, count, cw, ch,
                        true, out cols, out rows, out contentH);
                }

                // Single-row mode needs the full strip width: 5 cards of width 150 give 8 + 5 ×
                // 162 − 12 = 806; grid mode needs none.
                int minW = GridMode ? 0 : (PadX * 2 + count * (cw + GapX) - GapX);
                // The height never drops below the client height.
                Size newMin = new Size(minW, Math.Max(contentH, ClientSize.Height));
                if (AutoScrollMinSize != newMin)
                    AutoScrollMinSize = newMin;   // single adjust, no re-flag loop

                // Apply scroll offset immediately so controls don't drift a frame late.
                Point offset = ScrollLayout.OffsetOf(this);
                // OffsetOf returns zero or negative values while AutoScrollPosition takes positive
                // ones, hence the negation; the offset is read again after the reset.
                if (GridMode && offset.X != 0)
                {
                    AutoScrollPosition = new Point(0, -offset.Y);   // horizontal not needed in grid mode
                    offset = ScrollLayout.OffsetOf(this);
                }

                // Adding the scroll offset places cards relative to the scrolled content origin
                // rather than the visible corner.
                int x0 = PadX + offset.X;
                int y0 = PadY + offset.Y;

                int i = 0;
                foreach (Control c in Controls)
                {
                    if (c == null || !c.Visible) continue;
                    // Cards go row by row in Controls order: with 3 columns the fifth card (i = 4)
                    // lands in column 1, row 1.
                    int col = i % cols;
                    int row = i / cols;
                    int x = x0 + col * (cw + GapX);
                    int y = y0 + row * (ch + GapY);
                    // Location is set only when it differs, which avoids needless move events and
                    // repaints.
                    if (c.Left != x || c.Top != y)
                        c.Location = new Point(x, y);
                    i++;
                }
            }
            finally
            {
                _arranging = false;
            }
        }
    }
}
