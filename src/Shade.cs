/*
 * Dims the main window while a modal dialog is up. ShowDialog lays a mask panel over Host's whole
 * client area (a darkened snapshot of what was on screen, or a plain dark fill when no snapshot can
 * be taken), shows the dialog modally and removes the mask once the dialog returns, whatever its
 * result, including a DialogResult set from outside that closes it. Nested dialogs share one mask,
 * which goes when the outermost one closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Printer
{
    // ── Shade ────────────────────────────────────────────────────
    // 弹窗遮罩：弹出模态窗口期间在主窗口上盖一层半暗的遮罩面板。
    internal static class Shade
    {
        private static readonly Color MaskTint = Color.FromArgb(110, 20, 28, 40);
        private static readonly Color MaskFill = ColorTranslator.FromHtml("#5d6675");

        /// <summary>被遮住的主窗口（MainForm 构造时设置）。</summary>
        public static Form Host { get; set; }

        private static Panel _mask;
        private static int _depth;

        /// <summary>遮罩 → 模态显示 dlg → 去掉遮罩，返回对话框结果。</summary>
        public static DialogResult ShowDialog(Form dlg, IWin32Window owner)
        {
            _depth++;
            if (_depth == 1) Cover();
            try
            {
                return owner == null ? dlg.ShowDialog() : dlg.ShowDialog(owner);
            }
            finally
            {
                if (_depth > 0) _depth--;
                if (_depth == 0) CloseShade();
            }
        }

        /// <summary>去掉遮罩面板（对话框关闭时 / 程序退出时）。</summary>
        public static void CloseShade()
        {
            Panel m = _mask;
            _mask = null;
            if (m == null) return;
            Image snap = m.BackgroundImage;
            try
            {
                if (m.Parent != null) m.Parent.Controls.Remove(m);
                m.Dispose();
            }
            catch { }
            if (snap != null) snap.Dispose();
        }

        private static void Cover()
        {
            Form h = Host;
            // Nothing to dim before the main window is up, or while it is hidden or minimized.
            if (_mask != null || h == null || h.IsDisposed || !h.IsHandleCreated
                || !h.Visible || h.WindowState == FormWindowState.Minimized) return;
            Rectangle area = h.ClientRectangle;
            if (area.Width <= 0 || area.Height <= 0) return;

            var mask = new Panel
            {
                Name = "shade",
                Bounds = area,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = MaskFill,
                BackgroundImageLayout = ImageLayout.None,
                Cursor = Cursors.Default
            };
            // 截下主窗口当前画面，再压一层半透明深色
            var snap = new Bitmap(area.Width, area.Height);
            try
            {
                using (Graphics g = Graphics.FromImage(snap))
                {
                    g.CopyFromScreen(h.PointToScreen(Point.Empty), Point.Empty, area.Size);
                    using (var tint = new SolidBrush(MaskTint)) g.FillRectangle(tint, 0, 0, area.Width, area.Height);
                }
                mask.BackgroundImage = snap;
            }
            catch (Exception) { snap.Dispose(); }   // no snapshot: the plain fill still dims the window
            h.Controls.Add(mask);
            mask.BringToFront();
            mask.Update();
            _mask = mask;
        }
    }
}
