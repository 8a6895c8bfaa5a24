/*
 * Tests daily order-queue work through the MainForm that Station builds in test mode: folder
 * watching, search, status filters, batch selection, remarks, priority, deletion, pause and
 * resume, restore, printer change and archiving. The tests reach private fields by name through
 * Station.Get. They fire protected Control event methods through Raise, and click buttons and
 * named controls on order cards. Dialogs are answered through Station.Fill, and their titles are
 * checked in Station.Dialogs. Printing is counted per printer by PrintEngine.TestPrintCount, not
 * printed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Printer.Tests
{
    /// <summary>订单队列的日常操作：监听目录、搜索 / 筛选 / 批量、暂停与恢复、还原 / 换机、归档，全部从程序自己搭起的 MainForm 走（测试模式，不出纸）。</summary>
    public class OrderJobsTests
    {
        /// <summary>
        /// Creates missing parent directories. The default 90x60 image is wider than it is tall.
        /// </summary>
        static string Jpeg(string path, int w = 90, int h = 60)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var b = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(b)) g.Clear(Color.SeaGreen);
                b.Save(path, ImageFormat.Jpeg);
            }
            return path;
        }

        static void Raise(Control c, string method, EventArgs e)
        {
            // Looks up the protected On… method by name and by the exact runtime type of the event
            // args. A KeyEventArgs therefore picks OnKeyDown(KeyEventArgs), and EventArgs.Empty
            // picks the EventArgs overload.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
        }

        /// <summary>
        /// A card is found by its Tag being the same OrderInfo object. The result is null once the
        /// card has been removed.
        /// </summary>
        static Control Card(Station st, OrderInfo o) { return st.Get<Control>("flpOrders").Controls.Cast<Control>().FirstOrDefault(c => c.Tag == o); }

        static string[] Visible(Station st)
        {
            // Only visible cards tagged with an order count. The ids are sorted, so comparisons
            // don't depend on queue order.
            return st.Get<Control>("flpOrders").Controls.Cast<Control>().Where(c => c.Visible && c.Tag is OrderInfo).Select(c => ((OrderInfo)c.Tag).Id).OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// Clicks the status button mapped to that filter name. Single throws if no button has the
        /// name, or more than one does.
        /// </summary>
        static void Filter(Station st, string name) { st.Get<Dictionary<Button, string>>("_statusButtons").Single(kv => kv.Value == name).Key.PerformClick(); }

        static string[] Checked(Station st) { return st.Get<HashSet<OrderInfo>>("_checkedOrders").Select(o => o.Id).OrderBy(x => x).ToArray(); }

        [Fact]
        public void NewOrderFoldersInBothLayoutsBecomeCardsAndARemovedFolderGoes()
        {
            using (var st = new Station(c => { c.FolderGroupedBySize = true; Directory.CreateDirectory(Path.Combine(c.ListeningFolder, "6寸")); }))
            {
                // 订单目录整个传进来（先在别处写好再移入）
                string up = TestEnv.NewDir("upload");
                Jpeg(Path.Combine(up, "W1", "01.jpg"));
                Jpeg(Path.Combine(up, "W1", "02.jpg"));
                Jpeg(Path.Combine(up, "W2", "01.jpg"));
                Jpeg(Path.Combine(up, "W3", "01.jpg"));
                Directory.CreateDirectory(Path.Combine(st.Root, "杂项"));
                // Covers three layouts: a size=id folder at the root, an id folder inside a size
                // folder, and an id folder inside a folder that is not a size.
                Directory.Move(Path.Combine(up, "W1"), Path.Combine(st.Root, "3寸=W1塑封"));
                Directory.Move(Path.Combine(up, "W2"), Path.Combine(st.Root, "6寸", "W2"));
                Directory.Move(Path.Combine(up, "W3"), Path.Combine(st.Root, "杂项", "W3"));   // 不是规格目录：不算订单
                // Waits until exactly two orders with three pages in total are loaded.
                Station.Pump(() => st.Orders.Count == 2 && st.Orders.Sum(o => o.Pages.Count) == 3);

                OrderInfo w1 = st.Order("W1"), w2 = st.Order("W2");
                Assert.Equal(new[] { "3寸", "6寸" }, new[] { w1.Size, w2.Size });
                Assert.Equal("W2", Card(st, w2).Controls["title"].Text);
                // The laminate suffix in the folder name shows up in the card's info line,
                // together with the page count.
                Assert.Equal("3寸 · 塑封   |   共 2 张", Card(st, w1).Controls["info"].Text);

                File.Delete(w1.Pages[0].FilePath);                       // 删掉一张：页重新编号
                Station.Pump(() => w1.Pages.Count == 1);
                Assert.Equal(1, w1.Pages[0].Index);
                // After the deletion, the remaining file 02.jpg becomes page 1.
                Assert.EndsWith("02.jpg", w1.Pages[0].FilePath);
                Directory.Delete(w1.FolderPath, true);
                Station.Pump(() => !st.Orders.Contains(w1), 40000);      // 连续 3 次（约 12 秒）找不到目录才移除
                Assert.Null(Card(st, w1));
                Assert.Same(w2, st.Orders.Single());
            }
        }

        [Fact]
        public void QueueSearchFilterBatchRemarkPriorityAndDelete()
        {
            using (var st = new Station("3寸=Q100:1", "3寸=Q200:2", "5寸=Q201:1"))
            {
                OrderInfo q100 = st.Order("Q100"), q200 = st.Order("Q200"), q201 = st.Order("Q201");
                var box = st.Get<TextBox>("txtSearch");
                Raise(box, "OnGotFocus", EventArgs.Empty);
                // A search is case-insensitive on the id here, and a single hit also becomes the
                // selected order.
                box.Text = "q100";                                    // 唯一命中：选中它
                Assert.Same(q100, st.Get<OrderInfo>("_selected"));
                Assert.Equal(new[] { "Q100" }, Visible(st));
                box.Text = "5寸";                                     // 也按尺寸找
                Assert.Equal(new[] { "Q201" }, Visible(st));
                // Escape clears the box, and all three orders show again.
                Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.Equal("", box.Text);
                Assert.Equal(3, Visible(st).Length);

                q200.Status = "失败";
                Filter(st, "异常处理");
                Assert.Equal(new[] { "Q200" }, Visible(st));
                // The counter reads shown orders over all orders: one of three.
                Assert.Equal("1/3", st.Get<Label>("lblQueueCount").Text);

                // 批量：全选 / 反选 / 点卡片勾选都只管当前筛选里的订单；换筛选清空勾选
                st.Click("_btnBatchMode");
                st.Click("_btnBatchAll");
                Assert.Equal(new[] { "Q200" }, Checked(st));
                st.Click("_btnBatchInvert");
                Assert.Empty(Checked(st));
                Raise(Card(st, q200).Controls["title"], "OnClick", EventArgs.Empty);
                Assert.Equal(new[] { "Q200" }, Checked(st));
                Filter(st, "异常处理");                               // 再点一次回到「全部」
                Assert.Empty(Checked(st));
                st.Click("_btnBatchAll");
                // Trace: select all checks Q100, Q200 and Q201; the click unchecks Q201; invert
                // leaves only Q201 checked.
                Raise(Card(st, q201).Controls["title"], "OnClick", EventArgs.Empty);
                st.Click("_btnBatchInvert");
                Assert.Equal(new[] { "Q201" }, Checked(st));
                st.Fill = d => d.Text == "批量删除确认" ? d.Controls[d.Controls.Count - 1].Controls.OfType<Button>().First() : null;   // 默认是「否」，点「是」
                st.Click("_btnBatchDelete");
                // After the confirmation, the order leaves the list at once. Its folder is deleted
                // later, which is why the test pumps for it.
                Assert.DoesNotContain(q201, st.Orders);
                Station.Pump(() => !Directory.Exists(q201.FolderPath));
                st.Click("_btnBatchExit");

                // ✎ 备注（去掉首尾空白，存进订单状态，重启后还在）
                st.Fill = d => { if (d.Text == "备注") d.Controls.OfType<TextBox>().Single().Text = "  加急 "; return null; };
                st.Click(Card(st, q100), "note");
                Assert.Equal("加急", q100.Remark);
                // A fresh OrderInfo with only the id and folder gets its remark back from the
                // stored order state, as it would after a restart.
                var back = new OrderInfo { Id = "Q100", FolderPath = q100.FolderPath };
                OrderStateStore.Apply(back, st.Root);
                Assert.Equal("加急", back.Remark);

                // ☆ 优先：后点的排在最前，再点取消
                st.Click(Card(st, q100), "prio");
                st.Click(Card(st, q200), "prio");
                // The order starred later is placed first, and its card moves to the top of the
                // list.
                Assert.Equal(new[] { "Q200", "Q100" }, st.Orders.Select(o => o.Id));
                Assert.Same(q200, st.Get<Control>("flpOrders").Controls[0].Tag);
                // Q100's status text now starts with its rank, 2.
                Assert.StartsWith("优先2 · ", Card(st, q100).Controls["status"].Text);
                st.Click(Card(st, q200), "prio");
                // Unstarring Q200 sets its Priority back to 0 and restores the original order.
                Assert.Equal(new[] { "Q100", "Q200" }, st.Orders.Select(o => o.Id));
                Assert.Equal(0, q200.Priority);

                // × 删除订单和文件
                st.Click(Card(st, q200), "del");
                // The dialog titles recorded over the whole test, in order.
                Assert.Equal(new[] { "批量删除确认", "备注", "确认" }, st.Dialogs);
                Assert.Same(q100, st.Orders.Single());
                Assert.Null(Card(st, q200));
                Station.Pump(() => !Directory.Exists(q200.FolderPath));
            }
        }

        [Fact]
        public void CardDeleteAnsweredNoKeepsTheShownOrderForTheDetailPaneDelete()
        {
            using (var st = new Station("5寸=D1:1", "5寸=D2:1"))
            {
                OrderInfo d1 = st.Order("D1"), d2 = st.Order("D2");
                st.Select(d1);
                st.Fill = d =>
                {
                    if (d.Text != "确认") return null;
                    // While the confirmation is open, D2's last change is moved more than 30
                    // seconds back, and statuses are refreshed, so the refresh redraws D2 while
                    // the dialog is up.
                    d2.LastChangedAt = DateTime.Now.AddSeconds(-31);   // 框开着时 D2 转为「等待中」，状态刷新把它画进详情
                    typeof(MainForm).GetMethod("RefreshDerivedStatuses", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(st.Form, null);
                    return (Button)d.CancelButton;                      // 否
                };
                st.Click(Card(st, d2), "del");
                st.Fill = null;
                // The detail pane still shows D1, so its own delete button acts on D1 and not on
                // the order whose deletion was declined.
                Assert.Equal("5寸=D1", st.Get<TextBox>("lblOrderId").Text);
                st.Click("btnDel");                                   // 详情里的「删除订单」，答 是

                Assert.Equal(new[] { "确认", "确认" }, st.Dialogs);
                Assert.Same(d2, st.Orders.Single());
                Station.Pump(() => !Directory.Exists(d1.FolderPath));
                Assert.True(Directory.Exists(d2.FolderPath));
            }
        }

        [Fact]
        public void OrderPauseResumeAndGlobalPauseResumeLeaveNoSheetTwice()
        {
            using (var st = new Station("5寸=P1:8"))
            {
                OrderInfo o = st.Order("P1");
                o.LastChangedAt = DateTime.Now.AddSeconds(-31);
                Func<int> done = () => o.Pages.Count(p => p.Status == "打印完成");
                st.Click("btnPrintAll");
                Station.Pump(() => done() >= 1);

                st.Click(Card(st, o), "pause");                         // 本单暂停：打完手上这张就停，打印机留给它
                Assert.True(PrintEngine.IsOrderCancelled(o));
                Station.Pump(() => o.Status == "已暂停");
                int at = done();
                // At least one sheet, and not all eight, were printed before the pause took
                // effect.
                Assert.InRange(at, 1, 7);
                Assert.False(PrintEngine.IsOrderCancelled(o));
                // While paused, Photo-A stays reserved for this order.
                Assert.Same(o, st.Get<Dictionary<string, OrderInfo>>("_reservedPrinters")["Photo-A"]);
                Assert.Equal("▶", Card(st, o).Controls["pause"].Text);

                st.Click(Card(st, o), "pause");                         // ▶ 回原打印机接着打
                Station.Pump(() => o.Status == "打印中" && done() > at);
                st.Click("btnPause");                                   // 全局暂停
                Assert.True(PrintEngine.IsCancelRequested());
                Station.Pump(() => o.Status == "已暂停");
                at = done();
                st.Click("btnPause");                                   // 继续打印
                Assert.False(PrintEngine.IsCancelRequested());
                Station.Pump(() => o.Status == "已完成");
                Assert.InRange(at, 2, 7);
                // Eight photos and eight prints across both pauses, so no sheet was printed twice.
                Assert.Equal(8, PrintEngine.TestPrintCount("Photo-A"));
            }
        }

        [Fact]
        public void ForcedResetThenResumeWhileTheDriverCallHangsPrintsEachPhotoOnce()
        {
            using (var st = new Station("5寸=R8201:3"))
            {
                OrderInfo o = st.Order("R8201");
                o.LastChangedAt = DateTime.Now.AddSeconds(-31);
                // Holding the lock on PrintEngine's private _testCounts on another thread blocks
                // any code that locks the same object until driver is set.
                object counts = typeof(PrintEngine).GetField("_testCounts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                var held = new ManualResetEventSlim();
                var driver = new ManualResetEventSlim();
                new Thread(() => { lock (counts) { held.Set(); driver.Wait(); } }).Start();   // 第一张相纸的驱动调用卡住
                Assert.True(held.Wait(5000));
                var resumed = new ManualResetEventSlim();
                var atGate = new ManualResetEventSlim();
                var go = new ManualResetEventSlim();
                // Once resumed is set, each print pass reports reaching the gate and waits for go.
                // Returning false lets the pass carry on afterwards.
                PrintEngine.JumpGate = p => { if (resumed.IsSet) { atGate.Set(); go.Wait(); } return false; };   // ▶ 之后各趟先停在相纸前
                try
                {
                    st.Click("btnPrintAll");
                    Station.Pump(() => o.Pages[0].Status == "正在打印");
                    // The forced reset runs while the first sheet's call is still blocked, and
                    // pauses the order at once.
                    typeof(MainForm).GetMethod("ForceResetStalledPrinter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(st.Form, new object[] { "Photo-A" });
                    Assert.Equal("已暂停", o.Status);
                    resumed.Set();
                    st.Click(Card(st, o), "pause");                     // ▶：卡住的调用还没回来就续打
                    Station.Pump(() => atGate.IsSet);
                    driver.Set();                                       // 调用回来：第一张出了片
                    Station.Pump(() => o.Pages[0].Status == "打印完成");
                    go.Set();                                           // 第一趟停下，续打的一趟打剩下的
                    Station.Pump(() => o.Status == "已完成" && !st.Get<Dictionary<string, bool>>("_busy")["Photo-A"]);
                    // Keeps pumping for 1.5 more seconds after completion, so a late duplicate
                    // print would show in the count.
                    DateTime settle = DateTime.Now.AddSeconds(1.5);
                    Station.Pump(() => DateTime.Now > settle);
                    Assert.Equal(3, PrintEngine.TestPrintCount("Photo-A"));
                    // Exactly two history rows for this order: one for the paused run and one for
                    // the finished run.
                    Assert.Equal(new[] { "已暂停", "打印结束" }, PrintHistoryStore.Recent(50).Where(r => r.OrderId == o.Id).OrderBy(r => r.StartTime).Select(r => r.Status));
                }
                finally { driver.Set(); go.Set(); PrintEngine.JumpGate = null; }
            }
        }

        [Fact]
        public void StopAllPausesWatchingAndPrintingUntilResumeAll()
        {
            using (var st = new Station("5寸=S1:2", "5寸=S2:2", "5寸=S3:2"))
            {
                OrderInfo s1 = st.Order("S1"), s2 = st.Order("S2"), s3 = st.Order("S3");
                st.Failed(s3, new int[0], new[] { 1 });
                st.Click(Card(st, s2), "pause");                        // 就绪单单独暂停
                Assert.Equal("已暂停", s2.Status);

                st.Click("btnStopAll");
                // Stop all asks one confirmation. Ready and paused orders end up paused, while the
                // failed order keeps its status.
                Assert.Equal(new[] { "停止所有" }, st.Dialogs);
                Assert.Equal(new[] { "已暂停", "已暂停", "失败" }, new[] { s1.Status, s2.Status, s3.Status });
                Assert.True(PrintEngine.IsCancelRequested());
                st.Select(s1);
                st.Click("btnPhotoPrint");                              // 停止所有期间不打
                Assert.Equal(0, PrintEngine.TestPrintCount("Photo-A"));
                Jpeg(Path.Combine(st.Root, "5寸=S4", "01.jpg"));
                // A new order folder is written. After 2.5 seconds and a message pump the count is
                // still three, because watching is stopped.
                System.Threading.Thread.Sleep(2500);
                Application.DoEvents();
                Assert.Equal(3, st.Orders.Count);                       // 目录监听已停
                st.Click(Card(st, s3), "pause");                        // 异常单确认续打：全局停着就只排队
                Assert.Equal("失败", s3.Status);
                Assert.Equal(0, PrintEngine.TestPrintCount("Photo-A"));

                st.Click("btnStopAll");                                 // 恢复全部：暂停的单都回到排队，重新扫描目录
                // Resume all returns the paused orders to ready and keeps the failed one failed.
                // It also restores the button text and rescans, which finds S4 and asks to confirm
                // continuing the failed order.
                Assert.Equal(new[] { "就绪", "就绪", "失败" }, new[] { s1.Status, s2.Status, s3.Status });
                Assert.False(PrintEngine.IsCancelRequested());
                Assert.Equal("停止所有", st.Get<Button>("btnStopAll").Text);
                Station.Pump(() => st.Orders.Any(o => o.Id == "S4"));
                Assert.Equal(new[] { "停止所有", "确认继续打印" }, st.Dialogs);
            }
        }

        [Fact]
        public void RestoreAndChangePrinterForPausedAndFailedOrders()
        {
            using (var st = new Station("3寸=C1:4", "3寸=C2:2"))
            {
                // A second, enabled printer is added straight to the private config. Photo-A is
                // held by the paused C2.
                st.Get<AppConfig>("_cfg").Printers.Add(new PrinterConfig { Name = "Photo-B", Alias = "二号机", SupportedSize = "5寸", Enabled = true });
                OrderInfo c1 = st.Order("C1"), c2 = st.Order("C2");
                c2.Pages[0].Status = "打印完成";
                c2.Status = "已暂停";
                c2.PrinterName = "Photo-A";
                st.Failed(c1, new[] { 1, 2 }, new[] { 3 });

                // 一号机被暂停的 C2 占着：换机只能选二号机，确认后立即从断点续打
                st.Click("btnChangePrinter");
                // The printer-change dialog for C1 is followed by a confirmation titled with the
                // same prefix.
                Assert.Equal(new[] { "更换打印机 · 订单 C1", "更换打印机" }, st.Dialogs.Where(t => t.StartsWith("更换")));
                Station.Pump(() => c1.Status == "已完成");
                // Only one sheet is printed on Photo-B and none on Photo-A.
                Assert.Equal(1, PrintEngine.TestPrintCount("Photo-B"));   // 3、4 两张拼一张相纸
                Assert.Equal(0, PrintEngine.TestPrintCount("Photo-A"));
                Assert.Null(c1.Problem);
                Assert.Equal("Photo-B", c1.PrinterName);

                // 还原暂停单：页全部回到就绪，打印机待分配，锁「待处理」，筛选切回「全部」让它看得见
                Filter(st, "暂停打印");
                st.Select(c2);
                st.Click("btnRestore");
                Assert.Equal("还原订单", st.Dialogs.Last());
                Assert.All(c2.Pages, p => Assert.Equal("就绪", p.Status));
                Assert.Equal("就绪", c2.Status);
                Assert.Null(c2.PrinterName);
                // A restored order has no printer and is locked as pending, and its card shows the
                // pending text.
                Assert.True(c2.PendingLocked);
                Assert.Equal("全部", st.Get<string>("_statusFilter"));
                Assert.Contains("C2", Visible(st));
                Assert.Equal("待处理", Card(st, c2).Controls["status"].Text);

                // For a ready order the change dialog appears, but no forced printer is set.
                st.Click("btnChangePrinter");                           // 就绪单不能换机
                Assert.Equal("更换打印机", st.Dialogs.Last());
                Assert.Null(c2.ForcedPrinterName);
            }
        }

        [Fact]
        public void FinishedOrderIsArchivedUnderTheSetRootAndTurnedPhotosBackedUp()
        {
            string arch = TestEnv.NewDir("archive");
            // The archive root is given with a trailing slash and space. Finished orders must
            // still land directly under arch.
            using (var st = new Station(c => c.ArchiveFolder = arch + "/ ", "3寸=A1:3"))
            {
                OrderInfo o = st.Order("A1");
                string day = DateTime.Now.ToString("yyyy-MM-dd");
                // 新到一张竖拍的 3 寸照片：转成横向，原图备份到 监听目录\_原图备份\日期\订单目录名
                string tmp = Jpeg(Path.Combine(TestEnv.NewDir("drop"), "04.jpg"), 60, 90);
                // The file is backdated by a minute before being moved in, so the orientation
                // queue treats it as finished writing.
                File.SetLastWriteTime(tmp, DateTime.Now.AddMinutes(-1));
                File.Move(tmp, Path.Combine(o.FolderPath, "04.jpg"));
                string backup = Path.Combine(st.Root, "_原图备份", day, "3寸=A1", "04.jpg");
                // Waits for the fourth page, its backup, and the removal of the rotation's
                // temporary file.
                Station.Pump(() => o.Pages.Count == 4 && File.Exists(backup) && !File.Exists(o.FolderPath + "/04.jpg.orient.tmp"));
                using (var img = Image.FromStream(new MemoryStream(File.ReadAllBytes(o.Pages[3].FilePath))))
                    Assert.True(img.Width > img.Height);

                // 整个 5寸 订单目录带着两张横拍照片传进来：两张都转成竖向，原图都备份
                string up = TestEnv.NewDir("upload");
                foreach (string f in new[] { "01.jpg", "02.jpg" }) File.SetLastWriteTime(Jpeg(Path.Combine(up, "B1", f)), DateTime.Now.AddMinutes(-1));
                Directory.Move(Path.Combine(up, "B1"), Path.Combine(st.Root, "5寸=B1"));
                string[] backups = { Path.Combine(st.Root, "_原图备份", day, "5寸=B1", "01.jpg"), Path.Combine(st.Root, "_原图备份", day, "5寸=B1", "02.jpg") };
                // Both 90x60 photos of the 5-inch order end up 60x90, and both originals are
                // backed up.
                Station.Pump(() => st.Orders.Any(x => x.Id == "B1") && st.Order("B1").Pages.All(p => ImageTests.SizeOf(p.FilePath) == new Size(60, 90)));
                Assert.True(backups.All(File.Exists));

                st.Select(o);
                st.Click("btnPhotoPrint");
                Station.Pump(() => o.Status == "已完成");
                Assert.Equal(new[] { "照片打印确认" }, st.Dialogs);
                string dest = Path.Combine(arch, day, "3寸=A1");
                // The archive holds all four files under the date folder, named after the order
                // folder. Pages now point there, and the source folder is gone.
                Assert.Equal(new[] { "01.jpg", "02.jpg", "03.jpg", "04.jpg" }, Directory.GetFiles(dest).Select(Path.GetFileName).OrderBy(x => x));
                Assert.All(o.Pages, p => Assert.StartsWith(dest, p.FilePath));
                Assert.False(Directory.Exists(o.FolderPath));
                Assert.True(o.FolderRemovedByArchive);
            }
        }

        [Fact]
        public void OrderFolderRules()
        {
            string root = TestEnv.NewDir("layout");
            // Layouts cover: size and laminate before =id, an id in a size folder, laminate before
            // the size in a parent folder, a folder that is not a size, a nested folder, and a
            // plain number.
            foreach (string d in new[] { "6寸塑封=L1", "6寸/L2", "塑封6寸/L3", "杂项/L4", "6寸/L2/深层", "1024" })
                Directory.CreateDirectory(Path.Combine(root, d));
            Func<bool, string[]> list = g => OrderFolders.EnumerateOrderFolders(root, g).Select(p => p.Substring(root.Length + 1)).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            // Without grouping, only the size=id folder counts as an order.
            Assert.Equal(new[] { "6寸塑封=L1" }, list(false));
            // With grouping, folders one level inside a size folder also count, including one
            // whose parent has the laminate word before the size. The other folders do not count.
            Assert.Equal(new[] { "6寸/L2", "6寸塑封=L1", "塑封6寸/L3" }, list(true));
            // Trailing separators on both the folder and the root are accepted.
            foreach (string d in list(true)) Assert.True(OrderFolders.IsOrderFolder(Path.Combine(root, d) + "/", root + "/", true), d);
            Assert.False(OrderFolders.IsOrderFolder(Path.Combine(root, "6寸/L2/深层"), root, true));
            Assert.False(OrderFolders.IsOrderFolder(Path.Combine(root, "6寸/L2"), root, false));

            string l3 = Path.Combine(root, "塑封6寸/L3");
            Assert.Equal("6寸", OrderFolders.ResolveSize(l3, true));
            Assert.True(OrderFolders.IsLaminate(l3, true));
            // The laminate flag comes from the parent folder only in grouped mode.
            Assert.False(OrderFolders.IsLaminate(l3, false));
            Assert.Equal("6寸", OrderFolders.ResolveSize(Path.Combine(root, "6寸塑封=L1"), false));
            // For a folder inside a size folder, the display name joins size and id with =. A
            // size=id folder keeps its own name.
            Assert.Equal("6寸=L2", OrderFolders.DisplayName(Path.Combine(root, "6寸/L2"), "6寸", "L2"));
            Assert.Equal("6寸塑封=L1", OrderFolders.DisplayName(Path.Combine(root, "6寸塑封=L1"), "6寸", "L1"));
        }
    }
}
