/*
 * Persists three independent XML stores under the user's ApplicationData "PhotoPrinter" folder:
 * per-page final statuses, a capped per-photo print history, and per-order state. Each store keeps
 * one lazily loaded static cache, and every public method takes that store's own lock before
 * touching it. Orders and photos are keyed by paths made relative to the listening folder,
 * compared case-insensitively. Writers save the whole file after a change, and readers copy values
 * out before using them. OrderStateStore.Apply turns a stored "打印中" state back into a failed order
 * that needs manual confirmation, and Prune drops records whose folders are gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Printer
{
    
    /// <summary>
    /// Holds the final status of each page, grouped per order, so that page results survive a
    /// restart.
    /// </summary>
    [XmlRoot("PrintRecords")]
    public class PrintRecordStore
    {
        /// <summary>
        /// The file sits in a per-user ApplicationData subfolder, which Save creates if it is
        /// missing.
        /// </summary>
        static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PhotoPrinter", "printrecords.xml");

        /// <summary>
        /// Guards the cache and guards the read-modify-save sequence in each public method. Monitor
        /// locks are re-entrant, so taking it again inside Cache is harmless.
        /// </summary>
        static readonly object _lock = new object();
        static PrintRecordStore _cache;
        /// <summary>
        /// Loads the file once, on first use. After that, every caller shares and changes this one
        /// instance in memory.
        /// </summary>
        static PrintRecordStore Cache
        {
            get
            {
                lock (_lock) { if (_cache == null) _cache = Load(); return _cache; }
            }
        }

        public List<OrderRecord> Orders { get; set; } = new List<OrderRecord>();

        /// <summary>
        /// Returns an empty store rather than throwing when the file is absent, unreadable or
        /// malformed, so a corrupt file silently starts fresh and the next Save overwrites it.
        /// </summary>
        public static PrintRecordStore Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new PrintRecordStore();
                var ser = new XmlSerializer(typeof(PrintRecordStore));
                using (var fs = File.OpenRead(FilePath))
                    return (PrintRecordStore)ser.Deserialize(fs) ?? new PrintRecordStore();
            }
            catch { return new PrintRecordStore(); }
        }

        /// <summary>
        /// File.Create truncates the existing file before writing. Any I/O or serialization error
        /// is swallowed, so the in-memory cache can end up ahead of the disk.
        /// </summary>
        public static void Save(PrintRecordStore store)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var ser = new XmlSerializer(typeof(PrintRecordStore));
                using (var fs = File.Create(FilePath))
                    ser.Serialize(fs, store);
            }
            catch { }
        }

        
        /// <summary>
        /// Replaces the order's page list with a snapshot of pages whose status is "打印完成", "打印失败"
        /// or "已跳过". Pages in any other status are not carried over, and the file is rewritten on
        /// every call.
        /// </summary>
        public static void RecordPages(OrderInfo o, string listeningFolder)
        {
            if (o == null) return;
            lock (_lock)
            {
                var store = Cache;
                // The key is the order folder relative to the listening folder, so it must be
                // built the same way here, in Restore and in Remove to find the same record.
                string key = MakeRel(o.FolderPath, listeningFolder);
                var rec = store.Orders.FirstOrDefault(x =>
                    string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                if (rec == null) { rec = new OrderRecord { Key = key }; store.Orders.Add(rec); }
                        rec.Pages = o.Pages
                            .Where(p => p.Status == "打印完成" || p.Status == "打印失败" || p.Status == "已跳过")
                            .Select(p => new PageRecord
                            {
                        RelPath = MakeRel(p.FilePath, listeningFolder),
                        Status = p.Status
                            }).ToList();
                // An order left with no finished pages has no record at all, which keeps the file
                // from collecting empty entries.
                if (rec.Pages.Count == 0) store.Orders.Remove(rec);
                Save(store);
            }
        }

        
        /// <summary>
        /// Copies saved statuses back onto the matching pages of a live order. Pages with no saved
        /// entry keep their current status. Nothing is written to disk.
        /// </summary>
        public static void Restore(OrderInfo o, string listeningFolder)
        {
            if (o == null) return;
            lock (_lock)
            {
                var store = Cache;
                string key = MakeRel(o.FolderPath, listeningFolder);
                var rec = store.Orders.FirstOrDefault(x =>
                    string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                // A missing or empty record leaves every page untouched.
                if (rec == null || rec.Pages == null || rec.Pages.Count == 0) return;
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // If the file holds the same relative path twice, the first entry wins, because
                // later duplicates are ignored instead of overwriting it.
                foreach (var pr in rec.Pages)
                    if (!dict.ContainsKey(pr.RelPath)) dict[pr.RelPath] = pr.Status;
                foreach (var p in o.Pages)
                {
                    string k = MakeRel(p.FilePath, listeningFolder);
                    string st;
                    if (dict.TryGetValue(k, out st))
                        p.Status = st;
                }
            }
        }

        
        public static void Remove(OrderInfo o, string listeningFolder)
        {
            if (o == null) return;
            lock (_lock)
            {
                var store = Cache;
                string key = MakeRel(o.FolderPath, listeningFolder);
                if (store.Orders.RemoveAll(x =>
                    string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)) > 0)
                    Save(store);
            }
        }

        
        /// <summary>
        /// Strips the root prefix and any leading slashes or backslashes. With root "D:\in" and
        /// full "D:\in\A1\p.jpg" it returns "A1\p.jpg". A path outside the root is returned whole,
        /// and null or empty input is returned as is.
        /// </summary>
        static string MakeRel(string full, string root)
        {
            if (string.IsNullOrEmpty(full)) return full;
            if (!string.IsNullOrEmpty(root) && full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return full.Substring(root.Length).TrimStart('\\', '/');
            return full;
        }
    }

    /// <summary>
    /// One order's key plus its saved page statuses. Public setters are needed so XmlSerializer can
    /// rebuild the object.
    /// </summary>
    public class OrderRecord
    {
        public string Key { get; set; }
        public List<PageRecord> Pages { get; set; } = new List<PageRecord>();
    }

    public class PageRecord
    {
        public string RelPath { get; set; }
        public string Status { get; set; }
    }

    

    /// <summary>
    /// Keeps a short history of print attempts for each photo: the time, the printer and the
    /// result.
    /// </summary>
    [XmlRoot("ReprintLogs")]
    public class ReprintLogStore
    {
        static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PhotoPrinter", "reprintlog.xml");

        static readonly object _lock = new object();
        static ReprintLogStore _cache;
        /// <summary>
        /// Unlike the first store, this getter takes no lock itself. Every caller in this class
        /// reads it while already holding _lock.
        /// </summary>
        static ReprintLogStore Cache
        {
            get { if (_cache == null) _cache = Load(); return _cache; }
        }

                /// <summary>
                /// The most history entries Add keeps for one photo. Older entries beyond this are
                /// deleted.
                /// </summary>
                public const int MaxPerPhoto = 8;

                public const int ShowPerPhoto = 2;

        public List<ReprintLogRecord> Records { get; set; } = new List<ReprintLogRecord>();

        public static ReprintLogStore Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new ReprintLogStore();
                var ser = new XmlSerializer(typeof(ReprintLogStore));
                using (var fs = File.OpenRead(FilePath))
                {
                    var s = (ReprintLogStore)ser.Deserialize(fs);
                    if (s != null)
                    {
                        // An element with no Records would leave the list null, so it is replaced
                        // with an empty one before any query runs on it.
                        if (s.Records == null) s.Records = new List<ReprintLogRecord>();
                        return s;
                    }
                    return new ReprintLogStore();
                }
            }
            catch { return new ReprintLogStore(); }
        }

        public static void Save(ReprintLogStore store)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var ser = new XmlSerializer(typeof(ReprintLogStore));
                using (var fs = File.Create(FilePath))
                    ser.Serialize(fs, store);
            }
            catch { }
        }

                /// <summary>
                /// Adds one entry for each page that ended in "打印完成" or "打印失败", recorded as "成功" or
                /// "失败". Other statuses, null pages and pages with no relative path are skipped.
                /// The file is saved once, and only if something was added.
                /// </summary>
                public static void Add(OrderInfo o, IEnumerable<PhotoPage> pages, string printerName, string listeningFolder)
        {
            if (o == null || pages == null) return;

            string orderKey = MakeRel(o.FolderPath, listeningFolder);
            if (string.IsNullOrEmpty(orderKey)) return;

            // A blank printer name is stored under a fixed placeholder, so duplicate checks still
            // have a value to compare.
            string machine = string.IsNullOrWhiteSpace(printerName) ? "未知打印机" : printerName.Trim();
            // The timestamp has minute precision, and its fixed-width format makes ordinal string
            // order the same as time order. For example, "2024-03-09 08:05" sorts before
            // "2024-03-10 07:00".
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm");

            lock (_lock)
            {
                var store = Cache;
                bool changed = false;
                foreach (var p in pages)
                {
                    if (p == null) continue;
                    bool ok = p.Status == "打印完成";
                    bool fail = p.Status == "打印失败";
                    if (!ok && !fail) continue;

                    string rel = MakeRel(p.FilePath, listeningFolder);
                    if (string.IsNullOrEmpty(rel)) continue;

                    // Any entry that matches this photo, this minute, this printer and this result
                    // is treated as already logged. Calling Add twice within one minute for the
                    // same outcome therefore records it only once.
                    bool dup = store.Records.Any(x =>
                        Same(x, orderKey, rel) &&
                                                string.Equals(x.Time, time, StringComparison.Ordinal) &&
                        string.Equals(x.Printer, machine, StringComparison.Ordinal) &&
                        string.Equals(x.Result, ok ? "成功" : "失败", StringComparison.Ordinal));
                    if (dup) continue;

                    store.Records.Add(new ReprintLogRecord
                    {
                        Key = orderKey,
                        RelPath = rel,
                        Time = time,
                        Printer = machine,
                        Result = ok ? "成功" : "失败"
                    });
                    changed = true;

                    // Sorts newest first and keeps the first MaxPerPhoto entries. With 9 entries,
                    // only the oldest is removed. Entries stamped in the same minute have no
                    // defined order among themselves.
                    var extra = store.Records
                        .Where(x => Same(x, orderKey, rel))
                        .OrderByDescending(x => x.Time)
                        .Skip(MaxPerPhoto)
                        .ToList();
                    foreach (var x in extra) store.Records.Remove(x);
                }
                if (changed) Save(store);
            }
        }

                /// <summary>
                /// Returns up to max entries for one photo, newest first, or an empty list when the
                /// order, the page or either relative path is missing.
                /// </summary>
                public static List<ReprintLogRecord> Recent(OrderInfo o, PhotoPage p, string listeningFolder, int max)
        {
            var res = new List<ReprintLogRecord>();
            if (o == null || p == null) return res;
            string orderKey = MakeRel(o.FolderPath, listeningFolder);
            string rel = MakeRel(p.FilePath, listeningFolder);
            if (string.IsNullOrEmpty(orderKey) || string.IsNullOrEmpty(rel)) return res;

            lock (_lock)
            {
                var sorted = Cache.Records
                    .Where(x => Same(x, orderKey, rel))
                    .OrderByDescending(x => x.Time)
                    .Take(max)
                    .ToList();
                // Returns copies, so callers can change the results without touching the cached
                // records that Add later saves.
                foreach (var x in sorted)
                    res.Add(new ReprintLogRecord
                    {
                        Key = x.Key,
                        RelPath = x.RelPath,
                        Time = x.Time,
                        Printer = x.Printer,
                        Result = x.Result
                    });
            }
            return res;
        }

        /// <summary>
        /// Deletes every history entry for the order in one step, and saves only if at least one
        /// was removed.
        /// </summary>
        public static void Remove(OrderInfo o, string listeningFolder)
        {
            if (o == null) return;
            string orderKey = MakeRel(o.FolderPath, listeningFolder);
            if (string.IsNullOrEmpty(orderKey)) return;
            lock (_lock)
            {
                var store = Cache;
                if (store.Records.RemoveAll(x => string.Equals(x.Key, orderKey, StringComparison.OrdinalIgnoreCase)) > 0)
                    Save(store);
            }
        }

        /// <summary>
        /// Matches on both the order key and the photo path, ignoring case, so the same file name
        /// in two orders is never mixed up.
        /// </summary>
        static bool Same(ReprintLogRecord r, string orderKey, string rel)
        {
            return r != null
                && string.Equals(r.Key, orderKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.RelPath, rel, StringComparison.OrdinalIgnoreCase);
        }

        static string MakeRel(string full, string root)
        {
            if (string.IsNullOrEmpty(full)) return full;
            if (!string.IsNullOrEmpty(root) && full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return full.Substring(root.Length).TrimStart('\\', '/');
            return full;
        }
    }

    public class ReprintLogRecord
    {
        public string Key { get; set; }      // 订单文件夹的相对路径
        public string RelPath { get; set; }  // 照片相对路径
        public string Time { get; set; }     // "yyyy-MM-dd HH:mm"
        public string Printer { get; set; }  // 打印机名
        public string Result { get; set; }   // 成功 / 失败
    }

    

    /// <summary>
    /// Remembers each order's status, problem text, lock flags, remark, printers and priority, so
    /// they can be put back after a restart.
    /// </summary>
    [XmlRoot("OrderStates")]
    public class OrderStateStore
    {
        static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PhotoPrinter", "orderstates.xml");

        static readonly object _lock = new object();
        static OrderStateStore _cache;
        static OrderStateStore Cache
        {
            get
            {
                if (_cache == null) _cache = Load();
                return _cache;
            }
        }

        public List<OrderStateRecord> Orders { get; set; } = new List<OrderStateRecord>();

        public static OrderStateStore Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new OrderStateStore();
                var ser = new XmlSerializer(typeof(OrderStateStore));
                using (var fs = File.OpenRead(FilePath))
                    return (OrderStateStore)ser.Deserialize(fs) ?? new OrderStateStore();
            }
            catch { return new OrderStateStore(); }
        }

        public static void Save(OrderStateStore store)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var ser = new XmlSerializer(typeof(OrderStateStore));
                using (var fs = File.Create(FilePath))
                    ser.Serialize(fs, store);
            }
            catch { }
        }

                /// <summary>
                /// Saves one order's state. The file is written only when ApplyTo reports a change.
                /// </summary>
                public static void Record(OrderInfo o, string listeningFolder, bool pending = false)
        {
            if (o == null) return;
                                                // Orders flagged FolderRemovedByArchive are skipped,
                                                // so they get no new record and their existing
                                                // record is not updated.
                                                if (o.FolderRemovedByArchive) return;
            string key = MakeRel(o.FolderPath, listeningFolder);
            if (string.IsNullOrEmpty(key)) return;
            lock (_lock)
            {
                var store = Cache;
                if (ApplyTo(store, o, key, pending))
                    Save(store);
            }
        }

                                        /// <summary>
                                        /// Does the same as Record for many orders, but writes the
                                        /// file at most once. pendingOf gives each order's pending
                                        /// flag, and when it is null every order is treated as not
                                        /// pending.
                                        /// </summary>
                                        public static void RecordAll(IEnumerable<OrderInfo> orders,
                                     string listeningFolder,
                                     Func<OrderInfo, bool> pendingOf = null)
        {
            if (orders == null) return;
            lock (_lock)
            {
                var store = Cache;
                bool any = false;
                foreach (var o in orders)
                {
                    if (o == null) continue;
                                        if (o.FolderRemovedByArchive) continue;
                    string key = MakeRel(o.FolderPath, listeningFolder);
                    if (string.IsNullOrEmpty(key)) continue;
                    bool pending = pendingOf != null && pendingOf(o);
                    if (ApplyTo(store, o, key, pending)) any = true;
                }
                if (any) Save(store);
            }
        }

        /// <summary>
        /// Creates the record if it is missing, then copies the order's state into it. It returns
        /// false when every compared field already matches, which lets callers skip the save.
        /// </summary>
        static bool ApplyTo(OrderStateStore store, OrderInfo o, string key, bool pending)
        {
            // Blank text is stored as null, so whitespace and null count as the same value in the
            // comparison below.
            string problem = string.IsNullOrWhiteSpace(o.Problem) ? null : o.Problem;
            string printer = string.IsNullOrWhiteSpace(o.PrinterName) ? null : o.PrinterName;
            string forced = string.IsNullOrWhiteSpace(o.ForcedPrinterName) ? null : o.ForcedPrinterName;

            var r = store.Orders.FirstOrDefault(x =>
                string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (r == null) { r = new OrderStateRecord { Key = key }; store.Orders.Add(r); }

                                    // DonePages, TotalPages and SavedAt are left out of this
                                    // check. A change only in page counts is therefore not saved
                                    // until some compared field also changes.
                                    if (string.Equals(r.Status, o.Status, StringComparison.Ordinal)
                && string.Equals(r.Problem, problem, StringComparison.Ordinal)
                && r.Locked == o.PendingLocked
                && r.Pending == pending
                && string.Equals(r.Remark ?? "", o.Remark ?? "", StringComparison.Ordinal)
                && string.Equals(r.PrinterName ?? "", printer ?? "", StringComparison.Ordinal)
                && string.Equals(r.ForcedPrinterName ?? "", forced ?? "", StringComparison.Ordinal)
                && r.Priority == o.Priority)
            {
                return false;
            }

            r.Status = o.Status;
            r.Problem = problem;
            r.Locked = o.PendingLocked;
            r.Pending = pending;
            r.Remark = string.IsNullOrEmpty(o.Remark) ? null : o.Remark;
            r.PrinterName = printer;
            r.ForcedPrinterName = forced;
            r.Priority = o.Priority;

            // A snapshot of progress taken at save time. Apply uses TotalPages only when the live
            // order has no pages.
            r.DonePages = o.Pages == null ? 0
                : o.Pages.Count(p => p != null && p.Status == "打印完成");
            r.TotalPages = o.Pages == null ? 0 : o.Pages.Count;
            r.SavedAt = DateTime.Now;
            return true;
        }

                /// <summary>
                /// Restores saved state onto a freshly loaded order. Priority is always restored
                /// when a record exists, but the other fields are restored only when the record has
                /// a Status.
                /// </summary>
                public static void Apply(OrderInfo o, string listeningFolder)
        {
            if (o == null) return;
            string key = MakeRel(o.FolderPath, listeningFolder);
            if (string.IsNullOrEmpty(key)) return;

            int prio;
            OrderStateRecord r;
            // The record is copied while the lock is held, and the order is changed after the lock
            // is released, so logging happens outside the lock.
            lock (_lock)
            {
                var rec = Cache.Orders.FirstOrDefault(x =>
                    string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));

                if (rec == null) return;

                prio = rec.Priority;

                if (string.IsNullOrEmpty(rec.Status))
                    r = null;
                else
                    r = new OrderStateRecord
                    {
                        Key = rec.Key,
                        Status = rec.Status,
                        Problem = rec.Problem,
                        Locked = rec.Locked,
                        Pending = rec.Pending,
                        Remark = rec.Remark,
                        PrinterName = rec.PrinterName,
                        ForcedPrinterName = rec.ForcedPrinterName,
                        Priority = rec.Priority,
                        DonePages = rec.DonePages,
                        TotalPages = rec.TotalPages,
                        SavedAt = rec.SavedAt
                    };
            }

            o.Priority = prio;

            if (r == null) return;

            o.Remark = r.Remark;
            if (!string.IsNullOrEmpty(r.PrinterName)) o.PrinterName = r.PrinterName;
            if (!string.IsNullOrEmpty(r.ForcedPrinterName)) o.ForcedPrinterName = r.ForcedPrinterName;

            // A locked or pending order is locked again for 30 seconds from now, not for its
            // original period.
            if (r.Locked || r.Pending)
            {
                o.PendingLocked = true;
                o.PendingLockUntil = DateTime.Now.AddSeconds(30);
            }

            int done = o.Pages == null ? 0
                : o.Pages.Count(p => p != null && p.Status == "打印完成");
            // Uses the live page count when pages are loaded, and falls back to the saved
            // TotalPages otherwise.
            int total = (o.Pages == null || o.Pages.Count == 0) ? r.TotalPages : o.Pages.Count;

            switch (r.Status)
            {
                // An order saved while "打印中" was interrupted. It becomes "失败" with a problem text
                // that includes the progress, so a person has to confirm before it resumes.
                case "打印中":
                    o.Status = "失败";
                    o.Problem = BuildInterruptProblem(done, total);
                    PrintEngine.LogLine("订单 [" + o.Id + "] 上次退出时正在打印（已出片 " + done + " / " + total
                                        + " 张），已恢复为「异常处理」，需人工确认后继续。");
                    break;

                // A paused order stays paused, and any old problem text is cleared.
                case "已暂停":
                    o.Status = "已暂停";
                    o.Problem = null;
                    PrintEngine.LogLine("订单 [" + o.Id + "] 上次退出时为「暂停打印」，保持暂停，等待手动继续。");
                    break;

                case "失败":
                    o.Status = "失败";
                    o.Problem = r.Problem;
                    break;

                case "已完成":
                    o.Status = "已完成";
                    o.Problem = null;
                    break;

                // Any other saved status, "就绪" included, brings the order back as "就绪" with no
                // problem text.
                default:
                    o.Status = "就绪";
                    o.Problem = null;
                    if (!o.PendingLocked)
                    {
                        // Only orders that are not pending-locked get their LastChangedAt set to
                        // one minute before now.
                        o.LastChangedAt = DateTime.Now.AddSeconds(-60);
                    }
                    break;
            }
        }

        /// <summary>
        /// Chooses the problem text from the progress numbers. With done=3 and total=10, it reports
        /// page 4 of 10 with 3 already printed. With done=10 and total=10, it reports that all
        /// pages printed but the finishing step did not complete. With total=0, it gives a generic
        /// message.
        /// </summary>
        static string BuildInterruptProblem(int done, int total)
        {
            if (total > 0 && done >= total)
                return "软件异常关闭：照片已全部出片（共 " + total + " 张），但收尾未完成（未归档）。请确认后点卡片 ▶ 继续。";
            if (total > 0)
                return "软件异常关闭：打印中断在第 " + (done + 1) + " 张 / 共 " + total + " 张（已出片 " + done
                       + " 张）。请确认后点卡片 ▶ 继续，仍从原打印机 接着打，已出片的不会重打。";
            return "软件异常关闭：上次正在打印时被打断，请确认后点卡片 ▶ 继续。";
        }

        /// <summary>
        /// Deletes the order's state record, and saves only if something was removed.
        /// </summary>
        public static void Remove(OrderInfo o, string listeningFolder)
        {
            if (o == null) return;
            string key = MakeRel(o.FolderPath, listeningFolder);
            if (string.IsNullOrEmpty(key)) return;
            lock (_lock)
            {
                var store = Cache;
                if (store.Orders.RemoveAll(x =>
                    string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)) > 0)
                    Save(store);
            }
        }

                                                /// <summary>
                                                /// Drops state records whose order folder no longer
                                                /// exists or has no image file at its top level.
                                                /// Records with null or empty keys are dropped in the
                                                /// same pass.
                                                /// </summary>
                                                public static void Prune(string listeningFolder)
        {
            List<string> keys;
            // Only the key list is copied while the lock is held, so the slow disk checks below do
            // not block other callers.
            lock (_lock)
            {
                keys = Cache.Orders.Where(x => x != null && !string.IsNullOrEmpty(x.Key))
                    .Select(x => x.Key).ToList();
            }
            if (keys.Count == 0) return;

            var dead = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in keys)
            {
                try
                {
                    // Keys outside the listening folder were stored as full paths by MakeRel, so
                    // rooted keys are used as they are.
                    string full = (string.IsNullOrEmpty(listeningFolder)
                        || Path.IsPathRooted(key))
                        ? key
                        : Path.Combine(listeningFolder, key);

                    if (!Directory.Exists(full)) { dead.Add(key); continue; }

                    bool hasImage = false;
                    // Only the folder's own files are checked, not subfolders, and the loop stops
                    // at the first image it finds.
                    foreach (var f in Directory.EnumerateFiles(full))
                    {
                        if (IsImageFile(f)) { hasImage = true; break; }
                    }
                    if (!hasImage) dead.Add(key);
                }
                catch { }
            }
            // A folder check that throws leaves its key out of the dead set, so that record is
            // kept.
            if (dead.Count == 0) return;

            // The store is searched again under the lock because records may have changed during
            // the disk checks. Records that were added in the meantime are still removed if their
            // key is in the dead set.
            lock (_lock)
            {
                var store = Cache;
                if (store.Orders.RemoveAll(x =>
                        x == null || string.IsNullOrEmpty(x.Key) || dead.Contains(x.Key)) > 0)
                    Save(store);
            }
        }

        /// <summary>
        /// Extensions counted as images when Prune checks folders, written in lower case to match
        /// the normalized extension.
        /// </summary>
        static readonly string[] ImageExts = new[]
        {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp"
        };

        /// <summary>
        /// Checks the file's extension, ignoring case, against ImageExts. A file with no extension
        /// is not an image.
        /// </summary>
        static bool IsImageFile(string file)
        {
            if (string.IsNullOrEmpty(file)) return false;
            string ext = Path.GetExtension(file);
            if (string.IsNullOrEmpty(ext)) return false;
            ext = ext.ToLowerInvariant();
            foreach (var e in ImageExts)
                if (string.Equals(e, ext, StringComparison.Ordinal)) return true;
            return false;
        }

        static string MakeRel(string full, string root)
        {
            if (string.IsNullOrEmpty(full)) return full;
            // Only a path inside root is made relative: "D:\in2\A1" is not under "D:\in".
            if (!string.IsNullOrEmpty(root) && full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && (full.Length == root.Length || root.EndsWith("\\") || root.EndsWith("/") || full[root.Length] == '\\' || full[root.Length] == '/'))
                return full.Substring(root.Length).TrimStart('\\', '/');
            return full;
        }
    }

    /// <summary>
    /// The serialized state of one order. Locked holds PendingLocked, while Pending comes from the
    /// caller. SavedAt is written but never compared.
    /// </summary>
    public class OrderStateRecord
    {
        public string Key { get; set; }
        public string Status { get; set; }
        public string Problem { get; set; }
        public bool Locked { get; set; }
        public bool Pending { get; set; }
        public string Remark { get; set; }
        public string PrinterName { get; set; }
        public string ForcedPrinterName { get; set; }
        public int Priority { get; set; }
        public int DonePages { get; set; }
        public int TotalPages { get; set; }
        public DateTime SavedAt { get; set; }
    }
}
