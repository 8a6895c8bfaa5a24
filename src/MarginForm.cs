/*
 * Edits a copy of margin settings in a modal dialog and shows a scaled drawing of two photos
 * stacked on one sheet. The constructor clones the given settings, builds the controls, then
 * pushes the stored values into the spin boxes. The settings object is written back from the boxes
 * only when the save button is clicked, and callers read it through Edited. A shared _syncing flag
 * silences the ValueChanged handlers during bulk updates, so loading, resetting and edge syncing
 * don't set each other off. Every change that affects the layout ends by invalidating the preview
 * panel, whose Paint handler redraws from the current box values, not from the settings object.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Printer
{
    /// <summary>
    /// 留白（边距）设置窗口：左/右/上/下/两图间距，单位 mm，支持四边统一。
    /// 右侧实时预览 3寸(横向) 在 5寸相纸上的拼版排布。
    /// </summary>
    public class MarginForm : Form
    {
        /// <summary>
        /// Holds the result of Clone on the caller's settings. The caller's own object is never
        /// assigned here; only ReadValues writes to this one.
        /// </summary>
        private readonly MarginSettings _working;

        private NumericUpDown nudLeft;
        private NumericUpDown nudRight;
        private NumericUpDown nudTop;
        private NumericUpDown nudBottom;
        private NumericUpDown nudGap;
        private CheckBox chkUniform;
        private Panel preview;
        /// <summary>
        /// While true, the spin box ValueChanged handlers return at once and SyncEdges does
        /// nothing. This lets code set several boxes in a row without each change syncing the edges
        /// or repainting again.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// Returns the same working object whether the dialog was saved or cancelled. After a
        /// cancel it still holds the loaded values, because ReadValues runs only on save.
        /// </summary>
        public MarginSettings Edited { get { return _working; } }

        public MarginForm(MarginSettings current)
        {
            // A null argument falls back to a fresh MarginSettings, so the dialog always has an
            // object to edit.
            _working = (current ?? new MarginSettings()).Clone();
            BuildUi();
            LoadValues();
        }

        private void BuildUi()
        {
            // Raised for the whole build; preview is still null until later in this method, and
            // the handlers below also check for that.
            _syncing = true;
            Text = "设置留白 - 仅 3寸/4寸拼版";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Microsoft YaHei", 9.0f);
            BackColor = ColorTranslator.FromHtml("#f4f6fa");
            ClientSize = new Size(660, 486);

            var labelFont = new Font("Microsoft YaHei", 8.0f);
            Color textColor = ColorTranslator.FromHtml("#2d3a4b");
            Color hintColor = ColorTranslator.FromHtml("#8a94a6");

            // ---- 左侧：留白数值输入 ----
            var gbSettings = new GroupBox
            {
                Text = "拼版留白尺寸（毫米）",
                Location = new Point(12, 12),
                Size = new Size(258, 386),
                BackColor = Color.White,
                ForeColor = textColor,
                Font = new Font("Microsoft YaHei", 9.0f, FontStyle.Bold)
            };
            Controls.Add(gbSettings);

            chkUniform = new CheckBox
            {
                Text = "四边统一（改一个即同步其余三个）",
                Location = new Point(14, 28),
                Size = new Size(230, 22),
                Checked = true,
                ForeColor = textColor,
                Font = labelFont
            };
            // Only turning the option on copies Left to the other three edges; turning it off
            // leaves the current values as they are.
            chkUniform.CheckedChanged += delegate { if (chkUniform.Checked) SyncEdges(nudLeft); };
            gbSettings.Controls.Add(chkUniform);

            nudLeft = AddRow(gbSettings, "左侧留白", 62, 3.0);
            nudRight = AddRow(gbSettings, "右侧留白", 104, 3.0);
            nudTop = AddRow(gbSettings, "顶部留白", 146, 3.0);
            nudBottom = AddRow(gbSettings, "底部留白", 188, 3.0);
            // The gap box goes through the same handler as the edges, but it is left out of edge
            // syncing.
            nudGap = AddRow(gbSettings, "两图间距（3/4寸拼版）", 230, 3.0);

            var btnReset = new Button
            {
                Text = "恢复默认 3mm", Location = new Point(14, 284), Size = new Size(224, 30),
                BackColor = Color.White, ForeColor = textColor, FlatStyle = FlatStyle.Flat
            };
            btnReset.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            btnReset.Click += delegate
            {
                // Raising the flag stops each of the five assignments from calling SyncEdges and
                // repainting, so the preview is invalidated once at the end.
                _syncing = true;
                nudLeft.Value = 3; nudRight.Value = 3; nudTop.Value = 3; nudBottom.Value = 3; nudGap.Value = 3;
                _syncing = false;
                preview.Invalidate();
            };
            gbSettings.Controls.Add(btnReset);

            var lblTip = new Label
            {
                Text = "范围 0 ~ 30 mm，可填 0.5 精度。\r\n仅 3/4寸拼版生效，\r\n5/6/7/8/10寸与 A4 无边距满幅、不读此设置；\r\n硬件边距大时请适当增大留白。",
                Location = new Point(14, 322), Size = new Size(226, 58),
                ForeColor = hintColor, Font = labelFont
            };
            gbSettings.Controls.Add(lblTip);

            // ---- 右侧：预览 ----
            var gbPreview = new GroupBox
            {
                Text = "排版预览（以 3寸 → 5寸相纸 为例）",
                Location = new Point(280, 12),
                Size = new Size(368, 386),
                BackColor = Color.White,
                ForeColor = textColor,
                Font = new Font("Microsoft YaHei", 9.0f, FontStyle.Bold)
            };
            Controls.Add(gbPreview);

            preview = new Panel
            {
                Location = new Point(12, 24),
                Size = new Size(344, 350),
                BackColor = Color.White
            };
            preview.Paint += delegate(object s, PaintEventArgs e) { DrawPreview(e.Graphics, preview.ClientSize); };
            gbPreview.Controls.Add(preview);

            var lblRules = new Label
            {
                Text = "相纸规格（全部纵向 / 窄边进纸）：3寸 55×84 · 4寸 76×100 · 5寸 89×127 · 6寸 102×152 · 7寸 127×178 · 8寸 152×203 · 10寸 203×254 · A4 210×297 mm\r\n" +
                       "3/4寸横向、两张拼 5/6寸相纸（本窗口留白仅作用于此）；5/6/7/8/10寸与 A4 纵向单张、无边距满幅。",
                Location = new Point(14, 406), Size = new Size(632, 38),
                ForeColor = hintColor, Font = labelFont
            };
            Controls.Add(lblRules);

            var btnCancel = new Button
            {
                Text = "取消", Location = new Point(462, 448), Size = new Size(86, 30),
                BackColor = Color.White, ForeColor = textColor, FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };
            btnCancel.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            Controls.Add(btnCancel);

            var btnOk = new Button
            {
                Text = "保存设置", Location = new Point(558, 448), Size = new Size(90, 30),
                BackColor = ColorTranslator.FromHtml("#2f80ed"), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnOk.FlatAppearance.BorderSize = 0;
            // ReadValues must run before Close, or the working settings would keep the values
            // loaded at open.
            btnOk.Click += delegate { ReadValues(); DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnOk);

            AcceptButton = btnOk;
            CancelButton = btnCancel;

            _syncing = false;
        }

        private NumericUpDown AddRow(Control host, string caption, int y, double def)
        {
            var lbl = new Label
            {
                Text = caption, Location = new Point(14, y + 4), Size = new Size(140, 20),
                ForeColor = ColorTranslator.FromHtml("#2d3a4b"), Font = new Font("Microsoft YaHei", 9.0f)
            };
            host.Controls.Add(lbl);

            var nud = new NumericUpDown
            {
                Location = new Point(166, y), Size = new Size(72, 24),
                Minimum = 0, Maximum = 30, DecimalPlaces = 1, Increment = 0.5M,
                Value = (decimal)def, Font = new Font("Microsoft YaHei", 9.0f)
            };
            nud.ValueChanged += delegate
            {
                if (_syncing) return;
                // Only the four edge boxes sync. For example, typing 5 into Top while uniform is
                // checked sets Left, Right and Bottom to 5 too.
                if (chkUniform.Checked && (nud == nudLeft || nud == nudRight || nud == nudTop || nud == nudBottom))
                    SyncEdges(nud);
                // Preview can be null here if a box's value changes while BuildUi is still
                // running.
                if (preview != null) preview.Invalidate();
            };
            host.Controls.Add(nud);
            return nud;
        }

        private void SyncEdges(NumericUpDown source)
        {
            // The null check covers a call before the boxes exist. The _syncing check stops the
            // ValueChanged events raised by the next line from calling this method again.
            if (source == null || _syncing) return;
            _syncing = true;
            // The chained assignment gives all four boxes source.Value, including the source box
            // itself.
            nudLeft.Value = nudRight.Value = nudTop.Value = nudBottom.Value = source.Value;
            _syncing = false;
            if (preview != null) preview.Invalidate();
        }

        private void LoadValues()
        {
            _syncing = true;
            // Values are clamped first because NumericUpDown throws when Value is set outside its
            // 0 to 30 range.
            nudLeft.Value = Clamp(_working.LeftMm);
            nudRight.Value = Clamp(_working.RightMm);
            nudTop.Value = Clamp(_working.TopMm);
            nudBottom.Value = Clamp(_working.BottomMm);
            nudGap.Value = Clamp(_working.GapMm);
            _syncing = false;

            // Uniformity is judged on the stored values, not the clamped ones. Setting Checked to
            // true here raises no event, because the box starts checked, so the edges aren't
            // copied over.
            bool uniform = Eq(_working.LeftMm, _working.RightMm) && Eq(_working.LeftMm, _working.TopMm) && Eq(_working.LeftMm, _working.BottomMm);
            chkUniform.Checked = uniform;
            preview.Invalidate();
        }

        /// <summary>
        /// Uses a 0.01 mm tolerance, so 3.0 and 3.005 count as equal but 3.0 and 3.02 do not.
        /// </summary>
        private static bool Eq(double a, double b) { return Math.Abs(a - b) < 0.01; }

        /// <summary>
        /// Pins a stored value into the spin box range, for example 45 becomes 30 and -2 becomes 0.
        /// </summary>
        private static decimal Clamp(double v)
        {
            if (v < 0) v = 0;
            if (v > 30) v = 30;
            return (decimal)v;
        }

        private void ReadValues()
        {
            _working.LeftMm = (double)nudLeft.Value;
            _working.RightMm = (double)nudRight.Value;
            _working.TopMm = (double)nudTop.Value;
            _working.BottomMm = (double)nudBottom.Value;
            _working.GapMm = (double)nudGap.Value;
        }

        /// <summary>
        /// 预览：假设相纸 5寸 89×127(mm，竖放，宽89、高127)，两张 3寸照片横向上下拼接。
        /// </summary>
        private void DrawPreview(Graphics g, Size sz)
        {
            // Paints only the 3-inch-on-5-inch case, whatever sizes are used elsewhere.
            g.Clear(Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            double sheetW = 89, sheetH = 127;
            // Keeps about 46 px of horizontal room and 40 px of vertical room for the text. With
            // the 344×350 panel, scaleX is 298/89 ≈ 3.35 and scaleY is 310/127 ≈ 2.44.
            double scaleX = (sz.Width - 46) / sheetW;
            double scaleY = (sz.Height - 40) / sheetH;
            // Taking the smaller factor keeps the sheet's shape. Here it is about 2.44 px per mm,
            // so the sheet is 217×310 px, centred at x0 = (344−217)/2 = 63.
            double scale = Math.Min(scaleX, scaleY);

            int w = (int)(sheetW * scale), h = (int)(sheetH * scale);
            int x0 = (sz.Width - w) / 2, y0 = 16;
            var sheet = new Rectangle(x0, y0, w, h);

            using (var b = new SolidBrush(ColorTranslator.FromHtml("#f7ead9"))) g.FillRectangle(b, sheet);
            using (var p = new Pen(ColorTranslator.FromHtml("#c9b79c"))) g.DrawRectangle(p, sheet);

            double l = (double)nudLeft.Value, r = (double)nudRight.Value,
                   t = (double)nudTop.Value, b2 = (double)nudBottom.Value, gap = (double)nudGap.Value;

            // Each size is truncated to whole pixels on its own, so 3 mm becomes (int)(3×2.44) = 7
            // px.
            int px = (int)(l * scale), pr = (int)(r * scale), pt = (int)(t * scale), pb = (int)(b2 * scale), pg = (int)(gap * scale);

            var inner = new Rectangle(sheet.X + px, sheet.Y + pt,
                Math.Max(1, sheet.Width - px - pr), Math.Max(1, sheet.Height - pt - pb));

            // Splits the inner height minus the gap into two equal cells, using integer division.
            // With 3 mm all round, (296−7)/2 gives 144 px per photo.
            int cellH = Math.Max(1, (inner.Height - pg) / 2);
            var rectL = new Rectangle(inner.X, inner.Y, inner.Width, cellH);
            // The lower photo starts below the first cell plus the gap, so the gap appears between
            // the two cells.
            var rectR = new Rectangle(inner.X, inner.Y + cellH + pg, inner.Width, cellH);

            using (var f = new SolidBrush(ColorTranslator.FromHtml("#dbeafe")))
            {
                g.FillRectangle(f, rectL);
                g.FillRectangle(f, rectR);
            }
            using (var p = new Pen(ColorTranslator.FromHtml("#2f80ed")))
            {
                g.DrawRectangle(p, rectL);
                g.DrawRectangle(p, rectR);
            }

            using (var tf = new Font("Microsoft YaHei", 8.0f))
            using (var tb = new SolidBrush(ColorTranslator.FromHtml("#2d3a4b")))
            using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.DrawString("3寸照片（横向）", tf, tb, rectL, fmt);
                g.DrawString("3寸照片（横向）", tf, tb, rectR, fmt);
            }

            // 留白标注
            using (var tf = new Font("Microsoft YaHei", 7.5f))
            using (var tb = new SolidBrush(ColorTranslator.FromHtml("#a8794a")))
            {
                // Numbers are printed with double's default formatting, so 3 shows as 3 and 2.5 as
                // 2.5. Math.Max keeps the top label inside the panel.
                g.DrawString("上 " + t + "mm", tf, tb, x0 + 4, Math.Max(0, y0 + 1));
                g.DrawString("下 " + b2 + "mm", tf, tb, x0 + 4, y0 + h - 14);
                g.DrawString("左 " + l, tf, tb, x0 + 2, y0 + h / 2 - 20);
                g.DrawString("右 " + r, tf, tb, x0 + w - 36, y0 + h / 2 - 20);
                // Placed at the middle of the gap, raised about half a line of text.
                g.DrawString("间距 " + gap + "mm", tf, tb, x0 + 4, inner.Y + cellH + pg / 2 - 7);
            }

            using (var tf = new Font("Microsoft YaHei", 8.0f))
            using (var tb = new SolidBrush(ColorTranslator.FromHtml("#8a94a6")))
            {
                // The caption sits 18 px above the panel's bottom, inside the space kept free by
                // scaleY.
                g.DrawString("5寸相纸 89 × 127 mm（纵向 · 窄边进纸）", tf, tb, 6, sz.Height - 18);
            }
        }
    }
}
