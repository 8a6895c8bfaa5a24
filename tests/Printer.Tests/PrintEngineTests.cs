/*
 * Exercises PrintEngine against real CUPS queues and against its simulated test mode. Real runs
 * rely on each queue saving every job as a PDF in the account's PDF folder, so those tests
 * snapshot that folder before printing and inspect only the new files. Test-mode runs use printer
 * names with no real queue, whose per-printer sheet counters make failures land on fixed sheet
 * numbers, so those tests reset the counters first. Engine flags are static and shared by every
 * test, so the constructor and Dispose both turn test mode off and clear any cancel request. The
 * spooler test submits held jobs through the shell and cancels all of them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Printer.Tests
{
    /// <summary>打印引擎：走 CUPS 队列 Photo-A / Label（cups-pdf 把每个作业存成 ~/PDF 下一个 PDF）、测试模式、暂停、WebP、分拣标签、spooler 作业。</summary>
    public class PrintEngineTests : IDisposable
    {
        /// <summary>
        /// Evaluated once when the class is first used; if the folder never appears, Pdfs returns
        /// an empty array rather than throwing.
        /// </summary>
        static readonly string PdfDir = Path.Combine(Sh("eval echo ~$(id -un)").Trim(), "PDF");   // 账号的家目录，不看 $HOME

        public PrintEngineTests()
        {
            // Evaluates TestEnv.Root and discards the value, so whatever its first access does
            // happens before any engine call.
            TestEnv.Root.ToString();
            PrintEngine.TestMode = false;
            PrintEngine.ResetCancel();
        }

        public void Dispose()
        {
            PrintEngine.TestMode = false;
            PrintEngine.ResetCancel();
        }

        /// <summary>
        /// Builds an order of solid-colour 300×200 JPEGs named 1.jpg to N.jpg, with page indexes
        /// starting at 1. The red channel is 40*i%255, so photo 7 gets 280%255 = 25. The Id takes
        /// six hex characters of a new GUID, so orders from repeated runs do not share history
        /// records.
        /// </summary>
        static OrderInfo Order(string size, int photos)
        {
            string dir = TestEnv.NewDir(size + "=E" + photos);
            var o = new OrderInfo { Id = "E" + Guid.NewGuid().ToString("N").Substring(0, 6), Size = size, FolderPath = dir, Remark = "加急" };
            for (int i = 1; i <= photos; i++)
            {
                string f = Path.Combine(dir, i + ".jpg");
                using (var bmp = new Bitmap(300, 200))
                {
                    using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(40 * i % 255, 120, 200));
                    bmp.Save(f, ImageFormat.Jpeg);
                }
                o.Pages.Add(new PhotoPage { FilePath = f, Index = i });
            }
            return o;
        }

        static bool Print(OrderInfo o, string printer, Action<int, int> progress = null)
        {
            // Fills the engine's remaining parameters with default margins and do-nothing
            // callbacks, so only the return value and page statuses carry the outcome.
            return PrintEngine.PrintOrder(o, printer, false, progress ?? ((d, t) => { }), new MarginSettings(), s => { }, () => { }, null, printer, true);
        }

        static string[] Pdfs() { return Directory.Exists(PdfDir) ? Directory.GetFiles(PdfDir, "*.pdf") : new string[0]; }

        /// <summary>
        /// Polls every 250 ms until the condition holds or the time runs out, then checks once
        /// more, so a condition met during the last sleep still counts.
        /// </summary>
        static bool WaitFor(Func<bool> cond, int seconds = 60)
        {
            for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < seconds; Thread.Sleep(250)) if (cond()) return true;
            return cond();
        }

        /// <summary>
        /// Runs the command under /bin/sh -c inside double quotes and returns only standard output,
        /// after the process exits.
        /// </summary>
        static string Sh(string cmd)
        {
            var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + cmd + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o;
        }

        [Fact]
        public void PhotoPrintSendsTheLabelFirstThenOneCupsJobPerSheetWithHistoryAndLog()
        {
            using (var st = new Station(c => c.LabelPrinterName = "Label", "3寸=PE1:3"))   // 两张 3寸 拼一张 5寸 → 2 张相纸
            {
                PrintEngine.TestMode = false;
                OrderInfo o = st.Order("PE1");
                st.Select(o);
                PrinterLiveState live;
                // Waits until the station sees no jobs on Photo-A, so jobs still spooling from
                // earlier cannot land in the before snapshot.
                Station.Pump(() => st.Get<Dictionary<string, PrinterLiveState>>("_live").TryGetValue("Photo-A", out live) && live.JobCount == 0);
                string[] before = Pdfs();

                st.Click("btnPhotoPrint");                               // 确认框按默认「确认」

                Station.Pump(() => o.Status == "已完成", 60000);
                Assert.True(o.Pages.All(p => p.Status == "打印完成") && o.LabelPrinted);
                // A cups-pdf file is counted only once it contains %%EOF, that is, once it is
                // completely written; 3 is one label plus two sheets.
                Assert.True(WaitFor(() => Pdfs().Except(before).Count(f => File.ReadAllText(f).Contains("%%EOF")) >= 3));
                // Sorting on the job number in the file name restores submission order, so the
                // label's page size must come first. 252×360 points is 3.5×5 inches.
                string[] boxes = Pdfs().Except(before).OrderBy(f => int.Parse(Regex.Match(f, @"job_(\d+)").Groups[1].Value))
                    .Select(f => Regex.Match(File.ReadAllText(f), @"MediaBox \[0 0 (\d+ \d+)\]").Groups[1].Value).ToArray();
                Assert.Equal(new[] { "169 113", "252 360", "252 360" }, boxes.Take(3));   // 60×40 标签，再两张 5寸
                PrintHistoryRecord rec = PrintHistoryStore.Recent(50).First(r => r.OrderId == "PE1");
                Assert.Equal(new object[] { "打印结束", 3, "一号机" }, new object[] { rec.Status, rec.PrintedPages, rec.MachineName });
                Assert.Contains("订单 [PE1] 打印完成", File.ReadAllText(PrintEngine.CurrentLogPath));
            }
        }

        [Fact]
        public void TestModePrintsVirtuallyAndFailsEveryTenthSheetAndDriverErrorsTheFifteenth()
        {
            // Counters start at zero for Virtual-1, so sheet numbers below refer to this test
            // alone.
            PrintEngine.TestMode = true;
            PrintEngine.ResetTestCounters();
            OrderInfo o = Order("6寸", 12);

            // 12 photos: sheets 1–9 print, sheet 10 fails and the run stops, leaving pages 11 and
            // 12 ready.
            Assert.False(Print(o, "Virtual-1"));                           // 没有这台打印机：真发作业就会报「找不到打印机」
            Assert.Contains("模拟出片失败", PrintEngine.LastError);
            Assert.Equal("打印失败", o.Pages[9].Status);
            Assert.True(o.Pages.Take(9).All(p => p.Status == "打印完成"));
            Assert.True(o.Pages.Skip(10).All(p => p.Status == "就绪"));   // 失败即停，后面的没发
            // The failed sheet is included in the count, giving 10.
            Assert.Equal(10, PrintEngine.TestPrintCount("Virtual-1"));

            // 续打：失败页和剩下的重新打（第 11–13 张）
            Assert.True(Print(o, "Virtual-1"));
            // The resume sends pages 10–12, taking the counter to 13.
            Assert.True(o.Pages.All(p => p.Status == "打印完成"));

            OrderInfo o2 = Order("6寸", 3);
            Assert.False(Print(o2, "Virtual-1"));                          // 第 15 张：已出片，但订单进异常
            Assert.Contains("模拟驱动异常", PrintEngine.LastError);
            Assert.Equal(new[] { "打印完成", "打印完成", "就绪" }, o2.Pages.Select(p => p.Status));
            // o2's first two photos become sheets 14 and 15, so 13 + 2 = 15; the third is never
            // sent.
            Assert.Equal(15, PrintEngine.TestPrintCount("Virtual-1"));
        }

        [Fact]
        public void PauseStopsAfterTheCurrentSheetAndCanBeWithdrawn()
        {
            PrintEngine.TestMode = true;
            OrderInfo o = Order("6寸", 4);
            // The progress callback asks to pause the order after the first sheet; the engine
            // finishes that sheet, then stops before the second.
            Assert.False(Print(o, "Photo-A", (d, t) => { if (d == 1) PrintEngine.RequestCancelOrder(o); }));
            Assert.True(PrintEngine.WasAborted);
            Assert.Equal(new[] { "打印完成", "就绪", "就绪", "就绪" }, o.Pages.Select(p => p.Status));
            Assert.Equal("已暂停", PrintHistoryStore.Recent(50).First(r => r.OrderId == o.Id).Status);

            // 暂停在当前相纸出完前又撤回：照常打完
            PrintEngine.ClearCancelOrder(o);
            // Each progress call raises and then clears the pause before the engine checks it, so
            // the run completes.
            Assert.True(Print(o, "Photo-A", (d, t) => { PrintEngine.RequestCancelOrder(o); PrintEngine.ClearCancelOrder(o); }));
            Assert.False(PrintEngine.WasAborted);

            // 全局暂停：一张都不发
            OrderInfo o2 = Order("6寸", 1);
            // A global cancel set before starting stops the run before any sheet; Dispose clears
            // it afterwards.
            PrintEngine.RequestCancel();
            Assert.False(Print(o2, "Photo-A"));
            Assert.True(PrintEngine.WasAborted);
            Assert.Equal("就绪", o2.Pages[0].Status);
        }

        [Fact]
        public void APauseStopsTheRunUnderWayEvenWhenClearedForANewRun()
        {
            PrintEngine.TestMode = true;
            PrintEngine.ResetTestCounters();
            OrderInfo o = Order("6寸", 3);
            // held tells the main thread that the first run is blocked after sheet 1; release lets
            // that run continue.
            var held = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            bool firstOk = true, firstAborted = false;
            var first = new Thread(() =>
            {
                firstOk = Print(o, "Virtual-2", (d, t) => { if (d == 1) { held.Set(); release.Wait(); } });
                firstAborted = PrintEngine.WasAborted;
            });
            first.Start();
            Assert.True(held.Wait(30000));                                // 第一趟停在第 1、2 张相纸之间（驱动卡住）

            PrintEngine.RequestCancelOrder(o);                            // 强制复位暂停本单
            PrintEngine.ClearCancelOrder(o);                              // ▶：清掉标记，开新的一趟续打
            // This second run prints pages 2 and 3 while the first run is still blocked.
            Assert.True(Print(o, "Virtual-2"));
            release.Set();
            // Once released, the first run must still see the pause it missed and stop; the count
            // of 3 (sheet 1 from the first run, sheets 2 and 3 from the second) shows that no page
            // went out twice.
            first.Join();

            Assert.False(firstOk);
            Assert.True(firstAborted);
            Assert.Equal(3, PrintEngine.TestPrintCount("Virtual-2"));     // 每张相纸只发一次
        }

        [Fact]
        public void WebpNamedJpgIsRefusedWithoutSending()
        {
            OrderInfo o = Order("6寸", 2);
            // Overwrites the first .jpg with a RIFF/WEBP header, so the extension and the content
            // disagree.
            File.WriteAllBytes(o.Pages[0].FilePath, new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 30, 0, 0, 0, (byte)'W', (byte)'E', (byte)'B', (byte)'P', (byte)'V', (byte)'P', (byte)'8', (byte)' ' });

            Assert.False(Print(o, "Photo-A"));

            Assert.Contains("实际是 WebP", PrintEngine.LastError);
            // A refused file is an ordinary failure: the run is not reported as aborted or as
            // having sent nothing.
            Assert.False(PrintEngine.NothingSent || PrintEngine.WasAborted);
            Assert.Equal(new[] { "打印失败", "就绪" }, o.Pages.Select(p => p.Status));
            Assert.Equal("失败", PrintHistoryStore.Recent(50).First(r => r.OrderId == o.Id).Status);
        }

        [Fact]
        public void LabelOutcomes()
        {
            OrderInfo o = Order("6寸", 1);
            string[] before = Pdfs();
            Assert.Equal(PrintEngine.LabelOutcome.Printed, PrintEngine.PrintLabelAuto(o, "Photo-A", "一号机", "Label", 60, 40, 90000, 15000));
            Assert.True(WaitFor(() => Pdfs().Except(before).Any()));
            // An empty label printer name means no label is wanted.
            Assert.Equal(PrintEngine.LabelOutcome.Skipped, PrintEngine.PrintLabelAuto(o, "Photo-A", "一号机", "", 60, 40, 90000, 15000));
            // A queue name that does not exist gives Failed.
            Assert.Equal(PrintEngine.LabelOutcome.Failed, PrintEngine.PrintLabelAuto(o, "Photo-A", "一号机", "No-Such-Label", 60, 40, 90000, 15000));
            PrintEngine.RequestCancelOrder(o);
            // A pending pause on the order outranks a valid label printer; it is cleared
            // afterwards so later use of the order is unaffected.
            Assert.Equal(PrintEngine.LabelOutcome.Aborted, PrintEngine.PrintLabelAuto(o, "Photo-A", "一号机", "Label", 60, 40, 90000, 15000));
            PrintEngine.ClearCancelOrder(o);
        }

        [Fact]
        public void SpoolerCancelsTouchOnlyThisProgramsJobs()
        {
            string file = Order("6寸", 1).Pages[0].FilePath;
            var ids = new List<string>();
            // Submits a held job so it stays queued, then takes the job id from lp's "request id
            // is Photo-A-N" output.
            Func<string, string> hold = t =>
            {
                ids.Add(Sh("lp -d Photo-A -H hold -t " + t + " " + file).Split(' ').First(w => w.StartsWith("Photo-A-")));
                return ids.Last();
            };
            // Titles starting with PhotoPrinter# mark this program's jobs; the job titled
            // other-program has no such prefix.
            hold("PhotoPrinter#OLD1");
            string foreign = hold("other-program");
            // CUPS job times are in whole seconds, so sleeping past one second puts the earlier
            // jobs before the capture point.
            Thread.Sleep(1100);
            PrintEngine.CaptureUiThread();                                // 「这次启动」从现在算
            hold("PhotoPrinter#NEW1");
            try
            {
                string detail;
                // Only OLD1 is an orphan: NEW1 belongs to this start and the foreign job is not
                // this program's.
                Assert.Equal(1, PrintEngine.CountOrphanJobs(out detail));
                Assert.Contains("OLD1", detail);
                Assert.Equal(1, PrintEngine.CancelOrphanJobs());
                // OLD1 is already cancelled and no OTHER job exists, so nothing matches.
                Assert.Equal(0, PrintEngine.CancelOrderJobs(new[] { "OLD1", "OTHER" }));
                Assert.Equal(1, PrintEngine.CancelOrderJobs("NEW1"));
                hold("PhotoPrinter#NEW2");
                // Leftover cleanup removes NEW2 but must leave the foreign job, which lpstat still
                // lists.
                Assert.Equal(1, PrintEngine.CancelPrinterResidualJobs("Photo-A"));
                Assert.Contains(foreign + " ", Sh("lpstat -o Photo-A"));
            }
            finally { foreach (string id in ids) Sh("cancel " + id + " 2>/dev/null"); }
        }
    }
}
