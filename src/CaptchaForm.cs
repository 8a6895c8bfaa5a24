/*
 * Draws four random characters on a noisy gradient picture and asks the user to click three of
 * them in a shown order, or to type those three instead. Generate builds the base bitmap, the
 * click targets with their hit circles, the required order and the expected text. OnPicClick and
 * Redraw record clicks and draw numbered markers on a fresh copy of the base image. VerifyClicks
 * or OnOk then call Pass, which closes the form with DialogResult.OK, or Fail, which regenerates
 * everything and shows a red message. The cancel button and Esc close the form with
 * DialogResult.Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Printer
{
    public class CaptchaForm : Form
    {
        /// <summary>
        /// The bitmap is the same size as the PictureBox, which uses SizeMode.Normal, so mouse
        /// coordinates on the picture map one to one onto bitmap pixels and target centres.
        /// </summary>
        const int ImgW = 300, ImgH = 190;
        const int PickCount = 4;          // 图里放几个字符
        /// <summary>
        /// NeedCount must not exceed PickCount, because Generate takes the first NeedCount entries
        /// of a shuffled list of PickCount indices; it also caps the text box length.
        /// </summary>
        const int NeedCount = 3;          // 要点中几个
        /// <summary>
        /// Each character is drawn uniformly by position in this string, so a symbol listed more
        /// than once is picked more often; Generate rejects repeats, so the four shown characters
        /// are always distinct.
        /// </summary>
        const string Chars = "A3B7C8D2E5F9G4H6J1K0M3N8P2Q7R5S9T4U6V1W8X2Y5Z0";

        /// <summary>
        /// _baseImg holds the drawn picture without markers; _viewImg is the copy currently shown
        /// with click markers and is rebuilt on each Redraw. The form owns both and disposes them
        /// on regenerate and in Dispose.
        /// </summary>
        Bitmap _baseImg;
        Bitmap _viewImg;
        PictureBox _pic;
        Label _lblTip, _lblMsg;
        TextBox _txtInput;
        Button _btnOk, _btnRefreshTop, _btnRefresh, _btnCancel;
        Random _rnd = new Random();

        /// <summary>
        /// Center is in bitmap pixels, which are also PictureBox pixels; Radius is the click
        /// tolerance OnPicClick uses around that centre.
        /// </summary>
        class Target { public char Ch; public PointF Center; public float Radius; }
        List<Target> _targets = new List<Target>();
        List<int> _clicks = new List<int>();      // 已点的目标下标（按点击顺序）
        /// <summary>
        /// _order[i] is the _targets index of the i-th character to click, and VerifyClicks
        /// compares it with _clicks position by position.
        /// </summary>
        int[] _order = new int[0];                // 应按的顺序（目标下标）
        /// <summary>
        /// Holds the required characters joined without separators: a tip showing A → 7 → K gives
        /// "A7K". Typed input is compared with it.
        /// </summary>
        string _expected = "";

        public CaptchaForm()
        {
            // BuildUi must run first, because Generate writes to _pic, _txtInput, _lblMsg and
            // _lblTip.
            BuildUi();
            Generate();
        }

        void BuildUi()
        {
            Text = "安全验证";
            // With no title bar, the form closes only through the cancel button, Esc via
            // CancelButton, or Pass.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false; MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei", 9f);
            ClientSize = new Size(340, 452);

            Color DarkText = ColorTranslator.FromHtml("#2d3a4b");
            Color Muted = ColorTranslator.FromHtml("#8a94a6");
            Color Blue = ColorTranslator.FromHtml("#2f80ed");
            Color Red = ColorTranslator.FromHtml("#d64545");

            Panel pnlTop = new Panel { Location = new Point(0, 0), Size = new Size(340, 4), BackColor = ColorTranslator.FromHtml("#4a7cf7") };
            Controls.Add(pnlTop);

            Label lblTitle = new Label
            {
                Text = "请在下图依次点击，看不清可刷新",
                Location = new Point(16, 14), Size = new Size(256, 24),
                ForeColor = DarkText, Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold)
            };
            Controls.Add(lblTitle);

            // Both refresh buttons only call Generate, which also discards any clicks and typed
            // text.
            _btnRefreshTop = MakeButton("刷新", 276, 12, 48, 26, Color.White, DarkText);
            _btnRefreshTop.Click += delegate { Generate(); };
            Controls.Add(_btnRefreshTop);

            _pic = new PictureBox
            {
                Location = new Point(20, 46),
                Size = new Size(ImgW, ImgH),
                SizeMode = PictureBoxSizeMode.Normal,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };
            _pic.MouseClick += new MouseEventHandler(OnPicClick);
            Controls.Add(_pic);

            _lblTip = new Label
            {
                Location = new Point(20, 244), Size = new Size(ImgW, 26),
                ForeColor = Blue, Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold)
            };
            Controls.Add(_lblTip);

            Label lblAlt = new Label
            {
                Text = "或直接输入", Location = new Point(20, 278), Size = new Size(76, 24),
                ForeColor = Muted, Font = new Font("Microsoft YaHei", 9f)
            };
            Controls.Add(lblAlt);

            // MaxLength of NeedCount and forced upper case keep typed text the same length and
            // case as _expected.
            _txtInput = new TextBox
            {
                Location = new Point(96, 274), Size = new Size(224, 26),
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei", 10f),
                MaxLength = NeedCount, CharacterCasing = CharacterCasing.Upper
            };
            Controls.Add(_txtInput);

            _btnOk = MakeButton("确定", 20, 308, ImgW, 36, Blue, Color.White);
            _btnOk.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold);
            _btnOk.Click += new EventHandler(OnOk);
            Controls.Add(_btnOk);

            _btnRefresh = MakeButton("换一张", 20, 354, 145, 30, Color.White, DarkText);
            _btnRefresh.Click += delegate { Generate(); };
            Controls.Add(_btnRefresh);

            _btnCancel = MakeButton("取消", 175, 354, 145, 30, Color.White, DarkText);
            // Setting DialogResult on the button closes the form with Cancel without any click
            // handler.
            _btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(_btnCancel);

            _lblMsg = new Label
            {
                Location = new Point(20, 392), Size = new Size(ImgW, 48),
                ForeColor = Muted, Font = new Font("Microsoft YaHei", 9f)
            };
            Controls.Add(_lblMsg);

            // Enter runs OnOk even while the text box has focus, and Esc presses the cancel
            // button.
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
            // Red is a local of BuildUi, so it is kept in _red for Fail to use later.
            _red = Red;
        }
        Color _red;

        // ---------- 生成一张图 ----------
        void Generate()
        {
            // The PictureBox is detached before its bitmap is disposed, so it never paints a
            // disposed image.
            _pic.Image = null;
            if (_viewImg != null) { _viewImg.Dispose(); _viewImg = null; }
            if (_baseImg != null) { _baseImg.Dispose(); _baseImg = null; }
            _clicks.Clear();
            _targets.Clear();
            _txtInput.Text = "";
            _lblMsg.Text = "按上面提示的顺序点 3 个字符，或直接输入这 3 个字符后点「确定」";
            _lblMsg.ForeColor = ColorTranslator.FromHtml("#8a94a6");

            List<char> picked = new List<char>();
            // Draws are retried until four unseen characters are collected; this ends because
            // Chars holds far more than four distinct symbols.
            while (picked.Count < PickCount)
            {
                char c = Chars[_rnd.Next(Chars.Length)];
                if (!picked.Contains(c)) picked.Add(c);
            }

            // 4 个区域（带抖动），字符用鲜艳色 + 随机角度 + 随机字号
            List<Rectangle> cells = new List<Rectangle>
            {
                new Rectangle(6, 6, 144, 89), new Rectangle(150, 6, 144, 89),
                new Rectangle(6, 95, 144, 89), new Rectangle(150, 95, 144, 89)
            };
            // Shuffling the four quadrants of the 300×190 image, each inset by a 6 px margin, puts
            // the characters in random quadrants.
            Shuffle(cells);

            Color[][] gradients = new Color[][]
            {
                new Color[]{Color.FromArgb(18,118,88), Color.FromArgb(12,42,92)},
                new Color[]{Color.FromArgb(24,78,132), Color.FromArgb(46,26,96)},
                new Color[]{Color.FromArgb(96,42,110), Color.FromArgb(16,66,106)},
                new Color[]{Color.FromArgb(22,104,112), Color.FromArgb(70,36,92)}
            };
            Color[] bright = new Color[]
            {
                Color.FromArgb(255,214,92), Color.FromArgb(255,122,168),
                Color.FromArgb(126,226,255), Color.FromArgb(255,255,255),
                Color.FromArgb(176,255,154)
            };
            Color[] g = gradients[_rnd.Next(gradients.Length)];

            _baseImg = new Bitmap(ImgW, ImgH);
            using (Graphics gr = Graphics.FromImage(_baseImg))
            {
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                // The gradient angle is a random whole number from 0 to 179 degrees.
                using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, ImgW, ImgH),
                    g[0], g[1], _rnd.Next(0, 180)))
                {
                    gr.FillRectangle(bg, 0, 0, ImgW, ImgH);
                }
                // The noise is 16 faint white lines and 260 single-pixel specks, drawn before the
                // characters so the characters stay on top.
                for (int i = 0; i < 16; i++)
                {
                    using (Pen p = new Pen(Color.FromArgb(40 + _rnd.Next(70), 255, 255, 255), 1f))
                    {
                        gr.DrawLine(p, _rnd.Next(ImgW), _rnd.Next(ImgH), _rnd.Next(ImgW), _rnd.Next(ImgH));
                    }
                }
                using (SolidBrush nb = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
                    for (int i = 0; i < 260; i++)
                        gr.FillRectangle(nb, _rnd.Next(ImgW), _rnd.Next(ImgH), 1, 1);

                for (int i = 0; i < PickCount; i++)
                {
                    Rectangle cell = cells[i];
                    float fs = 24 + _rnd.Next(0, 10);
                    // In a 144×89 cell the centre lands 30 to 113 px from the cell's left edge and
                    // 26 to 62 px from its top, which keeps rotated glyphs mostly inside the cell;
                    // Math.Max(1, …) keeps Random.Next's argument positive for smaller cells.
                    PointF p = new PointF(
                        cell.Left + 30 + _rnd.Next(Math.Max(1, cell.Width - 60)),
                        cell.Top + 26 + _rnd.Next(Math.Max(1, cell.Height - 52)));
                    Color fc = bright[_rnd.Next(bright.Length)];
                    float angle = _rnd.Next(-32, 33);
                    char ch = picked[i];
                    using (Font f = new Font("Microsoft YaHei", fs, FontStyle.Bold))
                    using (SolidBrush fb = new SolidBrush(fc))
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        // Save and Restore wrap the translate and rotate, so each character turns
                        // about its own centre and the next one starts from an untransformed
                        // Graphics.
                        GraphicsState st = gr.Save();
                        gr.TranslateTransform(p.X, p.Y);
                        gr.RotateTransform(angle);
                        gr.DrawString(ch.ToString(), f, fb, 0, 0, sf);
                        gr.Restore(st);
                    }
                    // The radius grows with font size but never drops below 26: fs 24 gives 20.4,
                    // raised to 26, while fs 33 gives 28.05. Neighbouring circles can overlap;
                    // OnPicClick settles this by distance.
                    _targets.Add(new Target { Ch = ch, Center = p, Radius = Math.Max(26f, fs * 0.85f) });
                }
            }

            // Shuffling all indices and taking the first NeedCount gives three distinct targets in
            // random order; the remaining character is a decoy.
            List<int> idx = new List<int>();
            for (int i = 0; i < PickCount; i++) idx.Add(i);
            Shuffle(idx);
            _order = new int[NeedCount];
            System.Text.StringBuilder tip = new System.Text.StringBuilder();
            for (int i = 0; i < NeedCount; i++)
            {
                _order[i] = idx[i];
                if (i > 0) tip.Append(" → ");
                tip.Append(_targets[_order[i]].Ch);
            }
            // Removing the arrows leaves only the bare characters for comparison with typed text.
            _expected = tip.ToString().Replace(" → ", "").ToUpperInvariant();
            _lblTip.Text = "请依次点击：" + tip;
            Redraw();
        }

        void Shuffle<T>(IList<T> list)
        {
            // This is a Fisher–Yates shuffle driven by the form's single Random.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int k = _rnd.Next(i + 1);
                T t = list[i]; list[i] = list[k]; list[k] = t;
            }
        }

        void OnPicClick(object sender, MouseEventArgs e)
        {
            // Once three clicks are in, further clicks are ignored until Generate clears the list.
            if (_clicks.Count >= NeedCount) return;
            int hit = -1;
            double best = double.MaxValue;
            // Among targets whose circle contains the click, the one with the nearest centre wins;
            // squared distances avoid a square root. A click 10 px from one centre and 20 px from
            // another, both inside their radii, picks the first.
            for (int i = 0; i < _targets.Count; i++)
            {
                float dx = e.X - _targets[i].Center.X, dy = e.Y - _targets[i].Center.Y;
                double d = dx * dx + dy * dy;
                float r = _targets[i].Radius;
                if (d <= r * r && d < best) { best = d; hit = i; }
            }
            if (hit < 0) { _lblMsg.Text = "请点在彩色字符上"; return; }
            // A repeated click on the same character is refused and does not count toward the
            // three.
            if (_clicks.Contains(hit)) { _lblMsg.Text = "这个字符已经点过了"; return; }

            _clicks.Add(hit);
            Redraw();

            // The third valid click verifies at once, so pressing OK is not required.
            if (_clicks.Count == NeedCount)
            {
                VerifyClicks();
            }
            else
            {
                _lblMsg.Text = "已点 " + _clicks.Count + " / " + NeedCount + " 个，点满自动验证";
            }
        }

        void Redraw()
        {
            // Each redraw starts from a clone of _baseImg, so old markers never build up; the n-th
            // clicked target gets the label n+1.
            _pic.Image = null;
            if (_viewImg != null) { _viewImg.Dispose(); _viewImg = null; }
            _viewImg = (Bitmap)_baseImg.Clone();
            using (Graphics gr = Graphics.FromImage(_viewImg))
            {
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                for (int n = 0; n < _clicks.Count; n++)
                {
                    Target t = _targets[_clicks[n]];
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(235, 47, 128, 237)))
                    {
                        gr.FillEllipse(br, t.Center.X - 12, t.Center.Y - 12, 24, 24);
                    }
                    using (Font f = new Font("Microsoft YaHei", 10f, FontStyle.Bold))
                    using (SolidBrush fb = new SolidBrush(Color.White))
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        gr.DrawString((n + 1).ToString(), f, fb, t.Center.X, t.Center.Y, sf);
                    }
                }
            }
            _pic.Image = _viewImg;
        }

        // 点满 3 个后校验：每次点击都对就通过，点错就换一张重来
        void VerifyClicks()
        {
            // The order must match exactly, and any mismatch regenerates the picture. Callers only
            // reach this once _clicks holds NeedCount entries.
            for (int i = 0; i < NeedCount; i++)
            {
                if (_clicks[i] != _order[i])
                {
                    Fail("点击顺序不对，已换一张，请重新验证");
                    return;
                }
            }
            Pass();
        }

        // 也允许直接输入（和点击按顺序拼出来的结果一致就算对）
        void OnOk(object sender, EventArgs e)
        {
            // Non-blank typed text takes precedence over any clicks made, and it is trimmed and
            // upper-cased before comparison.
            if (!string.IsNullOrWhiteSpace(_txtInput.Text))
            {
                string typed = _txtInput.Text.Trim().ToUpperInvariant();
                if (typed == _expected) Pass();
                else Fail("输入不正确，已换一张，请重试");
                return;
            }
            if (_clicks.Count < NeedCount)
            {
                _lblMsg.Text = "还差 " + (NeedCount - _clicks.Count) + " 个字符没点，也可以直接输入";
                return;
            }
            VerifyClicks();
        }

        void Fail(string msg)
        {
            // Generate resets the message to the muted default, so the failure text and red colour
            // are set after it to stay visible.
            Generate();
            _lblMsg.Text = msg;
            _lblMsg.ForeColor = _red;
        }

        void Pass()
        {
            // Setting DialogResult to OK before Close is what tells the caller that the check
            // passed.
            DialogResult = DialogResult.OK;
            Close();
        }

        static Button MakeButton(string text, int x, int y, int w, int h, Color back, Color fore)
        {
            return new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(w, h),
                BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9f), FlatAppearance = { BorderSize = 0 }
            };
        }

        /// <summary>
        /// The bitmaps are released here, with the PictureBox detached first.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_pic != null) _pic.Image = null;
                if (_viewImg != null) { _viewImg.Dispose(); _viewImg = null; }
                if (_baseImg != null) { _baseImg.Dispose(); _baseImg = null; }
            }
            base.Dispose(disposing);
        }
    }
}
