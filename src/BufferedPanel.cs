/*
 * A Panel that paints off-screen and blits once, used for the order cards and the photo cards so
 * that restyling a card does not flicker.
 */
using System.Windows.Forms;

namespace Printer
{
    // ── BufferedPanel ───────────────────────────────────────────
    // 双缓冲卡片底板（订单卡片 / 照片卡片）。
    internal class BufferedPanel : Panel
    {
        public BufferedPanel()
        {
            SetStyle(
                ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer,
                true);
        }
    }
}
