/*
 * Defines the drawing and ordering helpers nested in the main window. A picture box fits itself
 * inside a slot rectangle to its image's aspect ratio and paints a status overlay on top. A sheet
 * preview built on that box draws two photos stacked top and bottom onto a cached bitmap. A sheet
 * unit folds the status strings of its photos into one label and a set of flags. A natural
 * comparer orders IDs so that runs of digits compare by numeric value. SetSlot drives the layout,
 * and each paint re-fits the box when the current image's ratio has drifted from its bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Media;
using System.Management;
using System.Windows.Forms;

namespace Printer
{
    public partial class MainForm : Form
    {
        static readonly Color DragCardBg = ColorTranslator.FromHtml("#e8f1fd");
        static readonly Color SelectBg = ColorTranslator.FromHtml("#e9e4fb");
        static readonly Color SelPurple = ColorTranslator.FromHtml("#7b61c9");

        static readonly string[] StatusFilterNames = { "全部", "待处理", "等待中", "打印中", "已完成", "暂停打印", "异常处理" };
        /// <summary>
        /// These shared fonts are created once per process, and nothing in these classes disposes
        /// them, so paint code uses them without using blocks.
        /// </summary>
        static readonly Font FilterFont = new Font("Microsoft YaHei", 8f);
        static readonly Font FilterFontBold = new Font("Microsoft YaHei", 8f, FontStyle.Bold);

        static readonly Font CardFont8 = new Font("Microsoft YaHei", 8f);
        static readonly Font CardFont8B = new Font("Microsoft YaHei", 8f, FontStyle.Bold);
        static readonly Font CardFont9 = new Font("Microsoft YaHei", 9f);
        static readonly Font CardFont9B = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
        static readonly Font CardFont75 = new Font("Microsoft YaHei", 7.5f);
        static readonly Font CardFont10B = new Font("Microsoft YaHei", 10f, FontStyle.Bold);
        static readonly Font IconFont = new Font("Segoe UI Symbol", 11f);

        static readonly Color Blue = ColorTranslator.FromHtml("#2f80ed");
        static readonly Color Dark = ColorTranslator.FromHtml("#2d3a4b");
        static readonly Color Gray = ColorTranslator.FromHtml("#8a94a6");
        static readonly Color Green = ColorTranslator.FromHtml("#27ae60");
        static readonly Color Orange = ColorTranslator.FromHtml("#f5a623");
        static readonly Color Red = ColorTranslator.FromHtml("#eb5757");
        static readonly Color Track = ColorTranslator.FromHtml("#e6ebf2");
        static readonly Color DoneBg = ColorTranslator.FromHtml("#eaf3e6");
        static readonly Color FailBg = ColorTranslator.FromHtml("#fdecec");
        static readonly Color PrintBg = ColorTranslator.FromHtml("#e8f1fd");
        static readonly Color Teal = ColorTranslator.FromHtml("#17a2b8");
        static readonly Color ReprintColor = ColorTranslator.FromHtml("#d9480f");
        static readonly Color TestColor = ColorTranslator.FromHtml("#d9480f");
        static readonly Color SkipColor = ColorTranslator.FromHtml("#6b7280");
        static readonly Color PhotoAbnormalColor = ColorTranslator.FromHtml("#b45309");
        static readonly Color SkipBg = ColorTranslator.FromHtml("#eef0f3");
        static readonly Color SelectedCardBg = ColorTranslator.FromHtml("#e3edfd");
        static readonly Color SelectedCardBorder = ColorTranslator.FromHtml("#9dc0f5");
        static readonly Color NoteRed = ColorTranslator.FromHtml("#c82828");

        static readonly string[] PrinterCardInnerKeys = { "name", "tag", "who", "size", "prog", "bar", "toggle" };

        static readonly Color ManualBlue = ColorTranslator.FromHtml("#2f80ed");

        /// <summary>
        /// Carries one request's order, photo batch, mode flags, printer name and verb together; it
        /// has no behaviour of its own.
        /// </summary>
        private sealed class JumpJob
        {
            public OrderInfo Order;
            public List<PhotoPage> Batch;
            public bool FailedMode;
            public bool MultiSelect;
            public string PrinterName;
            public string Verb;
        }

        private class OverlayPictureBox : PictureBox
        {
            public string OverlayText = "";
            public bool OverlayPrinting;
            public bool OverlayOk = true;
            public bool OverlaySkipped;
            public bool OverlayAbnormal;
            /// <summary>
            /// This flag is static, so setting it suppresses the overlay on every instance from
            /// their next repaint.
            /// </summary>
            public static bool HideOverlay;

            /// <summary>
            /// When true, OnPaint stretches the image over the whole client area and draws a border
            /// itself instead of relying on PictureBox painting.
            /// </summary>
            public bool FillImage;
            /// <summary>
            /// _slot is the outer rectangle that Bounds is fitted and centred inside; _fixedAspect
            /// is the width/height ratio used while there is no image.
            /// </summary>
            private Rectangle _slot;
            private double _fixedAspect;

            public string Placeholder = "";
            public Color FillBorderColor = Color.FromArgb(128, 128, 128);

            static readonly Font PlaceholderFont = new Font("Microsoft YaHei", 8f);
            static readonly Font OverlayFont = new Font("Microsoft YaHei", 9f, FontStyle.Bold);

            public OverlayPictureBox()
            {
                // Double buffering stops flicker, since the overlay is painted over the image on
                // every repaint.
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                DoubleBuffered = true;
            }

            public void SetSlot(Rectangle slot)
            {
                // An aspect of 0 means no fallback ratio, so with no image the box simply takes
                // the whole slot.
                SetSlot(slot, 0);
            }

            public void SetSlot(Rectangle slot, double aspect)
            {
                _slot = slot;
                _fixedAspect = aspect;
                FitToImage();
            }

            public void FitToImage()
            {
                // A slot that was never set, or is empty, leaves Bounds untouched.
                if (_slot.Width <= 0 || _slot.Height <= 0) return;
                Image img = Image;
                double aspect = 0;
                // The real image ratio wins; the fixed ratio is used only when there is no usable
                // image and it is above 0.01.
                if (img != null && img.Width > 0 && img.Height > 0)
                    aspect = (double)img.Width / img.Height;
                else if (_fixedAspect > 0.01)
                    aspect = _fixedAspect;
                if (aspect <= 0)
                {
                    Bounds = _slot;
                    return;
                }
                int w, h;
                // Wider than the slot means width-bound. Slot 200x100 (ratio 2) with a 300x100
                // image (ratio 3) gives w=200, h=round(66.7)=67, y offset (100-67)/2=16. A 100x100
                // image (ratio 1) gives h=100, w=100, x offset 50.
                if (aspect >= (double)_slot.Width / _slot.Height)
                {
                    w = _slot.Width;
                    // Math.Max keeps at least one pixel for extreme ratios.
                    h = Math.Max(1, (int)Math.Round(w / aspect));
                }
                else
                {
                    h = _slot.Height;
                    w = Math.Max(1, (int)Math.Round(h * aspect));
                }
                // Integer division centres the box; an odd leftover pixel ends up on the right or
                // bottom side.
                int x = _slot.Left + (_slot.Width - w) / 2;
                int y = _slot.Top + (_slot.Height - h) / 2;
                Bounds = new Rectangle(x, y, w, h);
            }

            protected override void OnPaint(PaintEventArgs pe)
            {
                Graphics g = pe.Graphics;
                // This may move or resize the control while it paints, which covers an Image
                // swapped in without a call to FitToImage.
                EnsureFitsImage();
                if (FillImage)
                {
                    // On the fill path the box already matches the image's ratio, so drawing onto
                    // ClientRectangle does not distort the image once it is fitted.
                    using (SolidBrush fillBg = new SolidBrush(BackColor))
                        g.FillRectangle(fillBg, ClientRectangle);
                    Image img = Image;
                    if (img != null)
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.DrawImage(img, ClientRectangle);
                    }
                    using (Pen border = new Pen(FillBorderColor))
                        g.DrawRectangle(border, 0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
                }
                else
                {
                    // Subclass content is drawn first; base PictureBox painting then draws Image,
                    // if set, and raises Paint over it.
                    OnPaintContent(g);
                    base.OnPaint(pe);
                }

                // The placeholder appears only while Image is null, and it is drawn after the
                // content so that it stays visible.
                if (Image == null && !string.IsNullOrEmpty(Placeholder))
                {
                    using (SolidBrush phBrush = new SolidBrush(ColorTranslator.FromHtml("#8a94a6")))
                    using (StringFormat phFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(Placeholder, PlaceholderFont, phBrush, ClientRectangle, phFmt);
                }
                // The overlay comes last so that it covers the image, content and placeholder.
                DrawOverlay(g);
            }

            private void EnsureFitsImage()
            {
                Image img = Image;
                if (img == null || img.Width <= 0 || img.Height <= 0) return;
                if (_slot.Width <= 0 || _slot.Height <= 0) return;
                if (Width <= 0 || Height <= 0) return;
                double imgRatio = (double)img.Width / img.Height;
                double boxRatio = (double)Width / Height;
                // A 0.02 tolerance avoids re-fitting over rounding alone. For example, a 300x200
                // image (1.5) in a 151x100 box (1.51) is left as it is.
                if (Math.Abs(imgRatio - boxRatio) <= 0.02) return;
                FitToImage();
            }

            protected virtual void OnPaintContent(Graphics g) { }

            private void DrawOverlay(Graphics g)
            {
                Rectangle rc = ClientRectangle;
                // Without text no overlay is drawn at all, whatever the status flags say.
                if (string.IsNullOrEmpty(OverlayText)) return;
                if (HideOverlay) return;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Tint precedence is printing, then skipped, then abnormal, then ok, and a failure
                // tint otherwise.
                using (SolidBrush dim = new SolidBrush(OverlayPrinting
                        ? Color.FromArgb(150, 24, 76, 168)
                        : (OverlaySkipped ? Color.FromArgb(140, 68, 74, 86)
                        : (OverlayAbnormal ? Color.FromArgb(155, 150, 70, 10) : (OverlayOk ? Color.FromArgb(115, 26, 58, 44) : Color.FromArgb(155, 118, 26, 26))))))
                    g.FillRectangle(dim, rc);
                // The circle's diameter is capped at 34 px and at half the shorter side, and it is
                // raised 9 px above centre to leave room for the text band below.
                int r = Math.Min(34, Math.Min(rc.Width, rc.Height) / 2);
                Rectangle circle = new Rectangle(rc.X + (rc.Width - r) / 2, rc.Y + (rc.Height - r) / 2 - 9, r, r);
                using (SolidBrush circleBg = new SolidBrush(Color.White))
                    g.FillEllipse(circleBg, circle);
                // The icon colour follows the same precedence as the tint.
                using (Pen iconPen = new Pen(OverlayPrinting ? Blue : (OverlaySkipped ? SkipColor : (OverlayAbnormal ? PhotoAbnormalColor : (OverlayOk ? Green : Red))), 2.4f))
                {
                    if (OverlayPrinting)
                    {
                        // Clock hands run from the centre: one points straight up and one points
                        // down-right.
                        float cx = circle.Left + r * 0.5f;
                        float cy = circle.Top + r * 0.5f;
                        g.DrawLine(iconPen, cx, cy, cx, circle.Top + r * 0.26f);
                        g.DrawLine(iconPen, cx, cy, circle.Left + r * 0.74f, circle.Top + r * 0.64f);
                    }
                    else if (OverlaySkipped)
                    {
                        // The skipped icon is a play triangle followed by a vertical bar.
                        PointF[] pts = new PointF[] {
                            new PointF(circle.Left + r * 0.28f, circle.Top + r * 0.26f),
                            new PointF(circle.Left + r * 0.62f, circle.Top + r * 0.5f),
                            new PointF(circle.Left + r * 0.28f, circle.Top + r * 0.74f)
                        };
                        g.DrawPolygon(iconPen, pts);
                        g.DrawLine(iconPen, circle.Left + r * 0.72f, circle.Top + r * 0.26f, circle.Left + r * 0.72f, circle.Top + r * 0.74f);
                    }
                    else if (OverlayOk)
                    {
                        g.DrawLine(iconPen, circle.Left + r * 0.22f, circle.Top + r * 0.52f, circle.Left + r * 0.43f, circle.Top + r * 0.72f);
                        g.DrawLine(iconPen, circle.Left + r * 0.43f, circle.Top + r * 0.72f, circle.Left + r * 0.78f, circle.Top + r * 0.30f);
                    }
                    else
                    {
                        g.DrawLine(iconPen, circle.Left + r * 0.30f, circle.Top + r * 0.30f, circle.Right - r * 0.30f, circle.Bottom - r * 0.30f);
                        g.DrawLine(iconPen, circle.Right - r * 0.30f, circle.Top + r * 0.30f, circle.Left + r * 0.30f, circle.Bottom - r * 0.30f);
                    }
                }
                // The label sits in a 20 px band, full width, starting 3 px below the circle.
                using (SolidBrush txt = new SolidBrush(Color.White))
                using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(OverlayText, OverlayFont, txt,
                        new Rectangle(rc.X, circle.Bottom + 3, rc.Width, 20), fmt);
            }
        }

        /// <summary>
        /// Previews one print sheet with First in the top cell and Second in the bottom cell,
        /// rendered through the base class's content hook.
        /// </summary>
        private sealed class SheetPreviewBox : OverlayPictureBox
        {
            static readonly Font IndexFont = new Font("Microsoft YaHei", 7f, FontStyle.Bold);

            public PhotoPage First;
            public PhotoPage Second;

            /// <summary>
            /// The pads are fractions of the client size: PadLeft and PadRight are fractions of
            /// width, while PadTop, PadBottom and PadGap are fractions of height. For example,
            /// PadLeft 0.05 on a 200 px box is 10 px.
            /// </summary>
            public float PadLeft;
            public float PadRight;
            public float PadTop;
            public float PadBottom;
            public float PadGap;

            /// <summary>
            /// The sheet is rendered once into _cache and reused, keyed by client size and the two
            /// thumbnail references.
            /// </summary>
            Bitmap _cache;
            int _cacheW, _cacheH;
            Image _cacheFirst, _cacheSecond;

            protected override void OnPaintContent(Graphics g)
            {
                Size sz = ClientSize;
                if (sz.Width <= 0 || sz.Height <= 0) return;
                Image imgF = (First == null) ? null : First.Thumbnail;
                Image imgS = (Second == null) ? null : Second.Thumbnail;
                // The cache key does not include the pad fields, so the sheet is redrawn only when
                // the size or either thumbnail reference changes.
                if (_cache == null || _cacheW != sz.Width || _cacheH != sz.Height
                    || imgF != _cacheFirst || imgS != _cacheSecond)
                    RebuildCache(imgF, imgS);
                // The cache has the same size as the client area, so it is blitted unscaled at the
                // origin.
                if (_cache != null) g.DrawImageUnscaled(_cache, 0, 0);
            }

            void RebuildCache(Image imgF, Image imgS)
            {
                Size sz = ClientSize;
                if (sz.Width <= 0 || sz.Height <= 0) return;
                // The old bitmap is disposed before it is replaced, so only one cache bitmap is
                // held at a time.
                if (_cache != null) { _cache.Dispose(); _cache = null; }
                Bitmap bmp = new Bitmap(sz.Width, sz.Height);
                using (Graphics g = Graphics.FromImage(bmp))
                    DrawSheet(g, new Rectangle(0, 0, sz.Width, sz.Height));
                _cache = bmp;
                _cacheW = sz.Width;
                _cacheH = sz.Height;
                _cacheFirst = imgF;
                _cacheSecond = imgS;
            }

            protected override void Dispose(bool disposing)
            {
                // The cache bitmap is released only on explicit disposal, not from a finalizer.
                if (disposing && _cache != null) { _cache.Dispose(); _cache = null; }
                base.Dispose(disposing);
            }

            void DrawSheet(Graphics g, Rectangle r)
            {
                using (SolidBrush paper = new SolidBrush(Color.White))
                    g.FillRectangle(paper, r);

                // Trace for a 200x300 box with PadTop and PadBottom 0.05 and PadGap 0.02:
                // padTop=15, padBottom=285, gap=6, areaH=270, singleH=132. Cell 1 spans y 15–147
                // and cell 2 spans y 153–285.
                int padLeft = r.Left + (int)Math.Round(r.Width * PadLeft);
                int padRight = r.Right - (int)Math.Round(r.Width * PadRight);
                int padTop = r.Top + (int)Math.Round(r.Height * PadTop);
                int padBottom = r.Bottom - (int)Math.Round(r.Height * PadBottom);
                int gapPx = (int)Math.Round(r.Height * PadGap);
                int areaW = Math.Max(1, padRight - padLeft);
                int areaH = Math.Max(1, padBottom - padTop);
                // When areaH-gap is odd, the halving drops one pixel at the bottom of the
                // printable area.
                int singleH = Math.Max(1, (areaH - gapPx) / 2);

                Rectangle cell1 = new Rectangle(padLeft, padTop, areaW, singleH);
                Rectangle cell2 = new Rectangle(padLeft, padTop + singleH + gapPx, areaW, singleH);

                // The top cell is always drawn, even for a null First, which gets the light fill.
                // An empty bottom cell is drawn with dashes and a hint label.
                DrawCell(g, cell1, First);
                if (Second != null) DrawCell(g, cell2, Second);
                else DrawEmptyCell(g, cell2);
            }

            static void DrawCell(Graphics g, Rectangle cell, PhotoPage p)
            {
                Image img = (p == null) ? null : p.Thumbnail;
                if (img != null && img.Width > 0 && img.Height > 0)
                {
                    // The thumbnail is scaled uniformly to fit the cell, truncated to whole pixels
                    // with a minimum of 1, and centred.
                    float scale = Math.Min((float)cell.Width / img.Width, (float)cell.Height / img.Height);
                    int w = Math.Max(1, (int)(img.Width * scale));
                    int h = Math.Max(1, (int)(img.Height * scale));
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(img, cell.X + (cell.Width - w) / 2, cell.Y + (cell.Height - h) / 2, w, h);
                }
                else
                {
                    using (SolidBrush ph = new SolidBrush(Color.FromArgb(240, 244, 250)))
                        g.FillRectangle(ph, cell);
                }
                // Pages without a thumbnail still get their index tag; only a null page skips it.
                if (p == null) return;
                string idx = p.Index.ToString();
                // The tag is the measured text width plus 4, at least 13 px, and at most cell
                // width minus 4, though never under 13 even in narrow cells.
                int tagW = TextRenderer.MeasureText(idx, IndexFont).Width + 4;
                if (tagW < 13) tagW = 13;
                if (tagW > cell.Width - 4) tagW = Math.Max(13, cell.Width - 4);
                Rectangle tagR = new Rectangle(cell.Left + 2, cell.Top + 2, tagW, 13);
                using (SolidBrush tagBg = new SolidBrush(Color.FromArgb(185, 45, 58, 75)))
                    g.FillRectangle(tagBg, tagR);
                using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (SolidBrush white = new SolidBrush(Color.White))
                    g.DrawString(idx, IndexFont, white, tagR, fmt);
            }

            static void DrawEmptyCell(Graphics g, Rectangle cell)
            {
                using (SolidBrush trim = new SolidBrush(Color.FromArgb(249, 250, 252)))
                    g.FillRectangle(trim, cell);
                using (Pen edge = new Pen(Color.FromArgb(200, 206, 216), 1f) { DashStyle = DashStyle.Dash })
                    g.DrawRectangle(edge, cell.Left, cell.Top, cell.Width - 1, cell.Height - 1);
                using (SolidBrush hint = new SolidBrush(ColorTranslator.FromHtml("#b6bfcc")))
                using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString("空", CardFont8, hint, cell, fmt);
            }
        }

        /// <summary>
        /// Groups the photos printed on one sheet. Every property rescans Photos on each read, so
        /// the results always reflect the current page statuses.
        /// </summary>
        private sealed class SheetUnit
        {
            public int No;
            public bool Multi;
            public readonly List<PhotoPage> Photos = new List<PhotoPage>();

            public bool AllDone
            {
                get
                {
                    // An empty sheet is never reported as done, and AllSettled follows the same
                    // rule.
                    if (Photos.Count == 0) return false;
                    foreach (var p in Photos) if (p.Status != "打印完成") return false;
                    return true;
                }
            }

            public bool AnyFailed { get { return Photos.Any(p => p.Status == "打印失败"); } }

            public bool AnyPhotoAbnormal { get { return Photos.Any(p => IsPhotoAbnormalPage(p)); } }

            public bool AnyPrinting { get { return Photos.Any(p => p.Status == "正在打印"); } }

            public bool AnySkipped { get { return Photos.Any(p => p.Status == StatusSkipped); } }

            public int DoneCount { get { return Photos.Count(p => p.Status == "打印完成"); } }

            /// <summary>
            /// Settled means either "打印完成" or StatusSkipped.
            /// </summary>
            public int SettledCount { get { return Photos.Count(p => p.Status == "打印完成" || p.Status == StatusSkipped); } }

            public bool AllSettled
            {
                get
                {
                    if (Photos.Count == 0) return false;
                    return Photos.All(p => p.Status == "打印完成" || p.Status == StatusSkipped);
                }
            }

            /// <summary>
            /// The skipped look is used only when nothing is printing or failed.
            /// </summary>
            public bool ShowSkipped { get { return !AnyPrinting && !AnyFailed && AnySkipped; } }

            public string StatusText
            {
                get
                {
                    // Precedence is printing, then failed, then all settled, then partial. For
                    // example, two photos with one "打印完成" and one in another status gives "部分完成 1
                    // / 2", while one done and one skipped gives "⏭ 已跳过".
                    if (AnyPrinting) return "▶ 正在打印";
                    if (AnyFailed) return AnyPhotoAbnormal ? "✕ 照片异常" : "✕ 打印失败";
                    if (AllSettled) return AnySkipped ? "⏭ 已跳过" : "✓ 已完成";
                    if (SettledCount > 0) return "部分完成 " + SettledCount + " / " + Photos.Count;
                    // When nothing is settled, the first photo's own status string is shown, and
                    // "就绪" is shown for an empty sheet.
                    return Photos.Count > 0 ? Photos[0].Status : "就绪";
                }
            }
        }

        /// <summary>
        /// Orders strings so that embedded numbers compare by value, e.g. "A9" sorts before "A10".
        /// The shared Instance is usable everywhere because the comparer keeps no state.
        /// </summary>
        private sealed class NaturalIdComparer : IComparer<string>
        {
            public static readonly NaturalIdComparer Instance = new NaturalIdComparer();

            public int Compare(string a, string b)
            {
                // Identical references, including two nulls, are equal. A null or empty string
                // sorts before any non-empty one.
                if (ReferenceEquals(a, b)) return 0;
                if (string.IsNullOrEmpty(a)) return string.IsNullOrEmpty(b) ? 0 : -1;
                if (string.IsNullOrEmpty(b)) return 1;

                int i = 0, j = 0;
                while (i < a.Length && j < b.Length)
                {
                    char ca = a[i], cb = b[j];
                    // Only ASCII '0'–'9' count as digits; other numeral characters are compared as
                    // plain characters.
                    bool da = ca >= '0' && ca <= '9', db = cb >= '0' && cb <= '9';
                    if (da && db)
                    {
                        // Both digit runs are consumed whole and compared as strings, so runs of
                        // any length work without numeric overflow.
                        int si = i, sj = j;
                        while (i < a.Length && a[i] >= '0' && a[i] <= '9') i++;
                        while (j < b.Length && b[j] >= '0' && b[j] <= '9') j++;
                        string na = a.Substring(si, i - si).TrimStart('0');
                        string nb = b.Substring(sj, j - sj).TrimStart('0');
                        // Once leading zeros are trimmed, a longer run is the larger number; equal
                        // lengths fall back to ordinal order. For "9" against "10", length 1 < 2
                        // gives -1, and "007" against "7" ties and continues.
                        if (na.Length != nb.Length) return na.Length < nb.Length ? -1 : 1;
                        int c = string.CompareOrdinal(na, nb);
                        if (c != 0) return c < 0 ? -1 : 1;
                        // i and j already point past the digit runs, so the loop continues without
                        // the increments below.
                        continue;
                    }
                    // Letters compare case-insensitively through ToUpperInvariant, so 'a' and 'A'
                    // tie and the scan moves on.
                    if (ca != cb)
                    {
                        char ua = char.ToUpperInvariant(ca), ub = char.ToUpperInvariant(cb);
                        if (ua != ub) return ua < ub ? -1 : 1;
                    }
                    i++;
                    j++;
                }
                // When one string runs out, the one with less left sorts first: "A1" against "A1b"
                // gives -1. "A007" and "A7" both run out together and compare equal.
                return (a.Length - i).CompareTo(b.Length - j);
            }
        }
    }
}
