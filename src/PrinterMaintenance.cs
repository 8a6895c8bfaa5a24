/*
 * Provides two printer maintenance actions and a fixed explanation text. OpenPreferences launches
 * the Windows printer preferences dialog through rundll32 and returns an error message, or null on
 * success. PrintNozzleCheck prints one check page on its own background STA thread through the
 * normal print queue, then reports the result to its callback on that thread. DrawCheckPage lays
 * out the page from its size: a title, four solid colour blocks, four bands of dense fine lines
 * and a note at the bottom.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Threading;

namespace Printer
{
    /// <summary>
    /// 打印机喷墨效果维护。
    ///
    /// 只做 Windows 标准接口（winspool）能做到的事：
    ///   - 首选项      : rundll32 printui.dll,PrintUIEntry /e /n "打印机"   ← 清洗 / 检查喷嘴 / 墨位在这里
    ///   - 喷嘴检查页  : 走普通打印队列（StandardPrintController），出一张用色块+细线画的检查页
    ///
    /// 不做的事（会写 printer 的非易失存储器 / EEPROM，参数不对可能损伤机器）：
    ///   - 废墨计数器清零
    ///   - 任何固件参数写保护 / 供墨计数写入
    /// </summary>
    internal static class PrinterMaintenance
    {
        /// <summary>废墨垫异常时详情窗口要显示的说明</summary>
        public const string WastePadText =
            "「废墨垫清零」不能由打印软件代做，原因：\r\n\r\n" +
            "· 废墨垫计数写在打印机主板的 EEPROM 里，清零必须进厂商的维修模式（服务程序）。Windows 的打印接口里根本没有这条命令，通用软件碰不到。\r\n" +
            "· 清零前必须先把废墨垫里的墨真正处理掉（换垫 / 接废墨瓶）。只清计数会让废墨溢出，漏进机器内部甚至泡到主板，是不可逆损坏。\r\n\r\n" +
            "正规做法：\r\n" +
            "1）提示「废墨垫接近/已满」时先处理废墨垫（换垫或外接废墨瓶）；\r\n" +
            "2）再由厂商维修站或有资质的维修人员，用对应型号的服务程序清零；\r\n" +
            "3）EPSON 部分机型是维修站持有的 Adjustment Program，Canon 是 Service Tool。\r\n\r\n" +
            "本程序不会内置这类写 EEPROM 的操作：型号 / 固件版本一旦不匹配，写错就可能把主板写坏，而且无法恢复。";

        /// <summary>打开该打印机的"首选项"窗口，页面由驱动提供</summary>
        public static string OpenPreferences(string printerName)
        {
            if (string.IsNullOrEmpty(printerName)) return "打印机名字为空。";
            try
            {
                var psi = new ProcessStartInfo("rundll32.exe",
                    "printui.dll,PrintUIEntry /e /n \"" + printerName.Replace("\"", "") + "\"")
                { UseShellExecute = true };
                // The Process object is disposed at once; the dialog runs on its own and nothing
                // waits for it.
                using (Process.Start(psi)) { }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// 打印"喷嘴检查页"。
        /// 检查页上有 K / C / M / Y 四色色块（缺哪种出墨一眼可见）
        /// + 密集细线（断线 = 喷头不出墨）。正常情况下应该四色齐全、线条清晰、对齐。
        /// 用普通打印队列，和本软件其它任务一样的路。
        /// 结果异步回调（UI 线程外执行，自己判断线程）。
        /// </summary>
        public static void PrintNozzleCheck(string printerName, Action<Exception> completed)
        {
            // Each call starts a new thread. completed receives null on success or the exception,
            // on this thread, and any exception it throws is swallowed.
            var th = new Thread(() =>
            {
                Exception err = null;
                try
                {
                    lock (PrintEngine.PrintingLock)
                    using (var doc = new PrintDocument())
                    {
                        doc.PrinterSettings.PrinterName = printerName;
                        // IsValid is false when Windows has no printer by that name, so the
                        // failure is reported before anything is queued.
                        if (!doc.PrinterSettings.IsValid)
                            throw new InvalidOperationException("Windows 里找不到打印机 [" + printerName + "]，可能已被删除、改名或驱动异常。");
                        doc.DocumentName = "喷嘴检查页 - " + printerName;
                        doc.PrintController = new StandardPrintController();   // 静默发出页，不弹进度窗
                        doc.PrintPage += (s, e) => DrawCheckPage(e, printerName);
                        doc.Print();
                    }
                }
                catch (Exception ex) { err = ex; }
                if (completed != null) { try { completed(err); } catch { } }
            })
            { IsBackground = true, Name = "NozzleCheck" };
            // The apartment state is set before Start, because it can't be changed once the thread
            // is running.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        /// <summary>画喷嘴检查页。坐标取自 e.PageBounds。</summary>
        static void DrawCheckPage(PrintPageEventArgs e, string printerName)
        {
            var g = e.Graphics;
            // Example for a Letter page of 850 × 1100 hundredths of an inch: margin 46.75, usable
            // width 756.5, title size max(12, min(58.2, 66)) = 58.2.
            float pw = e.PageBounds.Width, ph = e.PageBounds.Height;
            float margin = Math.Min(pw, ph) * 0.055f;                  // 页边距
            float l = margin, r = pw - margin, t = margin;             // 左 / 右 / 顶
            float w = r - l;
            // Smoothing is off so the fine lines are drawn without antialiasing.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            // ---- 标题 ----
            float titlePx = Math.Max(12f, Math.Min(w / 13f, ph * .06f));     // Font 接受 pt：pt = 像素 × 72/96
            // 1.3889 is 100/72, which turns a size in hundredths of an inch, the unit of
            // PageBounds, into points; the example title comes out at about 41.9 pt.
            using (var titleF = new Font("Microsoft YaHei", titlePx / 1.3889f, FontStyle.Bold))
                using (var br = new SolidBrush(Color.Black))
                {
                    g.DrawString("喷嘴检查 / 打印头检测页", titleF, br, l, t);
                    t += titlePx * 1.35f;
                }
            float subPx = Math.Max(9f, titlePx * .34f);
            using (var f2 = new Font("Microsoft YaHei", subPx / 1.3889f))
                using (var br = new SolidBrush(Color.FromArgb(90, 90, 90)))
                {
                    g.DrawString(printerName + "     " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), f2, br, l, t);
                    t += subPx * 2f;
                }

            // ---- 四色色块（K C M Y）----
            Color[] cols = { Color.Black,
                             Color.FromArgb(0, 0xAE, 0xEF),   // Cyan
                             Color.FromArgb(0xEC, 0x00, 0x8C),// Magenta
                             Color.FromArgb(0xFF, 0xF2, 0x00) };// Yellow
            string[] names = { "K", "C", "M", "Y" };
            float gap = w * .02f;
            // The blocks share the width with three gaps between them, and each is 42% as high as
            // it is wide but at most 11% of the page height. Example: gap 15.1, blocks 177.8 wide
            // and 74.7 high.
            float bw = (w - gap * 3) / 4f, bh = Math.Min(bw * .42f, ph * .11f);
            using (var borderP = new Pen(Color.FromArgb(150, 150, 150)))
            using (var nameF = new Font("Microsoft YaHei", Math.Max(8f, bh * .34f) / 1.3889f, FontStyle.Bold))
            {
                for (int i = 0; i < 4; i++)
                {
                    var rc = new RectangleF(l + i * (bw + gap), t, bw, bh);
                    using (var bb = new SolidBrush(cols[i])) g.FillRectangle(bb, rc);
                    g.DrawRectangle(borderP, rc.X, rc.Y, rc.Width, rc.Height);
                    // The yellow block gets a black label so it stays readable on the light fill.
                    using (var nb = new SolidBrush(i == 3 ? Color.Black : Color.White))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        g.DrawString(names[i], nameF, nb, rc, sf);
                    }
                }
                t += bh + gap * 2;
            }

            // ---- 线条检查区：4 组竖线 + 横线的密线 ----
            float lineAreaH = ph - margin - t - Math.Max(8f, titlePx * .27f) * 3.6f - gap;   // 留说明文字地方
            // On very short pages the note's room is dropped and the lines may run into the note,
            // with at least 20 units kept.
            if (lineAreaH < 40) lineAreaH = Math.Max(20f, ph - margin - t - gap);
            float band = lineAreaH / 4f;
            // penW is the spacing between lines, not a width: 0.7% of the shorter side but at
            // least 1.6. The example gives 5.95, about 128 vertical lines per band.
            float penW = Math.Max(1.6f, Math.Min(pw, ph) * .007f);                       // 线距
            using (var pen = new Pen(Color.Black))
            {
                pen.Width = 0;   // 宽度 0 = 设备上最细的一像素线
                for (int b = 0; b < 4; b++)
                {
                    float y0 = t + b * band;
                    // In each band, vertical lines fill the top 36%, then after a 12% gap
                    // horizontal lines fill 30%, which leaves 22% blank before the next band.
                    float bandH = band * .36f;      // 每组只占带上 ⇒ 相邻带当中有一截空白，一眼分出挨着的两组
                    // 竖线（x 取样）
                    for (float x = l; x <= l + w; x += penW) g.DrawLine(pen, x, y0, x, y0 + bandH);
                    // 横线（y 取样）
                    float horT = y0 + bandH + band * .12f, horB = horT + band * .30f;
                    for (float y = horT; y <= horB; y += penW) g.DrawLine(pen, l, y, r, y);
                }
            }

            // ---- 说明 ----
            using (var f3 = new Font("Microsoft YaHei", Math.Max(8f, titlePx * .27f) / 1.3889f))
                using (var br = new SolidBrush(Color.FromArgb(70, 70, 70)))
                using (var sf = new StringFormat { Alignment = StringAlignment.Near })
                {
                    // The note box sits on the bottom margin, in the same height that was kept
                    // free above.
                    var rc = new RectangleF(l, ph - margin - Math.Max(8f, titlePx * .27f) * 3.6f, w, Math.Max(8f, titlePx * .27f) * 3.6f);
                    g.DrawString(
                        "色块缺色 = 该色不出墨；细线断续 / 整条缺失 = 喷头堵塞或断线。\r\n" +
                        "先做 1~2 次「清洗」，仍不行再做「深度清洗」，每次洗完重打本页对比。\r\n" +
                        "线条整体偏斜、横竖对不齐 → 在首选项里做「打印头对齐」。", f3, br, rc, sf);
                }
        }
    }
}
