/*
 * Lays out the photo cards (fixed width, variable height) left to right in Controls order, each
 * offset by its own Margin inside the panel's Padding, wrapping to a new row when the next card
 * would cross the right edge; a row is as tall as its tallest card. Only the vertical direction
 * scrolls. Adding, removing, resizing, showing or hiding a card calls PerformLayout, whose OnLayout
 * override runs ArrangeCards; SuspendLayout / ResumeLayout therefore batch a whole slice of cards
 * into one pass. When a pass moves a card or changes the scroll range it sets a flag that makes
 * OnLayout run the base pass again (which sizes the scrollbars from the cards' new places) and
 * arrange again, since a scrollbar that appears or goes changes the room for each row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Printer
{
    // ── PhotoGridPanel ─────────────────────────────────────────
    // 照片明细区的网格容器：卡片从左到右排，放不下就换行，只竖向滚动。
    internal class PhotoGridPanel : Panel
    {
        public PhotoGridPanel()
        {
            SetStyle(
                ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer,
                true);
            AutoScroll = true;
        }

        // ---- Child <-> panel events ---------------------------------
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            if (e.Control != null)
            {
                // A card's height changes when its reprint log grows, and hiding it must close
                // the gap, so both re-run the layout.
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

            // The base pass sized the scrollbars from where the cards were before; run it again
            // (Mono also drops the layout that setting AutoScrollMinSize asks for while this one
            // runs), and re-arrange a bounded number of times so the rows settle.
            while (_cardsChanged && _relayoutDepth < 3)
            {
                _cardsChanged = false;
                _relayoutDepth++;
                try
                {
                    base.OnLayout(levent);
                    ArrangeCards();
                }
                finally
                {
                    _relayoutDepth--;
                }
            }
        }

        // ---- Layout --------------------------------------------------
        private int _relayoutDepth;
        private bool _cardsChanged;
        /// <summary>
        /// Set while ArrangeCards moves cards, so events raised by those moves do not start a
        /// nested pass.
        /// </summary>
        private bool _arranging;

        private void ArrangeCards()
        {
            if (_arranging || IsDisposed) return;
            // Mono counts its vertical scrollbar inside ClientSize; DisplayRectangle (less the
            // Padding it leaves out) excludes it on both runtimes.
            int avail = Math.Min(ClientSize.Width, DisplayRectangle.Width + Padding.Horizontal);
            if (avail <= 0) return;

            _arranging = true;
            try
            {
                Point offset = ScrollLayout.OffsetOf(this);
                int left = Padding.Left;
                int right = avail - Padding.Right;
                int x = left;        // 本行下一张卡片的左缘（含外边距）
                int rowTop = Padding.Top;
                int rowH = 0;        // 本行最高一张卡片（含上下外边距）
                int inRow = 0;

                foreach (Control c in Controls)
                {
                    if (c == null || !c.Visible) continue;
                    int w = c.Width + c.Margin.Horizontal;
                    // Example: client width 500, Padding 15 and cards 156 wide with Margin 5 (166
                    // each) fit two to a row, since a third would end at 513 > 485. The first card
                    // of a row always stays, however narrow the panel.
                    if (inRow > 0 && x + w > right)
                    {
                        rowTop += rowH;
                        x = left;
                        rowH = 0;
                        inRow = 0;
                    }
                    int px = x + c.Margin.Left + offset.X;
                    int py = rowTop + c.Margin.Top + offset.Y;
                    if (c.Left != px || c.Top != py)
                    {
                        c.Location = new Point(px, py);
                        _cardsChanged = true;
                    }
                    x += w;
                    rowH = Math.Max(rowH, c.Height + c.Margin.Vertical);
                    inRow++;
                }

                int contentH = rowTop + rowH + Padding.Bottom;
                // No horizontal range: the rows always wrap to the width.
                Size newMin = new Size(0, contentH);
                if (AutoScrollMinSize != newMin)
                {
                    AutoScrollMinSize = newMin;   // followed up in OnLayout
                    _cardsChanged = true;
                }
            }
            finally
            {
                _arranging = false;
            }
        }
    }
}
