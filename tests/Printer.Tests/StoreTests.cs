/*
 * xUnit tests for the app's on-disk stores (page results, the reprint log, order state, day-file
 * print history) and its size and sort helpers, run in scratch folders from TestEnv. Order writes
 * a real folder with one-byte photos. Restart nulls a store's static _cache by reflection, so the
 * next call rereads disk. Reload rebuilds the order with bare pages and runs both restores on it.
 * InHistory points PrintHistoryStore at a scratch folder and puts back KeepDays and the default
 * folder in finally. All these stores keep static state, so the tests depend on the assembly-wide
 * switch in TestEnv that turns off parallel runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Xunit;

namespace Printer.Tests
{
    /// <summary>各存储的规则（页状态、补打日志、订单状态、按天的打印历史）和尺寸 / 排序规则。</summary>
    public class StoreTests
    {
        /// <summary>丢掉存储的内存缓存，下次用时从磁盘重读，等于程序重启。</summary>
        static void Restart(Type store) { store.GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null); }

        /// <summary>root 下的订单目录，每个状态一张照片（01.jpg、02.jpg …）。</summary>
        static OrderInfo Order(string root, string name, params string[] statuses)
        {
            // The folder name carries a size before the "=" (for example "5寸=ST1"), which is the
            // form the size parsers and IsScannedTopFolder below read.
            var o = new OrderInfo { Id = name, FolderPath = Path.Combine(root, name) };
            Directory.CreateDirectory(o.FolderPath);
            foreach (string s in statuses)
            {
                // Count is read before Add, so the first page is 01.jpg with Index 1, the second
                // 02.jpg with Index 2, and so on.
                string f = Path.Combine(o.FolderPath, (o.Pages.Count + 1).ToString("00") + ".jpg");
                // The content only has to exist. Prune later decides whether an order is live from
                // the photo files in its folder.
                File.WriteAllBytes(f, new byte[] { 1 });
                o.Pages.Add(new PhotoPage { FilePath = f, Index = o.Pages.Count + 1, Status = s });
            }
            return o;
        }

        /// <summary>重启后重新扫到的同一订单（照片都是「就绪」），按 CreateOrder 的顺序恢复页状态和订单状态。</summary>
        static OrderInfo Reload(OrderInfo o, string root)
        {
            // Only FilePath and Index are copied, so any non-default Status or order field on the
            // result must come from the stores. The original o stays untouched and can be reloaded
            // again.
            var b = new OrderInfo { Id = o.Id, FolderPath = o.FolderPath, Pages = o.Pages.Select(p => new PhotoPage { FilePath = p.FilePath, Index = p.Index }).ToList() };
            PrintRecordStore.Restore(b, root);
            OrderStateStore.Apply(b, root);
            return b;
        }

        /// <summary>
        /// Page statuses in page order, for comparing whole orders in one assert.
        /// </summary>
        static string[] Statuses(OrderInfo o) { return o.Pages.Select(p => p.Status).ToArray(); }

        [Fact]
        public void FinishedPageResultsSurviveARestartUntilRemoved()
        {
            string root = TestEnv.NewDir("rec");
            // Four pages, one per status. Only the first three are finished results, so the fourth
            // comes back as ready.
            var o = Order(root, "5寸=ST1", "打印完成", "打印失败", "已跳过", "打印中");
            PrintRecordStore.RecordPages(o, root);
            Restart(typeof(PrintRecordStore));
            Assert.Equal(new[] { "打印完成", "打印失败", "已跳过", "就绪" }, Statuses(Reload(o, root)));   // 打印中的页不算结果

            // After Remove and a reload from disk, no page keeps a recorded result.
            PrintRecordStore.Remove(o, root);
            Restart(typeof(PrintRecordStore));
            Assert.All(Reload(o, root).Pages, p => Assert.Equal("就绪", p.Status));
        }

        [Fact]
        public void ReprintLogKeepsTheEightNewestResultsOfEachPhoto()
        {
            string root = TestEnv.NewDir("log");
            var o = Order(root, "5寸=ST2", "打印完成", "打印失败", "就绪");
            // Seeds eight old failures for page 0, stamped 00:00 to 00:07. Substring(root.Length +
            // 1) also drops the path separator, which gives the path relative to root.
            var seeded = ReprintLogStore.Load();
            for (int i = 0; i < 8; i++)
                seeded.Records.Add(new ReprintLogRecord { Key = "5寸=ST2", RelPath = o.Pages[0].FilePath.Substring(root.Length + 1), Time = "2000-01-01 00:0" + i, Printer = "旧", Result = "失败" });
            ReprintLogStore.Save(seeded);
            Restart(typeof(ReprintLogStore));

            // A whitespace printer name is recorded as "未知打印机", as the assert on first[0] shows.
            ReprintLogStore.Add(o, o.Pages, " ", root);
            ReprintLogStore.Add(o, o.Pages, null, root);                       // 同一分钟、同一打印机、同一结果只记一次
            var first = ReprintLogStore.Recent(o, o.Pages[0], root, 100);
            // 8 seeded + 1 new = 9, so the 00:00 entry is dropped. The list is newest first, so
            // the oldest kept entry is 00:01.
            Assert.Equal(ReprintLogStore.MaxPerPhoto, first.Count);            // 第 9 条挤掉最旧的
            Assert.Equal(("未知打印机", "成功"), (first[0].Printer, first[0].Result));
            Assert.Equal("2000-01-01 00:01", first.Last().Time);
            // The failed page gets exactly one entry. The duplicate second Add did not add
            // another.
            Assert.Equal("失败", ReprintLogStore.Recent(o, o.Pages[1], root, 100).Single().Result);
            Assert.Empty(ReprintLogStore.Recent(o, o.Pages[2], root, 100));    // 没打完的照片不记

            ReprintLogStore.Remove(o, root);
            Assert.Empty(ReprintLogStore.Recent(o, o.Pages[0], root, 100));
        }

        [Fact]
        public void OrderStateComesBackAfterARestart()
        {
            // 不给监听目录：记录按完整路径存，别的测试里主窗口延时跑的 Prune 也认得它
            string root = TestEnv.NewDir("state");
            // Five pages: three done, the fourth printing. This is where the "page 4 of 5 (3
            // printed)" text in the restored problem comes from.
            var cut = Order(root, "5寸=ST3", "打印完成", "打印完成", "打印完成", "打印中", "就绪");
            var ended = Order(root, "5寸=ST4", "打印完成", "打印完成");
            var paused = Order(root, "5寸=ST5", "就绪");
            var failed = Order(root, "5寸=ST6", "打印失败");
            var waiting = Order(root, "5寸=ST7", "就绪");
            // Both orders are mid-print. ended has every page done, so it restores with a
            // different message from cut.
            cut.Status = ended.Status = "打印中";
            cut.Remark = "加急"; cut.ForcedPrinterName = "Photo-B"; cut.Priority = 2;
            paused.Status = "已暂停"; paused.Problem = "旧问题";
            failed.Status = "失败"; failed.Problem = "卡纸";
            var all = new[] { cut, ended, paused, failed, waiting };
            foreach (var o in all) PrintRecordStore.RecordPages(o, null);
            // The predicate marks only waiting as pending. After reload that is the one order that
            // comes back locked.
            OrderStateStore.RecordAll(all, null, o => o == waiting);
            Restart(typeof(PrintRecordStore));
            Restart(typeof(OrderStateStore));

            var c = Reload(cut, null);
            Assert.Equal("失败", c.Status);                                    // 打印中被打断：要人工确认
            Assert.StartsWith("软件异常关闭：打印中断在第 4 张 / 共 5 张（已出片 3 张）", c.Problem);
            Assert.Equal(("加急", "Photo-B", 2), (c.Remark, c.ForcedPrinterName, c.Priority));
            Assert.Contains("照片已全部出片（共 2 张），但收尾未完成", Reload(ended, null).Problem);
            var p = Reload(paused, null);
            // A paused order keeps its status, but the stale problem text is cleared.
            Assert.Equal(("已暂停", null), (p.Status, p.Problem));
            var f = Reload(failed, null);
            Assert.Equal(("失败", "卡纸"), (f.Status, f.Problem));
            var w = Reload(waiting, null);
            Assert.Equal(("就绪", true), (w.Status, w.PendingLocked));            // 待定的单重新锁 30 秒
            // The window from 20 to 31 seconds leaves room for a slow test run around the
            // 30-second relock.
            Assert.InRange(w.PendingLockUntil, DateTime.Now.AddSeconds(20), DateTime.Now.AddSeconds(31));
        }

        [Fact]
        public void PruneDropsTheStateOfOrdersWithoutTheirFolderOrPhotos()
        {
            string root = TestEnv.NewDir("prune");
            var gone = Order(root, "5寸=ST8", "就绪");
            var empty = Order(root, "5寸=ST9");
            // No pages are created here. Its only photo is written by hand below with an
            // upper-case extension.
            var live = Order(root, "5寸=ST10");
            // A non-photo file plus a photo inside a subfolder: the folder is not empty, but it
            // still counts as having no photos.
            File.WriteAllText(Path.Combine(empty.FolderPath, "说明.txt"), "");
            Directory.CreateDirectory(Path.Combine(empty.FolderPath, "子目录"));
            File.WriteAllBytes(Path.Combine(empty.FolderPath, "子目录", "01.jpg"), new byte[] { 1 });   // 只看订单目录自己的文件
            // An upper-case ".JPG" still counts as a photo, so the extension is matched regardless
            // of case.
            File.WriteAllBytes(Path.Combine(live.FolderPath, "01.JPG"), new byte[] { 1 });
            foreach (var o in new[] { gone, empty, live }) { o.Remark = "r"; OrderStateStore.Record(o, null); }
            // The folder is deleted only after its state is recorded, so Prune sees a record whose
            // folder no longer exists.
            Directory.Delete(gone.FolderPath, true);

            OrderStateStore.Prune(root);
            Restart(typeof(OrderStateStore));
            // Both gone and empty lose their recorded Remark. Only live keeps "r".
            Assert.Equal(new string[] { null, null, "r" }, new[] { gone, empty, live }.Select(o => Reload(o, null).Remark));
        }

        // ---- 打印历史：每天一个文件 ----

        static readonly XmlSerializer HistoryXml = new XmlSerializer(typeof(PrintHistoryStore));

        static PrintHistoryRecord Rec(string orderId, DateTime start)
        {
            // A fresh 32-hex-digit Id, with LastUpdate equal to StartTime, in the open "打印中" state
            // that CloseAbandoned looks for.
            return new PrintHistoryRecord { Id = Guid.NewGuid().ToString("N"), OrderId = orderId, StartTime = start, LastUpdate = start, Status = "打印中" };
        }

        static void WriteXml(string path, params PrintHistoryRecord[] recs)
        {
            // Serializes a whole PrintHistoryStore, the same root type OnDisk reads back, so these
            // files look like ones the store wrote itself.
            using (var fs = File.Create(path)) HistoryXml.Serialize(fs, new PrintHistoryStore { Records = recs.ToList() });
        }

        static void WriteDay(string dir, DateTime day, params PrintHistoryRecord[] recs)
        {
            // InvariantCulture keeps the name in Gregorian yyyy-MM-dd whatever the machine's
            // culture is. Names in this pattern are the files that PruneNow treats as day files.
            WriteXml(Path.Combine(dir, "printhistory-" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".xml"), recs);
        }

        static List<PrintHistoryRecord> OnDisk(DateTime day)
        {
            // Reads the file itself rather than going through the store, so each assert checks
            // what was persisted, not what is cached.
            using (var fs = File.OpenRead(PrintHistoryStore.PathFor(day))) return ((PrintHistoryStore)HistoryXml.Deserialize(fs)).Records;
        }

        /// <summary>历史目录指向 dir（像改了设置后重启），做完清空它再指回默认目录，不把记录带回默认目录。</summary>
        static void InHistory(string dir, Action body)
        {
            // Tests change KeepDays, so the old value is saved here and put back in finally.
            int keep = PrintHistoryStore.KeepDays;
            PrintHistoryStore.Configure(dir);
            try { body(); }
            finally
            {
                PrintHistoryStore.KeepDays = keep;
                PrintHistoryStore.ClearAll();
                PrintHistoryStore.Configure(null);
            }
        }

        [Fact]
        public void AHistoryRecordIsOnDiskFromItsStartAndItsEndIsFinal()
        {
            string dir = TestEnv.NewDir("hist");
            // A record is put in today's file before the store is pointed at the folder, so the
            // store has not loaded it yet.
            WriteDay(dir, DateTime.Today, Rec("ST-EARLY", DateTime.Today));
            InHistory(dir, () =>
            {
                var o = Order(dir, "5寸=ST11", "就绪", "就绪");
                string id;
                // While this handle is held with FileShare.None, nothing else can open today's
                // file. The later asserts require that ST-EARLY still survives and that the record
                // from Begin reaches disk anyway.
                using (File.Open(PrintHistoryStore.PathFor(DateTime.Today), FileMode.Open, FileAccess.Read, FileShare.None))
                    id = PrintHistoryStore.Begin(o, "Photo-A", "", 2);              // 当天的文件这会儿被锁着，读不了
                string id2 = PrintHistoryStore.Begin(o, "Photo-B", "二号机", 1);    // 紧接着的一条也不等防抖
                Assert.Contains(OnDisk(DateTime.Today), x => x.OrderId == "ST-EARLY");   // 没读到的早先记录没被盖掉
                var r = OnDisk(DateTime.Today).Single(x => x.Id == id);            // 崩溃后 CloseAbandoned 才找得到
                Assert.Equal(("打印中", "Photo-A", 2), (r.Status, r.MachineName, r.OrderTotalPages));
                Assert.Equal("二号机", OnDisk(DateTime.Today).Single(x => x.Id == id2).MachineName);

                // The whitespace arguments end up as no Problem, and the status becomes "打印结束"
                // with 2 printed and 0 failed.
                PrintHistoryStore.End(id, " ", 2, 0, " ");
                PrintHistoryStore.Update(id, 1, 1);                                // 收尾后的计数不再改记录
                r = OnDisk(DateTime.Today).Single(x => x.Id == id);
                Assert.Equal(("打印结束", 2, 0, null), (r.Status, r.PrintedPages, r.FailedPages, r.Problem));
                // The store's own Query agrees with disk on the final counts, so the Update after
                // End did not reach the cache either.
                r = PrintHistoryStore.Query("5寸=ST11", null, 0).Single(x => x.Id == id);
                Assert.Equal((2, 0), (r.PrintedPages, r.FailedPages));
            });
        }

        [Fact]
        public void PruneNowDeletesDayFilesOlderThanKeepDays()
        {
            string dir = TestEnv.NewDir("keep");
            // old is 31 days back and edge exactly 30. With KeepDays = 30, only old is deleted, so
            // the 30-day boundary is kept.
            DateTime old = DateTime.Today.AddDays(-31), edge = DateTime.Today.AddDays(-30);
            WriteDay(dir, old, Rec("ST-OLD", old));
            WriteDay(dir, edge, Rec("ST-EDGE", edge));
            // The date in this name is not zero-padded, so it does not match the day-file pattern
            // and must survive pruning.
            File.WriteAllText(Path.Combine(dir, "printhistory-2000-1-1.xml"), "");   // 不是日期文件名：不管
            InHistory(dir, () =>
            {
                // "ST-" finds both seeded records, ST-OLD and ST-EDGE.
                Assert.Equal(2, PrintHistoryStore.Query("ST-", null, 0).Count);
                PrintHistoryStore.KeepDays = 0;                                     // 0 = 不清理
                PrintHistoryStore.PruneNow();
                Assert.True(File.Exists(PrintHistoryStore.PathFor(old)));

                PrintHistoryStore.KeepDays = 30;
                PrintHistoryStore.PruneNow();
                // The old file is gone after the second PruneNow, even though the first pass with
                // KeepDays = 0 left it alone.
                Assert.False(File.Exists(PrintHistoryStore.PathFor(old)));
                Assert.True(File.Exists(Path.Combine(dir, "printhistory-2000-1-1.xml")));
                Assert.Equal(new[] { "ST-EDGE" }, PrintHistoryStore.Query("ST-", null, 0).Select(r => r.OrderId));   // 缓存里的那天也丢掉
            });
        }

        [Fact]
        public void ConfigureSplitsTheLegacyFileIntoDayFiles()
        {
            string dir = TestEnv.NewDir("legacy");
            // 目录用不了（这里是个文件）：退回默认目录并说明原因
            string file = Path.Combine(dir, "不是目录");
            File.WriteAllText(file, "");
            // A path below a regular file can never be created as a folder, which forces the
            // fallback.
            PrintHistoryStore.Configure(Path.Combine(file, "历史"));
            Assert.Equal(PrintHistoryStore.DefaultFolder, PrintHistoryStore.CurrentFolder);
            Assert.Contains("已临时退回", PrintHistoryStore.LastConfigureWarning);

            // 09:00 three days ago and 23:00 two days ago fall on two separate days, so the legacy
            // file splits into two day files.
            DateTime d1 = DateTime.Today.AddDays(-3).AddHours(9), d2 = DateTime.Today.AddDays(-2).AddHours(23);
            var dup = Rec("ST-L1", d1);
            var noId = Rec("ST-L2", d1);
            // A record without an Id must be given one during migration (checked on day1[1]).
            noId.Id = null;
            WriteDay(dir, d1, dup);                                                // 这一天的文件里已有同一条
            // The legacy single file holds three records, one of them a copy of what d1's day file
            // already has.
            WriteXml(Path.Combine(dir, "printhistory.xml"), dup, noId, Rec("ST-L3", d2));
            InHistory(dir, () =>
            {
                // All three legacy records are counted as migrated, including the duplicate,
                // across two days.
                Assert.Equal((3, 2), (PrintHistoryStore.LastMigratedRecords, PrintHistoryStore.LastMigratedDays));
                var day1 = OnDisk(d1).OrderBy(r => r.OrderId).ToList();
                // d1 ends with two records, not three, so the duplicate was not written twice.
                Assert.Equal(new[] { "ST-L1", "ST-L2" }, day1.Select(r => r.OrderId));
                Assert.False(string.IsNullOrEmpty(day1[1].Id));
                Assert.Equal("ST-L3", OnDisk(d2).Single().OrderId);
                Assert.False(File.Exists(Path.Combine(dir, "printhistory.xml")));
                // The legacy file is renamed with a .bak suffix, not deleted.
                Assert.True(File.Exists(Path.Combine(dir, "printhistory.xml.bak")));
            });
        }

        [Fact]
        public void CloseAbandonedEndsLastWeeksOpenRecordsAtTheirLastUpdate()
        {
            string dir = TestEnv.NewDir("abandon");
            // y is yesterday at 22:00, inside the last week. old is eight days back, outside it.
            DateTime y = DateTime.Today.AddDays(-1).AddHours(22), old = DateTime.Today.AddDays(-8);
            var open = Rec("ST-A1", y);
            // The last update, seven minutes after the start, becomes the end time when the record
            // is closed.
            open.LastUpdate = y.AddMinutes(7);
            var told = Rec("ST-A2", y);
            // A record that already has a problem keeps it when closed; only its status changes.
            told.Problem = "卡纸";
            WriteDay(dir, y, open, told);
            WriteDay(dir, old, Rec("ST-A3", old));
            InHistory(dir, () =>
            {
                PrintHistoryStore.CloseAbandoned();
                var r = OnDisk(y).ToDictionary(x => x.OrderId);
                Assert.Equal(("已中断", y.AddMinutes(7), "程序异常退出，本次打印未正常收尾"), (r["ST-A1"].Status, r["ST-A1"].EndTime, r["ST-A1"].Problem));
                Assert.Equal(("已中断", "卡纸"), (r["ST-A2"].Status, r["ST-A2"].Problem));
                Assert.Equal("打印中", OnDisk(old).Single().Status);                  // 一周以前的不动
                Assert.Equal(new[] { "ST-A1" }, PrintHistoryStore.QueryRange(y.AddMinutes(5), DateTime.Now, "ST-A", 0).Select(x => x.OrderId));   // 区间开始前就结束的不算
            });
        }

        // ---- 尺寸、订单目录、排序 ----

        [Fact]
        public void SizeIsReadFromTheFolderNameBeforeTheEqualsSign()
        {
            string s;
            // Whitespace is trimmed and the size is matched regardless of case, so " 塑封a4 " yields
            // "A4". "1024=5寸" fails because the text before "=" is "1024".
            Assert.True(SizeProfiles.TryParseKnownSize(" 塑封a4 =1024", out s));
            Assert.Equal("A4", s);
            Assert.False(SizeProfiles.TryParseKnownSize("1024=5寸", out s));
            // An unknown name before "=" is returned unchanged, not rejected.
            Assert.Equal("杂项", SizeProfiles.ParseSizeFromFolder("杂项=6寸"));
            // " 3寸" maps to the "5寸" printer paper, while "9寸" has no printer size and gives an
            // empty string.
            Assert.Equal(new[] { "5寸", "A4", "" }, new[] { " 3寸", "a4", "9寸" }.Select(SizeProfiles.NormalizePrinterSize));
            Assert.Equal(new[] { true, false, true, false }, new[] { ("1024=x", false), ("5寸", false), ("5寸", true), ("杂项", true) }.Select(t => OrderFolders.IsScannedTopFolder(t.Item1, t.Item2)));
        }

        [Fact]
        public void EachSizePrintsOnAPrinterPaperThatHoldsItsPhotosPerSheet()
        {
            // Checks the same invariants for every known size: it maps to a printer paper, and
            // multi-photo sizes are laid out landscape and fit on that paper.
            foreach (string s in SizeProfiles.KnownSizes)
            {
                string paper = SizeProfiles.GetPaperKey(s);
                int per = SizeProfiles.GetPhotosPerSheet(s), w, h, pw, ph;
                Assert.Contains(paper, SizeProfiles.PrinterSizes);
                Assert.Equal(paper, SizeProfiles.NormalizePrinterSize(s));
                Assert.Equal(per > 1, SizeProfiles.IsSheetLayout(s));
                Assert.Equal(per > 1, SizeProfiles.PhotoIsLandscape(s));
                string extra = SizeProfiles.GetExtraOrderSize(paper);             // 这台纸还能接的小尺寸订单
                Assert.True(extra == null || SizeProfiles.GetPaperKey(extra) == paper, s);
                if (per == 1) { Assert.Equal(s, paper); continue; }
                Assert.Equal(s, extra);
                Assert.True(SizeProfiles.TryGetPaperMillimeters(s, out w, out h));
                Assert.True(SizeProfiles.TryGetPaperMillimeters(paper, out pw, out ph));
                // Photos are turned sideways and stacked along the paper's long side. For example,
                // per = 2 needs 2·w ≤ paper height and h ≤ paper width.
                Assert.True(per * w <= ph && h <= pw, s);                          // 横放后叠起来装得下
            }
            var six = SizeProfiles.GetPaperSize("6寸");
            Assert.Equal((401, 598), (six.Width, six.Height));                     // 百分之一英寸
            // An unknown size has no paper size at all.
            Assert.Null(SizeProfiles.GetPaperSize("9寸"));
        }

        [Fact]
        public void PhotosSortByTheirFileNameAloneWithNumbersByValue()
        {
            // Only the file name is compared, not the folder. Case is ignored, and runs of digits
            // compare by value, so 2 < 10 and "IMG2a" < "img10".
            Assert.Equal(new[] { "b/1.jpg", "a/2.jpg", "c/10.JPG", "d/IMG2a.jpg", "e/img10.jpg" },
                NaturalNameComparer.SortFiles(new[] { "e/img10.jpg", "c/10.JPG", "a/2.jpg", "d/IMG2a.jpg", "b/1.jpg" }));
            // A null input gives an empty list, not an exception.
            Assert.Empty(NaturalNameComparer.SortFiles(null));
        }
    }
}
