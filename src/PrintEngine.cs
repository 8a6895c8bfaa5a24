/*
 * Core print engine shared by several printer threads at once. PrintOrder splits an order's photos
 * into sheets, waits for the printer queue to empty, then for each sheet waits at the jump gate,
 * checks pause flags, sends one silent PrintDocument job (or a simulated one in test mode),
 * updates photo statuses and history, and stops at the first failing sheet. Results are gathered
 * in an Outcome and copied into thread-static fields only at the end, because UI callbacks can run
 * nested prints on the same thread. Shared state — cancel flags, per-order run counts, per-printer
 * phases, the queue-count cache and test counters — sits in static collections guarded by locks or
 * concurrent dictionaries, and PrintingLock serialises every System.Drawing.Printing call.
 * PrintLabelAuto prints a sorting label on a shared label printer, one order at a time, before
 * that order's photos.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Printer
{
    /// <summary>打印引擎：日志、取消标记、按订单逐张出纸、分拣标签、缩略图与方向处理。</summary>
    public static partial class PrintEngine
    {
        /// <summary>
        /// Serialises appends so lines from different printer threads never interleave inside one
        /// file.
        /// </summary>
        static readonly object _logLock = new object();

        /// <summary>日志目录：%APPDATA%\PhotoPrinter\logs。</summary>
        public static string LogFolder { get { return Path.Combine(PrintHistoryStore.DefaultFolder, "logs"); } }

        /// <summary>今天的日志文件 print-yyyy-MM-dd.log（每次取都按当天日期）。</summary>
        public static string CurrentLogPath { get { return Path.Combine(LogFolder, "print-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"); } }

        /// <summary>追加一行日志（任何线程可调，从不抛出）。</summary>
        public static void LogLine(string text)
        {
            try
            {
                // A null message is logged as an empty text after the timestamp.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + (text ?? "") + Environment.NewLine;
                lock (_logLock)
                {
                    // The folder is recreated if missing, and the path is recomputed per call, so
                    // lines written after midnight go to the next day's file.
                    Directory.CreateDirectory(LogFolder);
                    // FileShare.ReadWrite lets the log be opened by a viewer while it is being
                    // appended to.
                    using (var fs = new FileStream(CurrentLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        // UTF-8 without a byte order mark, so appends never insert a BOM in the
                        // middle of the file.
                        byte[] b = new UTF8Encoding(false).GetBytes(line);
                        fs.Write(b, 0, b.Length);
                    }
                }
            }
            catch { }
        }

        // ==================== 每线程的结果（调用后在同一线程上立刻读取） ====================
        // 几台打印机各在自己的线程上同时打印，所以结果按线程分开保存。
        [ThreadStatic] static string _lastError;
        [ThreadStatic] static bool _wasAborted;
        [ThreadStatic] static bool _nothingSent;
        [ThreadStatic] static bool _wasReplaced;

        /// <summary>本线程上一次 PrintOrder / PrintLabelAuto 的出错说明（没出错为 null）。</summary>
        public static string LastError { get { return _lastError; } }
        /// <summary>本线程上一次 PrintOrder 因暂停 / 取消而停在两张相纸之间。</summary>
        public static bool WasAborted { get { return _wasAborted; } }
        /// <summary>本线程上一次 PrintOrder 一张都没有发出去（打印机队列一直不空）。</summary>
        public static bool NothingSent { get { return _nothingSent; } }
        /// <summary>本线程上一次 PrintOrder 结束时，同一订单已开了更新的一趟（如强制复位后 ▶ 续打）：订单由那一趟收尾。</summary>
        public static bool WasReplaced { get { return _wasReplaced; } }

        // ==================== 取消标记 ====================
        static volatile bool _cancelAll;
        /// <summary>
        /// Used as a set of paused orders; only the keys matter and the value is always 0.
        /// </summary>
        static readonly ConcurrentDictionary<OrderInfo, byte> _cancelledOrders = new ConcurrentDictionary<OrderInfo, byte>();

        /// <summary>全局暂停：所有正在打印的订单打完手上这张相纸后停下。</summary>
        public static void RequestCancel() { _cancelAll = true; }
        /// <summary>只清全局标记，单个订单的暂停标记保留。</summary>
        public static void ResetCancel() { _cancelAll = false; }
        /// <summary>
        /// Reports only the global flag; per-order pauses are checked through IsOrderCancelled.
        /// </summary>
        public static bool IsCancelRequested() { return _cancelAll; }

        // 每个订单开过几趟 PrintOrder、最近一次暂停时开到第几趟：暂停时已在打的那一趟，之后即使标记被清掉、
        // 又为续打开了新的一趟，也要停下；只撤回暂停而没有开新的一趟时照常打完。
        static readonly ConcurrentDictionary<OrderInfo, int> _runCounts = new ConcurrentDictionary<OrderInfo, int>();
        /// <summary>
        /// _runCounts grows by one for every PrintOrderCore entry and is never reset; _pausedRuns
        /// keeps the run count that was current when the order was last paused.
        /// </summary>
        static readonly ConcurrentDictionary<OrderInfo, int> _pausedRuns = new ConcurrentDictionary<OrderInfo, int>();

        /// <summary>暂停一个订单：打完当前这张相纸后停下。</summary>
        public static void RequestCancelOrder(OrderInfo o) { if (o != null) { _pausedRuns[o] = CountOf(_runCounts, o); _cancelledOrders[o] = 0; } }
        /// <summary>
        /// Only the pause flag is removed; the _pausedRuns entry stays, so a run that was already
        /// printing at pause time can still be stopped by Cancelled.
        /// </summary>
        public static void ClearCancelOrder(OrderInfo o) { byte b; if (o != null) _cancelledOrders.TryRemove(o, out b); }
        public static bool IsOrderCancelled(OrderInfo o) { return o != null && _cancelledOrders.ContainsKey(o); }

        /// <summary>
        /// A null order or an order with no entry counts as 0.
        /// </summary>
        static int CountOf(ConcurrentDictionary<OrderInfo, int> counts, OrderInfo o) { int n; return o != null && counts.TryGetValue(o, out n) ? n : 0; }

        /// <summary>run：PrintOrder 的第几趟（0 = 不是 PrintOrder）。</summary>
        static bool Cancelled(OrderInfo o, int run = 0)
        {
            // Example: paused during run 2, so _pausedRuns=2; the pause is cleared and a resume
            // starts run 3. Run 2 sees 2>=2 and 3>2 and stops, while run 3 sees 2>=3 false and
            // goes on; without run 3 the count stays 2 and run 2 finishes. run=0 (labels) skips
            // this check.
            return _cancelAll || IsOrderCancelled(o) || (run > 0 && CountOf(_pausedRuns, o) >= run && CountOf(_runCounts, o) > run);
        }

        // ==================== 测试模式（虚拟出片） ====================
        // 与 MainForm 的提示一致：每 10 张相纸模拟 1 次出片失败，每 15 张模拟 1 次驱动异常。
        internal const int TestFailEvery = 10;
        /// <summary>
        /// Counts are per printer: sheets 10, 20, 30 fail and 15, 45 become driver errors; 30 is a
        /// failure because the failure test runs first.
        /// </summary>
        internal const int TestDriverErrorEvery = 15;
        static volatile bool _testMode;
        /// <summary>
        /// Printer names match case-insensitively; every access takes lock(_testCounts).
        /// </summary>
        static readonly Dictionary<string, int> _testCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>测试模式：不提交作业、不出纸，其余流程照常。</summary>
        public static bool TestMode { get { return _testMode; } set { _testMode = value; } }

        /// <summary>这台打印机在测试模式下已虚拟打印的相纸张数。</summary>
        public static int TestPrintCount(string printer)
        {
            // A null printer or one never used in test mode gives 0.
            lock (_testCounts) { int n; return printer != null && _testCounts.TryGetValue(printer, out n) ? n : 0; }
        }

        public static void ResetTestCounters() { lock (_testCounts) _testCounts.Clear(); }

        // ==================== UI 线程、插队门闸 ====================
        static int _uiThreadId;
        /// <summary>
        /// Holds the class-initialisation time until CaptureUiThread resets it; OrphanJobs compares
        /// job submission times against it.
        /// </summary>
        static DateTime _sessionStart = DateTime.Now;
        static volatile bool _suppressJumpGate;

        /// <summary>记下 UI 线程和这次启动的时刻（主窗口构造时调用）：UI 线程上等待时照常处理消息；早于此刻的本软件作业算上次遗留。</summary>
        public static void CaptureUiThread()
        {
            // A thread ID of 0 means not captured yet, so OnUiThread stays false until this runs.
            _uiThreadId = Thread.CurrentThread.ManagedThreadId;
            _sessionStart = DateTime.Now;
        }

        static bool OnUiThread { get { return _uiThreadId != 0 && Thread.CurrentThread.ManagedThreadId == _uiThreadId; } }

        /// <summary>每张相纸前询问：返回 true 时打印线程原地等待（插队任务占着这台机器）。</summary>
        public static Func<string, bool> JumpGate { get; set; }

        /// <summary>插队任务自己（UI 线程上）打印时不被门闸拦住；停在门闸前的工作线程继续等。</summary>
        public static bool SuppressJumpGate { get { return _suppressJumpGate; } set { _suppressJumpGate = value; } }

        /// <summary>
        /// Returns false when suppressed on the UI thread, when no gate is set, or when the gate
        /// throws, so a failing callback lets printing go on.
        /// </summary>
        static bool GateHolds(string printer)
        {
            if (_suppressJumpGate && OnUiThread) return false;
            // Copied to a local so a concurrent reset of JumpGate cannot null it between the check
            // and the call.
            Func<string, bool> gate = JumpGate;
            try { return gate != null && gate(printer); }
            catch { return false; }
        }

        /// <summary>等待 ms 毫秒；在 UI 线程上边等边处理消息，界面不卡。</summary>
        static void Nap(int ms)
        {
            // Worker threads just sleep; only the UI thread pumps messages.
            if (!OnUiThread) { Thread.Sleep(ms); return; }
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            // Messages are pumped about every 20 ms and at least once even for ms <= 0; the
            // handlers run here may start other prints on this thread, which is why results are
            // written back last.
            do { Application.DoEvents(); Thread.Sleep(20); } while (DateTime.Now < until);
        }

        // ==================== 打印线程阶段（卡死检测用） ====================
        sealed class Phase { public string Text; public DateTime Since; public DateTime Progress; }
        /// <summary>
        /// Text is the current stage, Since when that stage began, Progress the last progress mark;
        /// keyed by printer name case-insensitively and guarded by lock(_phases).
        /// </summary>
        static readonly Dictionary<string, Phase> _phases = new Dictionary<string, Phase>(StringComparer.OrdinalIgnoreCase);

        static void SetPhase(string printer, string text, bool progress = false)
        {
            if (string.IsNullOrEmpty(printer)) return;
            lock (_phases)
            {
                Phase p;
                DateTime now = DateTime.Now;
                if (!_phases.TryGetValue(printer, out p)) { p = new Phase { Since = now, Progress = now }; _phases[printer] = p; }
                // Since resets only when the text changes, so repeated calls with the same text
                // keep adding to time-in-phase, while progress=true refreshes Progress alone.
                if (p.Text != text) { p.Text = text; p.Since = now; }
                if (progress) p.Progress = now;
            }
        }

        /// <summary>这台打印机的打印线程停在哪个阶段；空闲时返回 ""。</summary>
        public static string PhaseOf(string printer, out int secondsInPhase, out int secondsSinceProgress)
        {
            secondsInPhase = 0;
            secondsSinceProgress = 0;
            if (string.IsNullOrEmpty(printer)) return "";
            lock (_phases)
            {
                Phase p;
                // An unknown printer or a cleared stage reports idle with both counters at 0.
                if (!_phases.TryGetValue(printer, out p) || string.IsNullOrEmpty(p.Text)) return "";
                DateTime now = DateTime.Now;
                // Max(0, …) keeps the counters non-negative if the clock is set back.
                secondsInPhase = Math.Max(0, (int)(now - p.Since).TotalSeconds);
                secondsSinceProgress = Math.Max(0, (int)(now - p.Progress).TotalSeconds);
                return p.Text;
            }
        }

        public static void ClearPhase(string printer)
        {
            try { if (!string.IsNullOrEmpty(printer)) lock (_phases) _phases.Remove(printer); }
            catch { }
        }

        // ==================== 打印队列作业数缓存 ====================
        // 状态轮询每 2 秒交来一次各机作业数；几秒内的数直接用，过期或被作废再问 spooler。
        const int QueueCacheMs = 3000;
        /// <summary>
        /// Each entry holds the job count and the time it was published.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<int, DateTime>> _queueCache = new Dictionary<string, KeyValuePair<int, DateTime>>(StringComparer.OrdinalIgnoreCase);

        public static void PublishLiveJobCount(string printer, int count)
        {
            if (string.IsNullOrEmpty(printer)) return;
            lock (_queueCache)
            {
                // A negative count means the lookup failed, so the entry is dropped and the next
                // reader asks the spooler.
                if (count < 0) _queueCache.Remove(printer);
                else _queueCache[printer] = new KeyValuePair<int, DateTime>(count, DateTime.Now);
            }
        }

        public static void InvalidateQueueCache(string printer)
        {
            if (string.IsNullOrEmpty(printer)) return;
            lock (_queueCache) _queueCache.Remove(printer);
        }

        /// <summary>打印队列里的作业数；查不到返回 -1。</summary>
        static int QueueJobCount(string printer, bool fresh)
        {
            // fresh=true skips the cache entirely; the label path always asks for fresh counts.
            if (!fresh)
            {
                lock (_queueCache)
                {
                    KeyValuePair<int, DateTime> c;
                    // Example: a count of 2 published 1.5 s ago is returned without a spooler
                    // call; at 3 s or older it is stale.
                    if (_queueCache.TryGetValue(printer, out c) && (DateTime.Now - c.Value).TotalMilliseconds < QueueCacheMs) return c.Key;
                }
            }
            var jobs = new List<SpoolJobInfo>();
            bool ok;
            // A failed or throwing lookup yields -1, which also evicts the cache; callers test for
            // > 0, so an unreadable queue does not make them wait.
            try { ok = SpoolApi.TryGetJobs(printer, jobs); } catch { ok = false; }
            int n = ok ? jobs.Count : -1;
            PublishLiveJobCount(printer, n);
            return n;
        }

        // ==================== 本软件提交的 spooler 作业 ====================
        // 每个作业的文档名 = 标记 + 订单号，只认这台电脑派的这种作业，别的软件 / 别的电脑派的不动。
        const string JobMarker = "PhotoPrinter#";

        static bool IsOurJob(SpoolJobInfo j)
        {
            // Matches only documents starting with the marker, submitted from this machine or with
            // no machine recorded; leading backslashes and case are ignored, so "\\PC1" matches a
            // machine named pc1.
            return j != null && j.Document != null && j.Document.StartsWith(JobMarker, StringComparison.Ordinal)
                && (string.IsNullOrEmpty(j.Machine) || string.Equals(j.Machine.TrimStart('\\'), Environment.MachineName, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Valid only after IsOurJob: the order ID is everything after the marker.
        /// </summary>
        static string OrderIdOf(SpoolJobInfo j) { return j.Document.Substring(JobMarker.Length); }

        // System.Drawing.Printing 在 Mono 下整个进程共用一份状态，不能几个线程同时进：读打印机列表、提交作业一次只让一个线程。
        internal static readonly object PrintingLock = new object();

        static List<string> InstalledPrinters()
        {
            var list = new List<string>();
            // The lock is held while enumerating; on failure the error is logged and whatever was
            // collected (possibly nothing) is returned.
            try { lock (PrintingLock) foreach (string p in PrinterSettings.InstalledPrinters) list.Add(p); }
            catch (Exception ex) { LogLine("读取打印机列表失败：" + ex.Message); }
            return list;
        }

        static bool PrinterExists(string printer)
        {
            // Name match is case-insensitive; an unreadable printer list makes every printer count
            // as missing.
            return InstalledPrinters().Contains(printer, StringComparer.OrdinalIgnoreCase);
        }

        static List<SpoolJobInfo> OurJobs(string printer)
        {
            var jobs = new List<SpoolJobInfo>();
            // A failed lookup leaves the list empty, so nothing is cancelled on that printer.
            try { if (!SpoolApi.TryGetJobs(printer, jobs)) jobs.Clear(); } catch { jobs.Clear(); }
            return jobs.Where(IsOurJob).ToList();
        }

        /// <summary>
        /// Every job is attempted and logged, only successful cancels are counted, and the cache is
        /// dropped once if any job went away.
        /// </summary>
        static int CancelJobs(string printer, IEnumerable<SpoolJobInfo> jobs, string why)
        {
            int n = 0;
            foreach (SpoolJobInfo j in jobs)
            {
                bool ok;
                try { ok = SpoolApi.CancelJob(printer, j.JobId); } catch { ok = false; }
                if (ok) n++;
                LogLine("取消作业（" + why + "）：[" + printer + "] #" + j.JobId + " " + j.Document + (ok ? "" : " —— 取消失败"));
            }
            if (n > 0) InvalidateQueueCache(printer);
            return n;
        }

        public static int CancelOrderJobs(string orderId)
        {
            return CancelOrderJobs(new[] { orderId });
        }

        /// <summary>取消这些订单在各打印机队列里还没出纸的作业，返回取消的个数。</summary>
        public static int CancelOrderJobs(IEnumerable<string> orderIds)
        {
            // Null and empty IDs are dropped and matching is ordinal; with none left the spooler
            // is never queried.
            var ids = new HashSet<string>((orderIds ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)), StringComparer.Ordinal);
            if (ids.Count == 0) return 0;
            int n = 0;
            // All installed printers are scanned, since an order's jobs may sit on any of them.
            foreach (string p in InstalledPrinters())
                n += CancelJobs(p, OurJobs(p).Where(j => ids.Contains(OrderIdOf(j))), "订单删除");
            return n;
        }

        /// <summary>取消这台打印机队列里本软件提交的全部残留作业。</summary>
        public static int CancelPrinterResidualJobs(string printer)
        {
            if (string.IsNullOrEmpty(printer)) return 0;
            return CancelJobs(printer, OurJobs(printer), "清理残留");
        }

        // 上次运行留下的作业：本软件的标记、提交时间早于这次启动（spooler 给的是 UTC）。
        static List<SpoolJobInfo> OrphanJobs(string printer)
        {
            // Rounding the start down to the whole second keeps a job stamped within the same
            // second as start-up from counting as left over.
            DateTime start = _sessionStart.AddTicks(-(_sessionStart.Ticks % TimeSpan.TicksPerSecond));
            // Non-Local kinds, including Unspecified, go through ToLocalTime, which treats them as
            // UTC.
            return OurJobs(printer).Where(j => (j.Submitted.Kind == DateTimeKind.Local ? j.Submitted : j.Submitted.ToLocalTime()) < start).ToList();
        }

        public static int CountOrphanJobs(out string detail)
        {
            int n = 0;
            var lines = new List<string>();
            foreach (string p in InstalledPrinters())
            {
                List<SpoolJobInfo> jobs = OrphanJobs(p);
                if (jobs.Count == 0) continue;
                n += jobs.Count;
                // Example line: "[P1] 3 个（订单 A、B）" when three jobs belong to two distinct orders.
                lines.Add("[" + p + "] " + jobs.Count + " 个（订单 " + string.Join("、", jobs.Select(OrderIdOf).Distinct().ToArray()) + "）");
            }
            // Empty when no printer has left-over jobs.
            detail = string.Join("\r\n", lines.ToArray());
            return n;
        }

        public static int CancelOrphanJobs()
        {
            int n = 0;
            // Each printer's left-over jobs are re-read at cancel time, not taken from an earlier
            // CountOrphanJobs.
            foreach (string p in InstalledPrinters()) n += CancelJobs(p, OrphanJobs(p), "上次遗留");
            return n;
        }

        // ==================== 按订单出片 ====================
        const int MaxAttempts = 3;                 // 每张相纸最多发 3 次（重试 3 次）
        /// <summary>
        /// The limit is checked once per pass of a loop that naps about a second each time.
        /// </summary>
        const int QueueWaitMs = 90000;             // 开印前等打印队列清空的上限
        const int TestSheetMs = 250;               // 测试模式每张相纸的虚拟耗时
        const string StSkipped = "已跳过";

        /// <summary>
        /// Null callbacks are skipped and callback exceptions are logged, so a broken UI handler
        /// cannot stop a print run.
        /// </summary>
        static void Safe(Action a) { if (a != null) try { a(); } catch (Exception ex) { LogLine("界面回调异常：" + ex.Message); } }

        /// <summary>一次 PrintOrder 的结果；打印中（界面回调里）可能嵌套打印插队任务，所以最后才写回本线程的 LastError 等。</summary>
        sealed class Outcome { public string Error, HistoryId; public bool Aborted, NothingSent; public int Run; }

        /// <summary>
        /// 打印一个订单：onlyPages 为 null 时打还没打完的照片，否则只打这些照片。
        /// 一张相纸一个作业，失败重试 3 次仍失败则整单停下；暂停 / 取消在两张相纸之间生效。
        /// 全部成功返回 true；从不抛出，结果细节见 LastError / WasAborted / NothingSent。
        /// </summary>
        public static bool PrintOrder(OrderInfo o, string printerName, bool showDialog, Action<int, int> progress,
            MarginSettings margins, Action<string> status, Action pagesChanged, IList<PhotoPage> onlyPages = null,
            string printerAlias = null, bool autoMode = false)
        {
            // Results go into a local Outcome first; nested prints on this thread during callbacks
            // would otherwise overwrite the thread-static fields.
            var r = new Outcome();
            bool ok = false;
            try
            {
                // Null margins fall back to defaults and a blank alias falls back to the printer
                // name.
                ok = PrintOrderCore(o, printerName, showDialog, progress, margins ?? new MarginSettings(), status, pagesChanged,
                    onlyPages, string.IsNullOrWhiteSpace(printerAlias) ? printerName : printerAlias, autoMode, r);
            }
            catch (Exception ex)
            {
                r.Error = "打印异常：" + ex.Message;
                LogLine("订单 [" + (o == null ? "?" : o.Id) + "] " + r.Error);
                // The failure is recorded in history; an error while recording it is ignored.
                try { PrintHistoryStore.End(r.HistoryId, "失败", 0, 0, r.Error); } catch { }
            }
            finally { ClearPhase(printerName); }
            // Written on every path, including exceptions, so the values always describe this
            // call.
            _lastError = r.Error;
            _wasAborted = r.Aborted;
            _nothingSent = r.NothingSent;
            // Example: this call was run 2 and _runCounts now reads 3, so a newer run owns the
            // order. Run stays 0 for rejected input, which keeps this false.
            _wasReplaced = r.Run > 0 && CountOf(_runCounts, o) > r.Run;
            return ok;
        }

        static bool PrintOrderCore(OrderInfo o, string printer, bool showDialog, Action<int, int> progress, MarginSettings m,
            Action<string> status, Action pagesChanged, IList<PhotoPage> onlyPages, string alias, bool autoMode, Outcome r)
        {
            // Rejected before a run number is taken, so invalid calls do not bump _runCounts.
            if (o == null || o.Pages == null || string.IsNullOrEmpty(printer)) { r.Error = "订单或打印机为空"; return false; }
            // The first run of an order gets 1, each later run one more.
            int run = r.Run = _runCounts.AddOrUpdate(o, 1, (k, n) => n + 1);
            // Explicit onlyPages are used as given, minus nulls, even if already printed;
            // otherwise finished and skipped photos are left out.
            List<PhotoPage> pages = (onlyPages ?? o.Pages.Where(p => p != null && p.Status != "打印完成" && p.Status != StSkipped).ToList())
                .Where(p => p != null).ToList();
            // Nothing to print counts as success.
            if (pages.Count == 0) { Safe(() => status("订单 [" + o.Id + "] 没有需要打印的照片。")); return true; }

            // At least one photo per sheet even if the profile reports 0 or less.
            int perSheet = Math.Max(1, SizeProfiles.GetPhotosPerSheet(o.Size));
            string paperKey = SizeProfiles.GetPaperKey(o.Size);
            PaperSize paper = SizeProfiles.GetPaperSize(paperKey);
            if (paper == null) { r.Error = "订单规格「" + o.Size + "」没有对应的相纸尺寸，无法排版"; return false; }
            var sheets = new List<List<PhotoPage>>();
            // Example: 5 photos at 2 per sheet give sheets of 2, 2 and 1; the lone photo's sheet
            // leaves the second cell blank.
            for (int i = 0; i < pages.Count; i += perSheet) sheets.Add(pages.Skip(i).Take(perSheet).ToList());
            // Read once so switching test mode mid-order cannot mix real and simulated sheets.
            bool test = TestMode;

            if (Cancelled(o, run)) { r.Aborted = true; return false; }
            // The dialog is shown only on the UI thread and outside test mode; elsewhere
            // showDialog has no effect.
            if (showDialog && !test && OnUiThread)
            {
                using (var dlg = new PrintDialog { UseEXDialog = true })
                {
                    dlg.PrinterSettings.PrinterName = printer;
                    if (dlg.ShowDialog() != DialogResult.OK)
                    {
                        r.NothingSent = true;
                        r.Error = "已在打印对话框中取消";
                        Safe(() => status("订单 [" + o.Id + "] 已取消打印。"));
                        return false;
                    }
                    // Later steps use the printer picked in the dialog; alias keeps the value it
                    // had before.
                    printer = dlg.PrinterSettings.PrinterName;
                }
            }
            if (!test)
            {
                // Test mode skips both the printer check and the queue wait.
                if (!PrinterExists(printer))
                {
                    r.Error = "找不到打印机 [" + printer + "]（可能已被删除、改名或驱动异常）";
                    LogLine("订单 [" + o.Id + "] " + r.Error);
                    return false;
                }
                // 开印前等队列清空：别人的作业还没出完就插进去会混单。
                DateTime until = DateTime.Now.AddMilliseconds(QueueWaitMs);
                int queued;
                // A count of -1 ends the loop as well, so an unreadable queue does not hold up the
                // order.
                while ((queued = QueueJobCount(printer, false)) > 0)
                {
                    SetPhase(printer, "等待打印队列清空", true);
                    if (Cancelled(o, run)) { r.Aborted = true; return false; }
                    if (DateTime.Now > until)
                    {
                        r.NothingSent = true;
                        r.Error = "打印机 [" + alias + "] 队列里一直有 " + queued + " 个作业没出完，本单一张都没有发送";
                        LogLine("订单 [" + o.Id + "] " + r.Error);
                        return false;
                    }
                    Nap(1000);
                    // Dropping the cache makes the next pass ask the spooler instead of reusing
                    // the count read before the nap.
                    InvalidateQueueCache(printer);
                }
            }

            int printed = 0, failed = 0, sheetNo = 0;
            bool aborted = false;
            string unit = perSheet > 1 ? " 张相纸" : " 张";
            // The history entry starts only after every pre-check passed, so early returns leave
            // no record.
            string histId = r.HistoryId = PrintHistoryStore.Begin(o, printer, alias, pages.Count);
            LogLine((autoMode ? "自动" : "手动") + "打印：订单 [" + o.Id + "] → [" + alias + "]" + (test ? "（测试模式·虚拟出片）" : "")
                + "，" + o.Size + " → " + paperKey + " 相纸，" + pages.Count + " 张照片 / " + sheets.Count + unit
                + (perSheet > 1 ? "，留白 " + m : "") + (onlyPages != null ? "（指定照片）" : ""));

            foreach (List<PhotoPage> sheet in sheets)
            {
                sheetNo++;
                // 插队门闸：插队任务占着这台机器时原地等，期间照样响应暂停。
                while (GateHolds(printer))
                {
                    SetPhase(printer, "等待插队任务", true);
                    // A pause breaks out of the wait; the check just below then stops the order.
                    if (Cancelled(o, run)) break;
                    Nap(300);
                }
                // Pause and cancel take effect only here, between sheets.
                if (Cancelled(o, run)) { aborted = true; break; }
                // 开印后才打完的照片（另一趟卡住的那张相纸后来出了片）不再发
                if (onlyPages == null && sheet.RemoveAll(p => p.Status == "打印完成") > 0 && sheet.Count == 0) continue;

                // Marked before sending so the UI shows which photos are in flight.
                foreach (PhotoPage p in sheet) p.Status = "正在打印";
                Safe(pagesChanged);
                // Per-sheet copy of sheetNo for the lambdas below.
                int n = sheetNo;
                Safe(() => status("[" + alias + "] 订单 [" + o.Id + "] 正在打印第 " + n + " / " + sheets.Count + unit + (test ? "（测试·虚拟出片）" : "") + "…"));
                SetPhase(printer, "第 " + n + unit + "发送中", true);

                bool driverError = false;
                // SendSheet sets aborted when a pause arrives during a retry wait; TestSheet never
                // does.
                string err = test ? TestSheet(o, printer, sheet, out driverError) : SendSheet(o, printer, paper, sheet, perSheet, m, run, ref aborted);
                if (aborted)
                {
                    // An aborted sheet goes back to ready and counts neither as printed nor
                    // failed.
                    foreach (PhotoPage p in sheet) p.Status = "就绪";
                    break;
                }
                // A driver error counts as printed, yet err is non-null, so the order still stops
                // after this sheet.
                foreach (PhotoPage p in sheet) p.Status = err == null || driverError ? "打印完成" : "打印失败";
                if (err == null || driverError) printed += sheet.Count; else failed += sheet.Count;
                PrintHistoryStore.Update(histId, printed, failed);
                SetPhase(printer, "第 " + n + unit + "已发出", true);
                // Progress counts every finished photo of the order, not just this run, so a
                // resumed order can report 7 of 10.
                int done = o.Pages.Count(p => p != null && p.Status == "打印完成"), total = o.Pages.Count;
                Safe(() => progress(done, total));
                // The first failing sheet ends the order; later sheets keep their earlier
                // statuses.
                if (err != null)
                {
                    r.Error = err;
                    LogLine("订单 [" + o.Id + "] 第 " + n + unit + "失败，整单停止：" + err);
                    break;
                }
            }

            string summary;
            // Three endings: paused, failed or finished, each with its own history state.
            if (aborted)
            {
                r.Aborted = true;
                summary = "订单 [" + o.Id + "] 已暂停：本次打印 " + printed + " 张，其余照片未发送。";
                PrintHistoryStore.End(histId, "已暂停", printed, failed, "打印中暂停");
            }
            else if (r.Error != null)
            {
                summary = "订单 [" + o.Id + "] 打印结束：成功 " + printed + " 张，失败 " + failed + " 张。\r\n" + r.Error;
                PrintHistoryStore.End(histId, "失败", printed, failed, r.Error);
            }
            else
            {
                summary = "订单 [" + o.Id + "] 打印完成：共 " + printed + " 张照片" + (perSheet > 1 ? "（" + sheets.Count + unit + "）" : "") + "。";
                PrintHistoryStore.End(histId, "打印结束", printed, failed, null);
            }
            LogLine(summary.Replace("\r\n", " "));
            Safe(() => status(summary));
            // True only when the run was neither paused nor stopped by an error.
            return !aborted && r.Error == null;
        }

        /// <summary>测试模式的一张相纸：照常读图（WebP / 坏图照样失败），不提交作业，按计数模拟失败。</summary>
        static string TestSheet(OrderInfo o, string printer, List<PhotoPage> sheet, out bool driverError)
        {
            driverError = false;
            List<Image> imgs;
            // Images are loaded and dropped at once so missing, WebP or damaged files fail just as
            // in a real print.
            string err = LoadImages(sheet, out imgs);
            DisposeAll(imgs);
            if (err != null) return err;
            Nap(TestSheetMs);
            int n;
            // The per-printer counter is bumped under the lock, so concurrent test runs on one
            // printer get distinct numbers.
            lock (_testCounts) { _testCounts.TryGetValue(printer, out n); _testCounts[printer] = ++n; }
            if (n % TestFailEvery == 0) return "测试模式：模拟出片失败（[" + printer + "] 第 " + n + " 张相纸）";
            if (n % TestDriverErrorEvery == 0)
            {
                driverError = true;    // 这张已出片，但驱动报错，订单进「异常处理」
                return "测试模式：模拟驱动异常（[" + printer + "] 第 " + n + " 张相纸后），订单已停止";
            }
            return null;
        }

        /// <summary>读入一张相纸上的照片（不锁文件）；读不了返回原因。</summary>
        static string LoadImages(List<PhotoPage> sheet, out List<Image> imgs)
        {
            imgs = new List<Image>();
            foreach (PhotoPage p in sheet)
            {
                string name = Path.GetFileName(p.FilePath ?? "");
                // On each failure the images already loaded for this sheet are disposed before
                // returning.
                if (string.IsNullOrEmpty(p.FilePath) || !File.Exists(p.FilePath)) { DisposeAll(imgs); return "照片文件不存在：" + name; }
                // Checked by file header, so a WebP saved with a .jpg extension is still caught.
                if (IsWebpFile(p.FilePath))
                {
                    DisposeAll(imgs);
                    return "照片 " + name + " 扩展名是 " + Path.GetExtension(p.FilePath) + "，文件实际是 WebP 格式，打印驱动无法打印；请转成 JPG 后补打";
                }
                // The MemoryStream is not disposed here because GDI+ needs the source stream for
                // the Image's whole lifetime.
                try { imgs.Add(Image.FromStream(new MemoryStream(ReadAllShared(p.FilePath)))); }
                catch (Exception ex) { DisposeAll(imgs); return "照片无法读取：" + name + "（文件损坏或格式不支持：" + ex.Message + "）"; }
            }
            return null;
        }

        /// <summary>
        /// Dispose errors are ignored so one bad image does not stop the rest from being released.
        /// </summary>
        static void DisposeAll(List<Image> imgs) { if (imgs != null) foreach (Image i in imgs) try { i.Dispose(); } catch { } }

        /// <summary>一页一个作业，静默发出（无边距、纵向），文档名带本程序标记与订单号。</summary>
        static void PrintJob(string printer, OrderInfo o, PaperSize paper, Action<object, PrintPageEventArgs> draw)
        {
            // The whole job is built and sent inside PrintingLock, so only one thread talks to the
            // printing layer at a time.
            lock (PrintingLock)
            using (var doc = new PrintDocument())
            {
                doc.PrinterSettings.PrinterName = printer;
                doc.DocumentName = JobMarker + o.Id;
                // StandardPrintController sends the job without a progress dialog.
                doc.PrintController = new StandardPrintController();
                doc.OriginAtMargins = false;
                doc.DefaultPageSettings.PaperSize = paper;
                // Always portrait; DrawSheet and DrawPhoto handle orientation themselves.
                doc.DefaultPageSettings.Landscape = false;
                doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                // Exactly one page per job.
                doc.PrintPage += (s, e) => { draw(s, e); e.HasMorePages = false; };
                doc.Print();
            }
        }

        /// <summary>发一张相纸：一个 PrintDocument 作业，静默发出，失败重试；成功返回 null。</summary>
        static string SendSheet(OrderInfo o, string printer, PaperSize paper, List<PhotoPage> sheet, int perSheet, MarginSettings m, int run, ref bool aborted)
        {
            List<Image> imgs;
            // Read errors return at once; they are not retried.
            string err = LoadImages(sheet, out imgs);
            if (err != null) return err;
            try
            {
                // Example: attempts 1 and 2 throw, each followed by a 2 s wait; if attempt 3
                // throws too, the error from that last attempt is returned.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        PrintJob(printer, o, paper, (s, e) => DrawSheet(e.Graphics, e.PageSettings, paper, imgs, perSheet, m));
                        // The cache is dropped so the next queue check sees the job just added.
                        InvalidateQueueCache(printer);
                        return null;
                    }
                    catch (Exception ex)
                    {
                        err = ex.GetType().Name + "：" + ex.Message;
                        LogLine("订单 [" + o.Id + "] → [" + printer + "] 第 " + attempt + " 次发送失败：" + err);
                    }
                    if (attempt >= MaxAttempts) return "发送到打印机 [" + printer + "] 失败（已重试 " + MaxAttempts + " 次）：" + err;
                    SetPhase(printer, "发送失败，等待重试（第 " + (attempt + 1) + " 次）");
                    Nap(2000);
                    // A pause during the retry wait returns null with aborted set; PrintOrderCore
                    // then puts the sheet back to ready.
                    if (Cancelled(o, run)) { aborted = true; return null; }
                }
            }
            finally { DisposeAll(imgs); }
        }

        /// <summary>
        /// 排版一张相纸（单位 1/100 英寸，纵向）：单张规格无边距满幅；3寸/4寸 两张上下拼，
        /// 四边留白与两图间距按 MarginSettings（与留白设置窗口的预览一致），照片等比放进格子居中。
        /// </summary>
        static void DrawSheet(Graphics g, PageSettings ps, PaperSize paper, List<Image> imgs, int perSheet, MarginSettings m)
        {
            // Shifts the origin by the hard margins so (0,0) is the paper corner; if the values
            // cannot be read, the origin stays put.
            try { g.TranslateTransform(-ps.HardMarginX, -ps.HardMarginY); } catch { }
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Paper dimensions are in hundredths of an inch, the same unit as the page graphics
            // here.
            float w = paper.Width, h = paper.Height;
            if (perSheet <= 1)
            {
                if (imgs.Count > 0) DrawPhoto(g, imgs[0], new RectangleF(0, 0, w, h), true);
                return;
            }
            // Example: a 5 mm margin becomes 5/25.4×100 ≈ 19.7 units.
            float l = Mm(m.LeftMm), r = Mm(m.RightMm), t = Mm(m.TopMm), b = Mm(m.BottomMm), gap = Mm(m.GapMm);
            float cw = Math.Max(1, w - l - r);
            // Example: h=600, t=b=20, gap=10, two per sheet give ch=(600−40−10)/2=275, with cells
            // starting at y=20 and y=305.
            float ch = Math.Max(1, (h - t - b - gap) / perSheet);
            for (int i = 0; i < imgs.Count && i < perSheet; i++)
                DrawPhoto(g, imgs[i], new RectangleF(l, t + i * (ch + gap), cw, ch), false);
        }

        /// <summary>
        /// Negative millimetre values are treated as 0.
        /// </summary>
        static float Mm(double mm) { return (float)(Math.Max(0, mm) / 25.4 * 100.0); }

        /// <summary>照片方向与格子不一致时转 90°；fill = 铺满裁边（满幅），否则完整放进格子。</summary>
        static void DrawPhoto(Graphics g, Image img, RectangleF cell, bool fill)
        {
            if (img.Width <= 0 || img.Height <= 0) return;
            // Rotates the Image object itself when its orientation differs from the cell's; square
            // images are never rotated.
            if ((img.Width > img.Height) != (cell.Width > cell.Height) && img.Width != img.Height)
                img.RotateFlip(RotateFlipType.Rotate90FlipNone);
            float sx = cell.Width / img.Width, sy = cell.Height / img.Height;
            // Example: a 1500×1000 photo in a 600×300 cell has sx=0.4, sy=0.3; fill uses 0.4
            // (600×400, cropped top and bottom), otherwise 0.3 (450×300, centred).
            float s = fill ? Math.Max(sx, sy) : Math.Min(sx, sy);
            float dw = img.Width * s, dh = img.Height * s;
            var dest = new RectangleF(cell.X + (cell.Width - dw) / 2, cell.Y + (cell.Height - dh) / 2, dw, dh);
            // Save/Restore undoes the clip so the next cell is drawn without it.
            GraphicsState st = g.Save();
            g.SetClip(cell);
            g.DrawImage(img, dest);
            g.Restore(st);
        }

        // ==================== 分拣标签 ====================
        /// <summary>分拣标签的结果：已打出 / 标签机全忙没打 / 暂停取消 / 重试后仍失败。</summary>
        public enum LabelOutcome { Printed, Skipped, Aborted, Failed }

        /// <summary>
        /// One lock object per label printer name, created on first use and shared by all threads
        /// printing to it.
        /// </summary>
        static readonly Dictionary<string, object> _labelLocks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 在标签机上打这个订单的分拣标签（订单号、备注、照片打印机别名），标签尺寸 wMm × hMm。
        /// 标签机被别的打印线程占着或队列不空时最多等 waitMs；发出后最多等 outMs 让它出纸（排在照片前面）。
        /// </summary>
        public static LabelOutcome PrintLabelAuto(OrderInfo o, string printerName, string alias, string labelPrinter,
            int wMm, int hMm, int waitMs, int outMs)
        {
            // Reset at the start; WasReplaced is left as it was.
            _lastError = null;
            _wasAborted = false;
            _nothingSent = false;
            if (o == null) { _lastError = "订单为空"; return LabelOutcome.Failed; }
            if (string.IsNullOrWhiteSpace(labelPrinter))
            {
                _lastError = "未设置分拣标签打印机";
                // A missing label printer is Skipped, not Failed.
                return LabelOutcome.Skipped;
            }
            alias = string.IsNullOrWhiteSpace(alias) ? printerName : alias;
            object gate;
            lock (_labelLocks)
                if (!_labelLocks.TryGetValue(labelPrinter, out gate)) _labelLocks[labelPrinter] = gate = new object();
            bool held = false, aborted = false;
            string err = null;
            try
            {
                // 几台照片打印机共用一台标签机：一次只打一张，别人占着或队列不空就等。
                DateTime until = DateTime.Now.AddMilliseconds(waitMs);
                while (true)
                {
                    // Called without a run number, so only the global flag and the order's own
                    // pause flag count.
                    if (Cancelled(o)) { aborted = true; return LabelOutcome.Aborted; }
                    // Tries for 200 ms per pass; once taken the lock is kept across passes until
                    // the finally block.
                    if (!held) held = Monitor.TryEnter(gate, 200);
                    // Proceeds only while holding the lock and with an empty or unreadable (-1)
                    // queue; test mode does not look at the queue.
                    if (held && (TestMode || QueueJobCount(labelPrinter, true) <= 0)) break;
                    if (DateTime.Now > until)
                    {
                        err = "标签机 [" + labelPrinter + "] 一直忙（等了 " + waitMs / 1000 + " 秒）";
                        return LabelOutcome.Skipped;
                    }
                    SetPhase(printerName, "等待标签机", true);
                    // Short nap while waiting for the lock, longer once the lock is held and only
                    // the queue is busy.
                    Nap(held ? 1000 : 100);
                }
                SetPhase(printerName, "打印分拣标签", true);
                if (TestMode)
                {
                    Nap(TestSheetMs);
                    LogLine("分拣标签（测试·虚拟）：订单 [" + o.Id + "] → [" + alias + "]");
                    return LabelOutcome.Printed;
                }
                if (!PrinterExists(labelPrinter))
                {
                    err = "找不到标签打印机 [" + labelPrinter + "]";
                    return LabelOutcome.Failed;
                }
                // Example: a 60 mm side becomes round(236.2) = 236 hundredths of an inch.
                var paper = new PaperSize("Label", (int)Math.Round(Mm(wMm)), (int)Math.Round(Mm(hMm)));
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        PrintJob(labelPrinter, o, paper, (s, e) => DrawLabel(e.Graphics, e.PageSettings, paper, o, alias));
                        break;
                    }
                    catch (Exception ex)
                    {
                        err = "标签机 [" + labelPrinter + "] 发送失败：" + ex.Message;
                        LogLine("订单 [" + o.Id + "] 分拣标签第 " + attempt + " 次发送失败：" + ex.Message);
                    }
                    // After the third failed attempt the last send error is reported.
                    if (attempt >= MaxAttempts) return LabelOutcome.Failed;
                    Nap(2000);
                    if (Cancelled(o)) { aborted = true; return LabelOutcome.Aborted; }
                }
                // 等标签出纸，保证它排在这单照片前面。
                DateTime outUntil = DateTime.Now.AddMilliseconds(outMs);
                int left;
                // Fresh counts every time; -1 also ends the wait.
                while ((left = QueueJobCount(labelPrinter, true)) > 0)
                {
                    if (DateTime.Now > outUntil)
                    {
                        err = "标签机 [" + labelPrinter + "] " + outMs / 1000 + " 秒内没有出标签（队列里还有 " + left + " 个作业）";
                        LogLine("订单 [" + o.Id + "] " + err);
                        return LabelOutcome.Failed;
                    }
                    Nap(500);
                }
                // Clears any error left by a failed earlier attempt so a successful label reports
                // no error.
                err = null;
                LogLine("分拣标签：订单 [" + o.Id + "] → 标签机 [" + labelPrinter + "]，照片打印机 [" + alias + "]");
                return LabelOutcome.Printed;
            }
            catch (Exception ex)
            {
                err = "分拣标签打印异常：" + ex.Message;
                LogLine("订单 [" + o.Id + "] " + err);
                return LabelOutcome.Failed;
            }
            finally
            {
                // The lock is released only if this call acquired it.
                if (held) Monitor.Exit(gate);
                ClearPhase(printerName);
                _lastError = err;              // 等待时（界面线程）可能嵌套打印别的，结果最后才写回
                _wasAborted = aborted;
            }
        }

        /// <summary>标签内容：订单号（最大）、照片打印机、规格张数、备注、时间。</summary>
        static void DrawLabel(Graphics g, PageSettings ps, PaperSize paper, OrderInfo o, string alias)
        {
            try { g.TranslateTransform(-ps.HardMarginX, -ps.HardMarginY); } catch { }
            // Padding is 6% of the shorter side; the height inside it is split into 8 units, with
            // 3 for the order ID, 1.4 for the printer line, 2.2 for the remark and 0.9 for the
            // time.
            float w = paper.Width, h = paper.Height, pad = Math.Min(w, h) * 0.06f;
            float x = pad, aw = w - 2 * pad, unit = (h - 2 * pad) / 8f;
            // Example: a 236×157 label gives pad ≈ 9.4 and unit ≈ 17.3, so the ID band is about 52
            // units tall.
            DrawFit(g, o.Id ?? "", FontStyle.Bold, new RectangleF(x, pad, aw, unit * 3), 1);
            DrawFit(g, "→ " + alias + "   " + o.Size + (o.Laminate ? " 塑封" : "") + " × " + (o.Pages == null ? 0 : o.Pages.Count),
                FontStyle.Bold, new RectangleF(x, pad + unit * 3.2f, aw, unit * 1.4f), 1);
            if (!string.IsNullOrWhiteSpace(o.Remark))
                DrawFit(g, "备注：" + o.Remark.Trim(), FontStyle.Regular, new RectangleF(x, pad + unit * 4.8f, aw, unit * 2.2f), 2);
            DrawFit(g, DateTime.Now.ToString("yyyy-MM-dd HH:mm"), FontStyle.Regular, new RectangleF(x, pad + unit * 7.1f, aw, unit * 0.9f), 1);
        }

        /// <summary>
        /// 把文字放进 r：字形转成路径按纸面坐标缩放（不依赖驱动的字号换算），最多折成 maxLines 行，
        /// 行高取 r 的 1/maxLines，太长再整体缩小。
        /// </summary>
        static void DrawFit(Graphics g, string text, FontStyle style, RectangleF r, int maxLines)
        {
            if (string.IsNullOrEmpty(text) || r.Width <= 0 || r.Height <= 0) return;
            // Glyphs are laid out at an em of 100 path units, with 125 units per line.
            const float Em = 100f, Line = Em * 1.25f;
            using (var family = new FontFamily("Microsoft YaHei"))
            using (var fmt = new StringFormat(StringFormat.GenericTypographic))
            {
                // Tries one line first and adds lines up to maxLines while the text is still too
                // tall.
                for (int lines = 1; ; lines++)
                {
                    // k maps path units to paper units so that the current number of lines fills
                    // r's height.
                    float k = r.Height / (Line * lines);
                    using (var path = new GraphicsPath())
                    {
                        if (maxLines <= 1) path.AddString(text, family, (int)style, Em, PointF.Empty, fmt);
                        else path.AddString(text, family, (int)style, Em, new RectangleF(0, 0, r.Width / k, 10000f), fmt);
                        RectangleF b = path.GetBounds();
                        // Too tall with lines still available: retry with one more line and a
                        // smaller k.
                        if (b.Bottom > Line * lines && lines < maxLines) continue;
                        // Shrinks further when the glyphs are wider or taller than the box; the
                        // factor is capped at 1, so text never grows beyond k.
                        k *= Math.Min(1f, Math.Min(r.Width / k / Math.Max(1f, b.Right), Line * lines / Math.Max(1f, b.Bottom)));
                        using (var m = new Matrix())
                        {
                            // Scale is prepended, so points are scaled by k first and then moved
                            // to r's corner.
                            m.Translate(r.X, r.Y);
                            m.Scale(k, k);
                            path.Transform(m);
                        }
                        g.FillPath(Brushes.Black, path);
                        return;
                    }
                }
            }
        }
    }
}
