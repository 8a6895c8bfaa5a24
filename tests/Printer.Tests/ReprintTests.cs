/*
 * Drives reprint, skip, restore and jump-ahead printing through the buttons of a real MainForm
 * that Station builds in test mode. It then checks page statuses, the order status, the sheet
 * count PrintEngine kept for Photo-A, the reprint log and the titles of the dialogs answered. Each
 * window test builds its own Station, marks pages done or failed with Station.Failed, clicks a
 * button and pumps messages until the expected state holds. The last test calls OrderStateStore
 * directly, without a window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Printer.Tests
{
    /// <summary>补打失败 / 重打相纸 / 跳过 / 插队，全部从程序自己搭起的 MainForm 的按钮走（测试模式，不出纸）。</summary>
    public class ReprintTests
    {
        /// <summary>
        /// Statuses in page order, so a whole order can be compared in one assert.
        /// </summary>
        static string[] Statuses(OrderInfo o) { return o.Pages.Select(p => p.Status).ToArray(); }

        [Fact]
        public void ReprintFailedPairsOnlyTheFailedPhotosAndLogsItOnTheCard()
        {
            using (var st = new Station("3寸=R1:6"))
            {
                OrderInfo o = st.Order("R1");
                // Of six pages, 1 and 4 are printed and 2 and 3 failed; 5 and 6 are still 就绪.
                st.Failed(o, done: new[] { 1, 4 }, failed: new[] { 2, 3 });
                st.Click("btnReprintFailed");

                Assert.Equal(new[] { "打印完成", "打印完成", "打印完成", "打印完成", "就绪", "就绪" }, Statuses(o));
                // Pages 2 and 3 go onto one sheet, so the counter reads 1, while pages 5 and 6
                // keep their 就绪 status.
                Assert.Equal(1, PrintEngine.TestPrintCount("Photo-A"));   // 两张失败页拼一张相纸，已打印的没重打
                Assert.Equal("就绪", o.Status);                          // 剩下的照片照常排队
                Assert.Null(o.Problem);
                // Exactly one log entry exists for page 3, and its result is 成功.
                Assert.Equal("成功", ReprintLogStore.Recent(o, o.Pages[2], st.Root, 2).Single().Result);
                Assert.Contains("一号机", st.CardOf(o.Pages[2]).Controls["repLog"].Text);
                // This reprint opens no dialog, unlike the whole-sheet reprint in the next test.
                Assert.Empty(st.Dialogs);
            }
        }

        [Fact]
        public void ReprintSheetPrintsThatSheetWholeAfterConfirming()
        {
            using (var st = new Station("3寸=R2:4"))
            {
                OrderInfo o = st.Order("R2");
                st.Failed(o, done: new[] { 1, 2 }, failed: new[] { 3, 4 });
                // Uses the reprint button on the card of page 1, which has already been printed.
                st.Click(st.CardOf(o.Pages[0]), "reprint");

                Assert.Equal(new[] { "重打" }, st.Dialogs);               // 已打印过的照片会重新出片：先确认
                Assert.Equal(1, PrintEngine.TestPrintCount("Photo-A"));
                // Pages 3 and 4 keep 打印失败 because they sit on another sheet, so the order stays
                // 失败.
                Assert.Equal(new[] { "打印完成", "打印完成", "打印失败", "打印失败" }, Statuses(o));
                // The reprint is also logged against page 2, the other photo on the same sheet as
                // page 1.
                Assert.Single(ReprintLogStore.Recent(o, o.Pages[1], st.Root, 2));
                Assert.Equal("失败", o.Status);
            }
        }

        [Fact]
        public void SkipSettlesTheOrderAndRestoreBringsItBack()
        {
            using (var st = new Station("5寸=R3:3"))
            {
                OrderInfo o = st.Order("R3");
                st.Failed(o, done: new[] { 1, 3 }, failed: new[] { 2 });
                // Skipping the only failed page leaves nothing to print: the order settles as 已完成
                // and its folder is archived, with no sheet printed.
                st.Click(st.CardOf(o.Pages[1]), "skip");

                Assert.Equal("已跳过", o.Pages[1].Status);
                Assert.Equal("已完成", o.Status);
                Assert.True(o.FolderRemovedByArchive);
                Assert.Equal(0, PrintEngine.TestPrintCount("Photo-A"));

                st.Click("btnRestore");
                // Restore puts the order back with every page 就绪 and returns 02.jpg to the
                // listening root.
                Assert.Equal("就绪", o.Status);
                Assert.All(o.Pages, p => Assert.Equal("就绪", p.Status));
                Assert.True(File.Exists(Path.Combine(st.Root, "5寸=R3", "02.jpg")));
            }
        }

        [Fact]
        public void PrintSelectedOnABusyPrinterJumpsInAfterTheCurrentSheet()
        {
            // A has eight photos and B one; both are 5寸, so both go to Photo-A.
            using (var st = new Station("5寸=R4A:8", "5寸=R4B:1"))
            {
                OrderInfo a = st.Order("R4A"), b = st.Order("R4B");
                st.Select(b);                                            // 先在 B 上勾好照片
                st.Click("btnMultiSelect");
                Control bar = st.Get<Control>("_multiBar");
                st.Click(bar, "selAll");
                // Pushes A's last change past the 30-second quiet period so that automatic
                // printing takes A, while B only prints through the selection.
                a.LastChangedAt = DateTime.Now.AddSeconds(-31);          // A 已过 30 秒静默期；B 仍「待处理」，自动打印不接它
                st.Click("btnPrintAll");
                Station.Pump(() => a.Pages.Any(p => p.Status == "打印完成"));

                // B 出片期间每 20 毫秒记一次 A 已打印的张数
                var aDoneWhileB = new HashSet<int>();
                using (var probe = new System.Windows.Forms.Timer { Interval = 20 })
                {
                    // Records how many A pages are done each time B's only page is 正在打印; a single
                    // distinct value means A did not advance while B printed.
                    probe.Tick += (s, e) => { if (b.Pages[0].Status == "正在打印") aDoneWhileB.Add(a.Pages.Count(p => p.Status == "打印完成")); };
                    probe.Start();
                    st.Click(bar, "selPrint");
                    Assert.Equal(new[] { "打印选中照片", "打印选中：选择插队打印机" }, st.Dialogs);
                    Station.Pump(() => b.Status == "已完成");
                }
                Station.Pump(() => a.Status == "已完成");
                // A value from 1 to 7 means A had started but not finished, so B printed between
                // two of A's sheets.
                Assert.InRange(aDoneWhileB.Single(), 1, 7);             // A 停在门闸前不动，B 插在 A 的两张相纸之间
                // Eight sheets for A plus one for B give 9.
                Assert.Equal(9, PrintEngine.TestPrintCount("Photo-A"));
                // The jump queue and the busy set are empty again once both orders are done.
                Assert.Empty(st.Get<System.Collections.IList>("_jumpQueue"));
                Assert.Empty(st.Get<HashSet<string>>("_jumpBusy"));
            }
        }

        [Fact]
        public void PruneKeepsTheSavedStateOfAWebpOrder()
        {
            string root = TestEnv.NewDir("orders");
            string dir = Path.Combine(root, "5寸=W1");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "01.webp"), new byte[] { 1 });
            // 不给监听目录：记录按完整路径存，别的测试里主窗口延时跑的 Prune 也认得它
            OrderStateStore.Record(new OrderInfo { Id = "W1", FolderPath = dir, Status = "失败", Problem = "x", Remark = "加急" }, null);

            // The state recorded for W1 must survive Prune over the root that holds its folder;
            // Apply then proves it by restoring the remark.
            OrderStateStore.Prune(root);
            var back = new OrderInfo { Id = "W1", FolderPath = dir };
            OrderStateStore.Apply(back, null);
            Assert.Equal("加急", back.Remark);
        }
    }
}
