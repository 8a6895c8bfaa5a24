/*
 * One small always-on-top window per faulty printer, stacked upwards from the bottom-right corner
 * of the screen the main window is on. The status round calls Update every 2 s while a printer with
 * work is faulty (it creates the window or refreshes its text) and Remove once the fault is gone or
 * ignored; KeepOnly drops printers that left the round. The windows take no focus and have no close
 * box: they go when the fault goes. Every call comes from the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Printer
{
    // ── FaultPopup ───────────────────────────────────────────────
    // 打印机异常逐台窗口：一台故障机一个小窗，故障消除即关。
    internal static class FaultPopup
    {
        private const int PopupW = 320;
        private const int PopupH = 78;
        private const int Gap = 8;
        private static readonly Color Red = ColorTranslator.FromHtml("#eb5757");
        private static readonly Color Dark = ColorTranslator.FromHtml("#2d3a4b");
        private static readonly Color Gray = ColorTranslator.FromHtml("#8a94a6");

        /// <summary>printer name → its window, in the order they appeared (bottom first).</summary>
        private static readonly List<KeyValuePair<string, PopupWindow>> _windows = new List<KeyValuePair<string, PopupWindow>>();

        /// <summary>弹出或刷新这台打印机的异常窗口。</summary>
        public static void Update(string key, string text)
        {
            if (string.IsNullOrEmpty(key)) return;
            int i = IndexOf(key);
            if (i >= 0)
            {
                PopupWindow w = _windows[i].Value;
                if (!w.IsDisposed)
                {
                    if (w.Body.Text != text) w.Body.Text = text;
                    return;
                }
                _windows.RemoveAt(i);
            }
            var win = new PopupWindow(text);
            _windows.Add(new KeyValuePair<string, PopupWindow>(key, win));
            Restack();
            win.Show();
        }

        /// <summary>关掉这台打印机的异常窗口（故障恢复 / 忽略告警）。</summary>
        public static void Remove(string key)
        {
            int i = IndexOf(key);
            if (i < 0) return;
            PopupWindow w = _windows[i].Value;
            _windows.RemoveAt(i);
            CloseWindow(w);
            Restack();
        }

        /// <summary>只保留本轮仍在的打印机的窗口。</summary>
        public static void KeepOnly(IEnumerable<string> keys)
        {
            var keep = new HashSet<string>(keys ?? new string[0], StringComparer.OrdinalIgnoreCase);
            bool changed = false;
            for (int i = _windows.Count - 1; i >= 0; i--)
            {
                if (keep.Contains(_windows[i].Key)) continue;
                CloseWindow(_windows[i].Value);
                _windows.RemoveAt(i);
                changed = true;
            }
            if (changed) Restack();
        }

        /// <summary>关掉全部异常窗口（关闭弹窗提示时）。</summary>
        public static void Clear()
        {
            foreach (KeyValuePair<string, PopupWindow> kv in _windows) CloseWindow(kv.Value);
            _windows.Clear();
        }

        /// <summary>程序退出：关掉全部异常窗口。</summary>
        public static void Shutdown() { Clear(); }

        private static int IndexOf(string key)
        {
            for (int i = 0; i < _windows.Count; i++)
                if (string.Equals(_windows[i].Key, key, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        private static void CloseWindow(PopupWindow w)
        {
            try { if (!w.IsDisposed) { w.Close(); w.Dispose(); } } catch { }
        }

        /// <summary>Stacks the windows upwards from the bottom-right of the working area.</summary>
        private static void Restack()
        {
            Form host = Shade.Host;
            Rectangle wa = host != null && !host.IsDisposed
                ? Screen.FromControl(host).WorkingArea
                : Screen.PrimaryScreen.WorkingArea;
            int y = wa.Bottom - Gap;
            foreach (KeyValuePair<string, PopupWindow> kv in _windows)
            {
                y -= PopupH;
                kv.Value.Location = new Point(wa.Right - Gap - PopupW, y);
                y -= Gap;
            }
        }

        // ---- 单个窗口 ----------------------------------------------------
        private sealed class PopupWindow : Form
        {
            public readonly Label Body;

            public PopupWindow(string text)
            {
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                TopMost = true;
                BackColor = Color.White;
                Size = new Size(PopupW, PopupH);
                Text = "打印机异常";

                var head = new Label { Text = "⚠ 打印机异常", Location = new Point(14, 8), AutoSize = true, ForeColor = Red, Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold) };
                Body = new Label { Text = text, Location = new Point(14, 30), Size = new Size(PopupW - 24, 24), AutoEllipsis = true, ForeColor = Dark, Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold) };
                var hint = new Label { Text = "处理好后自动消失；点打印机卡片的状态标签可忽略告警", Location = new Point(14, 56), Size = new Size(PopupW - 24, 16), AutoEllipsis = true, ForeColor = Gray, Font = new Font("Microsoft YaHei", 7.5f) };
                Controls.AddRange(new Control[] { head, Body, hint });
            }

            // 弹出时不抢焦点（正在操作主窗口的人不被打断）
            protected override bool ShowWithoutActivation { get { return true; } }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // Red bar on the left and a thin red frame, since the window has no border.
                using (var b = new SolidBrush(Red)) e.Graphics.FillRectangle(b, 0, 0, 5, Height);
                using (var p = new Pen(Red)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
