/*
 * The program's message box: the MessageBox.Show overloads the forms call, built as a small form in
 * the program's look (YaHei text, flat buttons with Chinese captions 确定 / 取消 / 是 / 否 …) and
 * shown through Shade, so the main window is dimmed behind it. It returns the DialogResult of the
 * button clicked; the default button has the focus and takes Enter, and Esc or the close box give
 * Cancel (or No when there is no Cancel button, or OK for a lone OK).
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Printer
{
    // ── UiMsg ────────────────────────────────────────────────────
    // 统一的消息框（中文按钮 + 遮罩）。
    internal static class UiMsg
    {
        private static readonly Font TextFont = new Font("Microsoft YaHei", 9.5f);
        private static readonly Font ButtonFont = new Font("Microsoft YaHei", 9f);
        private static readonly Color Blue = ColorTranslator.FromHtml("#2f80ed");
        private static readonly Color Dark = ColorTranslator.FromHtml("#2d3a4b");
        private static readonly Color BarBg = ColorTranslator.FromHtml("#f5f6f8");
        private static readonly Color PlainBg = ColorTranslator.FromHtml("#e6ebf2");

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
        {
            return Show(null, text, caption, buttons, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Show(null, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return Show(null, text, caption, buttons, icon, defaultButton);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Show(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            using (Form f = Build(text, caption, buttons, icon, defaultButton))
            {
                f.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                return Shade.ShowDialog(f, owner);
            }
        }

        /// <summary>Captions and results of the buttons, left to right, for each button set.</summary>
        private static DialogResult[] ResultsOf(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                default: return new[] { DialogResult.OK };
            }
        }

        private static string CaptionOf(DialogResult r)
        {
            switch (r)
            {
                case DialogResult.Cancel: return "取消";
                case DialogResult.Yes: return "是";
                case DialogResult.No: return "否";
                case DialogResult.Retry: return "重试";
                case DialogResult.Abort: return "中止";
                case DialogResult.Ignore: return "忽略";
                default: return "确定";
            }
        }

        private static Icon IconOf(MessageBoxIcon icon)
        {
            // Hand, Stop and Error share one value, as do Exclamation / Warning and Asterisk /
            // Information.
            switch (icon)
            {
                case MessageBoxIcon.Error: return SystemIcons.Error;
                case MessageBoxIcon.Warning: return SystemIcons.Warning;
                case MessageBoxIcon.Question: return SystemIcons.Question;
                case MessageBoxIcon.Information: return SystemIcons.Information;
                default: return null;
            }
        }

        private static Form Build(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            var f = new Form
            {
                Text = caption ?? "",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                BackColor = Color.White, Font = TextFont,
                AutoScaleMode = AutoScaleMode.None
            };

            Icon ic = IconOf(icon);
            int textLeft = ic == null ? 24 : 72;
            if (ic != null)
                f.Controls.Add(new PictureBox { Image = ic.ToBitmap(), Location = new Point(24, 22), Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.CenterImage });

            // The text wraps at 460 px; the box is at least 300 px wide for the buttons.
            Size ts = TextRenderer.MeasureText(text ?? "", TextFont, new Size(460, 0), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            var lbl = new Label { Text = text ?? "", Location = new Point(textLeft, 24), Size = new Size(ts.Width + 4, ts.Height + 2), ForeColor = Dark, Font = TextFont };
            f.Controls.Add(lbl);

            DialogResult[] results = ResultsOf(buttons);
            const int bw = 84, bh = 30, gap = 10;
            int barH = bh + 24;
            int width = Math.Max(300, Math.Max(lbl.Right + 24, results.Length * (bw + gap) + 2 * 24));
            int bodyH = Math.Max(lbl.Bottom, ic == null ? 0 : 54) + 22;
            f.ClientSize = new Size(width, bodyH + barH);

            var bar = new Panel { Location = new Point(0, bodyH), Size = new Size(width, barH), BackColor = BarBg };
            f.Controls.Add(bar);

            int def = defaultButton == MessageBoxDefaultButton.Button3 ? 2 : defaultButton == MessageBoxDefaultButton.Button2 ? 1 : 0;
            if (def >= results.Length) def = 0;
            int x = width - 24 - results.Length * bw - (results.Length - 1) * gap;
            Button defBtn = null;
            foreach (DialogResult r in results)
            {
                bool isDef = r == results[def];
                var b = new Button
                {
                    Text = CaptionOf(r), DialogResult = r,
                    Location = new Point(x, 12), Size = new Size(bw, bh),
                    FlatStyle = FlatStyle.Flat, Font = ButtonFont,
                    BackColor = isDef ? Blue : PlainBg, ForeColor = isDef ? Color.White : Dark
                };
                b.FlatAppearance.BorderSize = 0;
                bar.Controls.Add(b);
                if (isDef) defBtn = b;
                // Esc: Cancel if there is one, else No, else the lone OK.
                if (r == DialogResult.Cancel || (r == DialogResult.No && f.CancelButton == null) || results.Length == 1)
                    f.CancelButton = b;
                x += bw + gap;
            }
            f.AcceptButton = defBtn;
            f.ActiveControl = defBtn;
            // The close box answers what Esc answers.
            f.FormClosing += (s, e) =>
            {
                if (f.DialogResult == DialogResult.Cancel && f.CancelButton is Button cb) f.DialogResult = cb.DialogResult;
            };
            return f;
        }
    }
}
