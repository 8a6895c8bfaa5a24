/*
 * Keeps report records in one XML file per day, named by a yyyy-MM-dd key under the root folder,
 * and holds every loaded day in a cache guarded by a single lock. Append merges a repeat report
 * for the same order into the existing record and moves it into today's file. Query scans the day
 * files in a range, filters them and keeps the newest row per order. QueryForWeb adds rows from
 * the local print history, and Facets builds the filter choices from them. Writes go only to the
 * cache and a dirty set, which an 800 ms timer saves to disk; Configure saves that set, switches
 * folders and drops the cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Threading;
namespace Printer
{
    public static class ReportStore
    {
        /// <summary>
        /// Guards the cache, the dirty set, the timer and the facet fields; every method whose name
        /// ends in Locked expects the caller to hold it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Maps a day key to its loaded file. Records are changed in place here, so until a flush
        /// the cache holds the only copy of recent changes; Configure clears it and Prune removes
        /// single days.
        /// </summary>
        private static readonly Dictionary<string, ReportStoreFile> _cache =
            new Dictionary<string, ReportStoreFile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Day keys whose cached file changed since its last save; FlushDirty drains it.
        /// </summary>
        private static readonly HashSet<string> _dirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Day keys whose file exists but could not be read; their cached file holds only what was
        /// added since, so LoadLocked reads the file again and merges it before it is used or saved.
        /// </summary>
        private static readonly HashSet<string> _unread = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created on the first MarkDirty and then fires every 800 ms for the life of the process.
        /// </summary>
        private static Timer _flushTimer;
        /// <summary>
        /// MinValue means the facet lists must be rebuilt; Configure resets it when the folder
        /// changes.
        /// </summary>
        private static DateTime _facetAt = DateTime.MinValue;
        private static List<string> _facetPrinters = new List<string>();
        private static List<string> _facetMachines = new List<string>();
        private static List<string> _facetStatuses = new List<string>();
        /// <summary>
        /// Null or empty means RootDir falls back to the default folder.
        /// </summary>
        private static string _folder;
        /// <summary>
        /// Caps the span of a query; for example a start 100 days before the end is moved up to 62
        /// days before it.
        /// </summary>
        public const int MaxQueryDays = 62;
        /// <summary>
        /// The most segments a status trail keeps; older ones are dropped first.
        /// </summary>
        private const int MaxTrailSegments = 10;
        private static readonly string _defaultRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PhotoPrinter", "report");

        public static string DefaultRootDir
        {
            get { return _defaultRoot; }
        }

        /// <summary>
        /// Reads _folder each time, so Configure can compare the effective folder before and after
        /// it assigns a new value.
        /// </summary>
        public static string RootDir
        {
            get
            {
                var c = _folder;
                if (!string.IsNullOrEmpty(c)) return c;
                return _defaultRoot;
            }
        }

        public static string StoragePath
        {
            get { return RootDir; }
        }

        public static string LocalMachineName { get; set; }

        /// <summary>
        /// Returns null on success or a warning text. A folder that cannot be created falls back to
        /// the default. Only a real change of the effective folder copies files and resets state.
        /// </summary>
        public static string Configure(string folder, bool overwrite)
        {
            string normalized = AppConfig.NormalizeRoot(folder);
            string warning = null;
            if (!string.IsNullOrEmpty(normalized))
            {
                // Creating the folder up front tests that it can be used; on failure normalized
                // becomes null, so RootDir resolves to the default.
                try { Directory.CreateDirectory(normalized); }
                catch (Exception ex)
                {
                    warning = "记录目录不可用，已临时退回 " + _defaultRoot + "（配置里设的是 " + normalized + "）：" + ex.Message;
                    normalized = null;
                }
            }
            lock (_lock)
            {
                // Changes the timer has not saved yet are written to the old folder first, so the
                // copy below takes them along.
                FlushDirty();
                string oldDir = RootDir;
                _folder = normalized;
                string newDir = RootDir;
                // Comparing effective folders means that setting the default path explicitly, or
                // the same path in different case, copies nothing and keeps the cache.
                if (string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase)) return warning;
                // A failed copy does not undo the switch; its message is appended to any earlier
                // warning with a separator.
                try { CopyAll(oldDir, newDir, overwrite); }
                catch (Exception ex) { warning = (warning == null ? "" : warning + "；") + "旧记录复制到新目录失败：" + ex.Message; }
                // Clearing the cache makes the next LoadLocked read from the new folder instead of
                // serving days loaded from the old one.
                _cache.Clear();
                _dirty.Clear();
                _unread.Clear();
                _facetAt = DateTime.MinValue;
            }
            return warning;
        }

        /// <summary>
        /// Copies only XML files whose name parses as a day key, so temporary files and other XML
        /// files stay behind. Without overwrite, existing targets are kept, and a single failed
        /// copy is skipped silently.
        /// </summary>
        private static void CopyAll(string fromDir, string toDir, bool overwrite)
        {
            if (string.IsNullOrEmpty(fromDir) || string.IsNullOrEmpty(toDir)) return;
            if (string.Equals(fromDir, toDir, StringComparison.OrdinalIgnoreCase)) return;
            if (!Directory.Exists(fromDir)) return;
            Directory.CreateDirectory(toDir);
            foreach (string f in Directory.GetFiles(fromDir, "*.xml"))
            {
                DateTime dt;
                if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) continue;
                string target = Path.Combine(toDir, Path.GetFileName(f));
                if (!overwrite && File.Exists(target)) continue;
                try { File.Copy(f, target, overwrite); } catch { }
            }
        }

        /// <summary>
        /// Fills in missing bounds and makes the range cover whole days. If both bounds are
        /// midnight of the same day, the end becomes 23:59:59 that day, so that day is queried in
        /// full. If the start is after the end, the end becomes the last second of the start's day.
        /// </summary>
        public static void NormalizeRange(ref DateTime from, ref DateTime to)
        {
            if (to == DateTime.MinValue) to = DateTime.Now;
            if (from == DateTime.MinValue) from = to.Date;
            if (from > to) { to = from.Date.AddDays(1).AddSeconds(-1); }
            else if (to.TimeOfDay == TimeSpan.Zero && from.Date == to.Date)
            {
                to = to.Date.AddDays(1).AddSeconds(-1);
            }
            // Applied last, so the cap counts back from the final end value.
            if ((to - from).TotalDays > MaxQueryDays) from = to.AddDays(-MaxQueryDays); // 防 DoS
        }

        /// <summary>
        /// Returns false only when an exception is caught and logged. Otherwise the record is
        /// either merged into an existing same-order record or added to today's file, and that day
        /// is marked dirty for the timer to save.
        /// </summary>
        public static bool Append(ReportRecord rec)
        {
            if (rec == null) return false;
            try
            {
                var now = DateTime.Now;
                if (rec.RecvTime == DateTime.MinValue) rec.RecvTime = now;
                // UpdatedTime defaults to RecvTime, so SortTime never falls back to MinValue for a
                // stored record.
                if (rec.UpdatedTime == DateTime.MinValue) rec.UpdatedTime = rec.RecvTime;
                if (string.IsNullOrWhiteSpace(rec.Id)) rec.Id = Guid.NewGuid().ToString("N");
                lock (_lock)
                {
                    string defaultKey = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    string sameOrderKey;
                    ReportStoreFile sourceFile;
                    var existing = FindSameOrderLocked(rec, out sameOrderKey, out sourceFile);
                    if (existing != null)
                    {
                        var receivedAt = existing.RecvTime;
                        var keepId = existing.Id;
                        // Read before CopyInto replaces Status and Event, so TouchTrail can tell
                        // whether the status really changed.
                        string prevS = string.IsNullOrWhiteSpace(existing.Status) ? existing.Event : existing.Status;
                        CopyInto(existing, rec);
                        existing.Id = keepId;
                        existing.RecvTime = receivedAt;
                        // The merged record takes the current time, so it sorts first in Query
                        // even though its receive time stays the original one.
                        existing.UpdatedTime = now;
                        TouchTrail(existing, prevS, now);
                        var targetFile = LoadLocked(defaultKey);
                        // A match found in yesterday's file is moved into today's file, and both
                        // days are marked dirty so both files are rewritten without and with it.
                        if (!string.Equals(sameOrderKey, defaultKey, StringComparison.Ordinal))
                        {
                            sourceFile.Records.Remove(existing); // 跨日单：搬到当天桶
                            targetFile.Records.Add(existing);
                            MarkDirty(sameOrderKey);
                            MarkDirty(defaultKey);
                        }
                        else MarkDirty(defaultKey);
                        return true;
                    }
                    // New records always go into the file for the current date, whatever RecvTime
                    // the sender supplied.
                    var file = LoadLocked(defaultKey);
                    if (string.IsNullOrWhiteSpace(rec.Trail))
                    {
                        // Seeds the trail with its first "HH:mm status" segment so later merges
                        // append to it; only a null Status falls back to Event here.
                        rec.Trail = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture) + " " + (rec.Status ?? rec.Event ?? "").Trim();
                    }
                    file.Records.Add(rec);
                    MarkDirty(defaultKey);
                }
                return true;
            }
            catch (Exception ex)
            {
                PrintEngine.LogLine("后台看板：保存上报记录失败 -> " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Non-blank strings and positive page counts overwrite the target; blanks and zeros keep
        /// the old values. Laminate can only turn on, never off. Id, RecvTime, UpdatedTime and
        /// Trail are never touched.
        /// </summary>
        private static void CopyInto(ReportRecord dst, ReportRecord src)
        {
            if (dst == null || src == null) return;
            if (!string.IsNullOrWhiteSpace(src.Event)) dst.Event = src.Event;
            if (!string.IsNullOrWhiteSpace(src.Status)) dst.Status = src.Status;
            if (!string.IsNullOrWhiteSpace(src.OrderId)) dst.OrderId = src.OrderId;
            if (!string.IsNullOrWhiteSpace(src.Size)) dst.Size = src.Size;
            if (!string.IsNullOrWhiteSpace(src.MachineName)) dst.MachineName = src.MachineName;
            if (!string.IsNullOrWhiteSpace(src.PrinterName)) dst.PrinterName = src.PrinterName;
            if (!string.IsNullOrWhiteSpace(src.PrinterAlias)) dst.PrinterAlias = src.PrinterAlias;
            if (!string.IsNullOrWhiteSpace(src.Problem)) dst.Problem = src.Problem;
            if (!string.IsNullOrWhiteSpace(src.Remark)) dst.Remark = src.Remark;
            // 页数旧值保护：新同订单上报页数为 0 时保留旧值
            if (src.TotalPages > 0) dst.TotalPages = src.TotalPages;
            if (src.PrintedPages > 0) dst.PrintedPages = src.PrintedPages;
            if (src.FailedPages > 0) dst.FailedPages = src.FailedPages;
            if (src.Laminate) dst.Laminate = true;
            if (src.ClientTime != DateTime.MinValue) dst.ClientTime = src.ClientTime;
        }

        /// <summary>
        /// Appends "HH:mm status" only when the current status (Status, else Event) is non-blank
        /// and differs ordinally from prevStatus after trimming, so repeat reports of one status
        /// add nothing. With ten segments already present, adding an eleventh drops the oldest.
        /// </summary>
        private static void TouchTrail(ReportRecord rec, string prevStatus, DateTime now)
        {
            if (rec == null) return;
            var s = string.IsNullOrWhiteSpace(rec.Status) ? rec.Event : rec.Status;
	            if (s == null) s = "";
	            s = s.Trim();
            if (s.Length == 0) return;
            if (!string.IsNullOrWhiteSpace(prevStatus) && string.Equals(prevStatus.Trim(), s, StringComparison.Ordinal)) return;
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(rec.Trail))
                foreach (var p in rec.Trail.Split(new[] { '→' })) if (!string.IsNullOrWhiteSpace(p)) parts.Add(p.Trim());
            parts.Add(now.ToString("HH:mm", CultureInfo.InvariantCulture) + " " + s);
            while (parts.Count > MaxTrailSegments) parts.RemoveAt(0);
            string t = string.Join(" → ", parts.ToArray());
            // Drops the oldest segments until the joined text is at most 220 characters; a single
            // segment is kept even if it is longer.
            while (t.Length > 220 && parts.Count > 1) { parts.RemoveAt(0); t = string.Join(" → ", parts.ToArray()); }
            rec.Trail = t;
        }

        // 同订单归并：先查今天桶，再查昨天桶（昨天的只认未结束的单），
        // 命中同机+同订单号+同尺寸的记录则合并成一条。
	        private static ReportRecord FindSameOrderLocked(ReportRecord rec, out string key, out ReportStoreFile file)
	        {
	            key = null;
	            file = null;
            // A report without an order id never merges. Order id and machine compare
            // case-insensitively after trimming, and two blank machine names count as equal.
            if (rec == null || string.IsNullOrWhiteSpace(rec.OrderId)) return null;
            string todayKey = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string yesterdayKey = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            for (int pass = 0; pass < 2; pass++)
            {
                string dayKey = pass == 0 ? todayKey : yesterdayKey;
                var f = LoadLocked(dayKey);
                if (f == null || f.Records == null) continue;
                // Scans backward so the most recently added match in a day wins.
                for (int i = f.Records.Count - 1; i >= 0; i--)
                {
                    var r = f.Records[i];
                    if (r == null || string.IsNullOrWhiteSpace(r.OrderId)) continue;
                    if (!string.Equals((r.OrderId ?? "").Trim(), rec.OrderId.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals((r.MachineName ?? "").Trim(), (rec.MachineName ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    if (!SameSize(r.Size, rec.Size)) continue;
                    // Yesterday's records merge only while open; a closed order from yesterday
                    // gets a new record today.
                    if (pass == 1 && !IsOpenStatus(r.Status)) continue;
                    key = dayKey; file = f; return r;
                }
            }
            return null;
        }

        /// <summary>
        /// A blank status counts as open. Only the four listed values close an order, compared
        /// exactly, without trimming or case folding.
        /// </summary>
        private static bool IsOpenStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return true;
            return !string.Equals(status, "打印结束", StringComparison.Ordinal)
                && !string.Equals(status, "失败", StringComparison.Ordinal)
                && !string.Equals(status, "已完成", StringComparison.Ordinal)
                && !string.Equals(status, "已删除", StringComparison.Ordinal);
        }

	        /// <summary>
	        /// Only the first call creates the timer; later calls just add the key, so every change
	        /// is saved within about 800 ms.
	        /// </summary>
	        private static void MarkDirty(string key)
	        {
	            // _lock 内调用
	            _dirty.Add(key);
	            if (_flushTimer == null)
            {
                _flushTimer = new Timer(_ => FlushDirty(), null, 800, 800);
            }
        }

        /// <summary>
        /// Runs on a timer thread and takes the lock so saves never interleave with Append or
        /// Configure. It iterates a copy because keys are removed during the loop.
        /// </summary>
        private static void FlushDirty()
        {
            lock (_lock)
            {
                if (_dirty.Count == 0) return;
	                foreach (var key in _dirty.ToArray())
	                {
                    ReportStoreFile file;
                    // A key no longer cached, for example after Prune, is dropped without saving.
                    if (!_cache.TryGetValue(key, out file) || file == null) { _dirty.Remove(key); continue; }
                    // A day whose file could not be read is read and merged first; while it still
                    // cannot be read it stays dirty and its file is left alone.
                    if (_unread.Contains(key)) file = LoadLocked(key);
                    if (_unread.Contains(key)) continue;
                    try { SaveLocked(key, file); }
                    catch (Exception ex) { PrintEngine.LogLine("后台看板：写盘失败 " + key + " -> " + ex.Message); }
                    // The key is removed even after a failed save, so that day is written again
                    // only when it is next marked dirty.
                    _dirty.Remove(key);
                }
            }
        }

        /// <summary>退出前刷盘</summary>
        public static void FlushNow() { FlushDirty(); }

        /// <summary>
        /// Same query with no status filter.
        /// </summary>
        public static List<ReportRecord> Query(
            DateTime from, DateTime to,
            string printer, string machine, string orderId, int max)
        {
            return Query(from, to, printer, machine, orderId, null, max);
        }

        /// <summary>
        /// Returns the cached record objects themselves, so a caller that changes a row changes the
        /// store. Rows are filtered by SortTime, not by which day file holds them. The result is
        /// collapsed per order, newest first, and capped at max, which defaults to 2000.
        /// </summary>
        public static List<ReportRecord> Query(
            DateTime from, DateTime to,
            string printer, string machine, string orderId, string status, int max)
        {
            if (to == DateTime.MinValue) to = DateTime.Now;
            if (from == DateTime.MinValue) from = to.Date;
            NormalizeRange(ref from, ref to);
            if (max <= 0) max = 2000;

            var hits = new List<ReportRecord>();
            lock (_lock)
            {
                // A range from 22:00 on one day to 08:00 the next loads both day files; days with
                // no file are cached as empty but never marked dirty.
                for (DateTime d = from.Date; d <= to.Date; d = d.AddDays(1))
                {
                    var f = LoadLocked(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    if (f == null || f.Records == null) continue;
                    foreach (var r in f.Records)
                    {
                        if (r == null) continue;
                        var t = SortTime(r);
                        if (t < from || t > to) continue;
                        if (!MatchPrinter(r, printer)) continue;
                        if (!Hit(r.MachineName, machine)) continue;
                        if (!Hit(r.OrderId, orderId)) continue;
                        if (!MatchStatus(r, status)) continue;
                        hits.Add(r);
                    }
                }
            }
            return CollapseByOrder(hits).OrderByDescending(SortTime).Take(max).ToList();
        }

        // 排序时间：取 UpdatedTime 与 RecvTime 中较晚的一个。
        private static DateTime SortTime(ReportRecord r)
        {
            if (r == null) return DateTime.MinValue;
            return r.UpdatedTime > r.RecvTime ? r.UpdatedTime : r.RecvTime;
        }

        // 查询结果按订单归并：同订单多条（跨日归并残留）只取最新一条。
        // 无订单号记录原样保留，不归并。
        private static List<ReportRecord> CollapseByOrder(List<ReportRecord> rows)
        {
            // Rows are keyed by OrderKey; on equal times the later row wins because of >=. Rows
            // without an order id all survive. The output order does not matter because Query
            // sorts afterwards.
            if (rows == null || rows.Count <= 1) return rows ?? new List<ReportRecord>();
            var keep = new Dictionary<string, ReportRecord>(StringComparer.OrdinalIgnoreCase);
            var noKey = new List<ReportRecord>(rows.Count);
            foreach (var r in rows)
            {
                if (r == null) continue;
                string key = OrderKey(r);
                if (key == null)
                {
                    noKey.Add(r);
                    continue;
                }
                ReportRecord cur;
                if (!keep.TryGetValue(key, out cur) || SortTime(r) >= SortTime(cur)) keep[key] = r;
            }
            noKey.AddRange(keep.Values);
            return noKey;
        }

        /// <summary>
        /// A blank size on either side matches any size, so a report without a size merges into a
        /// sized record.
        /// </summary>
        private static bool SameSize(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return true;
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For machine "pc1 ", order "a12" and size "4x6" the key is "PC1|A12|4X6". A blank size
        /// forms its own key here, unlike in SameSize.
        /// </summary>
        private static string OrderKey(ReportRecord r)
        {
            if (r == null) return null;
            if (string.IsNullOrWhiteSpace(r.OrderId)) return null;
            return ((r.MachineName ?? "").Trim() + "|" +
                    (r.OrderId ?? "").Trim() + "|" +
                    (r.Size ?? "").Trim()).ToUpperInvariant();
        }

        // 全局查询 + 本机打印历史并集去重后返回
        public static List<ReportRecord> QueryForWeb(
            DateTime from, DateTime to,
            string printer, string machine, string orderId, int max)
        {
            return QueryForWeb(from, to, printer, machine, orderId, null, max);
        }

        /// <summary>
        /// Asks Query for max+1500 rows so that enough remain after local history rows are merged
        /// in. Local rows whose order key is already among the store rows are skipped; the union is
        /// sorted newest first and cut to max.
        /// </summary>
        public static List<ReportRecord> QueryForWeb(
            DateTime from, DateTime to,
            string printer, string machine, string orderId, string status, int max)
        {
            if (to == DateTime.MinValue) to = DateTime.Now;
            if (from == DateTime.MinValue) from = to.Date;
            NormalizeRange(ref from, ref to);
            if (max <= 0) max = 2000;
	            // 先取回较多行，应用去重后截至 max
	            var fileRows = Query(from, to, printer, machine, orderId, status, max + 1500);
	            string me = LocalMachineName;
	            // Hit returns true for a blank filter, so unfiltered queries always include this
	            // machine's history when LocalMachineName is set.
	            if (string.IsNullOrWhiteSpace(me) || !Hit(me, machine)) return fileRows.Take(max).ToList();
	            var fileKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	            foreach (var fr in fileRows)
	            {
	                string sk = OrderKey(fr);
	                if (sk != null) fileKeys.Add(sk);
	            }
	            foreach (var h in LocalHistoryRows(from, to, printer, orderId, me, max))
	            {
	                if (!MatchStatus(h, status)) continue;
	                string key = OrderKey(h);
	                // Local rows without an order id have a null key and are always added.
	                if (key != null && fileKeys.Contains(key)) continue;
	                fileRows.Add(h);
	            }
	            return fileRows.OrderByDescending(SortTime).Take(max).ToList();
        }

	        /// <summary>
	        /// Converts local print history into report rows for this machine. Any exception ends
	        /// the loop, and the rows built so far are still returned.
	        /// </summary>
	        private static List<ReportRecord> LocalHistoryRows(
	            DateTime from, DateTime to, string printer, string orderId, string me, int max)
        {
            var list = new List<ReportRecord>();
            try
            {
                var rows = PrintHistoryStore.QueryRange(from, to, orderId, max);
                foreach (var h in rows)
                {
                    if (h == null) continue;
                    if (!string.IsNullOrWhiteSpace(printer) && !Hit(h.PrinterName, printer)) continue;
                    // The later of end and start time is what must fall inside the range, as
                    // SortTime does for stored rows.
                    var ts = h.EndTime > h.StartTime ? h.EndTime : h.StartTime;
                    if (ts < from || ts > to) continue;
                    string s = MapHistoryStatus(h.Status);
                    // A missing start time falls back to ts, so the trail always has a valid first
                    // time.
                    var st = h.StartTime > DateTime.MinValue ? h.StartTime : ts;
                    string trail = st.ToString("HH:mm", CultureInfo.InvariantCulture) + " 打印中";
                    // An end segment is added only when the end time is after the start, giving a
                    // two-step trail at most.
                    if (h.EndTime > st) trail += " → " + h.EndTime.ToString("HH:mm", CultureInfo.InvariantCulture) + " " + s;
                    list.Add(new ReportRecord
                    {
                        Id = "local-" + h.Id,
                        RecvTime = st,
                        UpdatedTime = ts,
                        Event = s,
                        OrderId = h.OrderId,
                        Size = h.Size,
                        Laminate = h.Laminate,
                        MachineName = me,
                        PrinterName = h.PrinterName,
                        PrinterAlias = h.PrinterName,
                        Status = s,
                        TotalPages = h.OrderTotalPages > 0 ? h.OrderTotalPages : h.TotalPages,
                        PrintedPages = h.PrintedPages,
                        FailedPages = h.FailedPages,
                        Problem = h.Problem,
                        Remark = h.Remark,
                        ClientTime = h.StartTime,
                        Trail = trail
                    });
                }
	            }
	            catch { }
	            return list;
	        }

        /// <summary>
        /// A blank history status maps to the finished value. One paused wording is renamed to the
        /// dashboard's spelling, the same pair MatchStatus treats as equal. Unknown values pass
        /// through trimmed.
        /// </summary>
        private static string MapHistoryStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return "打印结束";
            switch (status.Trim())
            {
                case "打印中": return "打印中";
                case "已暂停": return "暂停中";
                case "打印结束": return "打印结束";
                case "失败": return "失败";
                case "已中断": return "已中断";
                default: return status.Trim();
            }
        }

        /// <summary>
        /// Always listed first in the facet statuses in this order, even when no record uses them.
        /// </summary>
        private static readonly string[] CanonicalStatuses = new string[]
        {
            "等待中", "打印中", "暂停中", "打印结束", "失败", "已中断", "已完成", "已删除"
        };

        /// <summary>
        /// Lists built within the last 30 seconds are returned as copies, and days is then ignored.
        /// The lock is not held during the rebuild, so two callers may both rebuild and the last
        /// one to finish sets the cache.
        /// </summary>
        public static void Facets(int days,
            out List<string> printers, out List<string> machines, out List<string> statuses)
        {
            lock (_lock)
            {
                if (_facetAt != DateTime.MinValue && (DateTime.Now - _facetAt).TotalSeconds < 30)
                {
                    printers = new List<string>(_facetPrinters);
                    machines = new List<string>(_facetMachines);
                    statuses = new List<string>(_facetStatuses);
                    return;
                }
            }

            if (days <= 0) days = 30;
	            // Bound is 5000 rows over the last days, 30 by default, including local history.
	            var all = QueryForWeb(DateTime.Now.AddDays(-days), DateTime.Now, null, null, null, 5000);
            var ps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ss = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in all)
            {
                if (r == null) continue;
                // A printer is listed by its alias when it has one, otherwise by its name.
                if (!string.IsNullOrWhiteSpace(r.PrinterAlias)) ps.Add(r.PrinterAlias.Trim());
                else if (!string.IsNullOrWhiteSpace(r.PrinterName)) ps.Add(r.PrinterName.Trim());
                if (!string.IsNullOrWhiteSpace(r.MachineName)) ms.Add(r.MachineName.Trim());
                string s = string.IsNullOrWhiteSpace(r.Status) ? r.Event : r.Status;
                if (s == null) s = "";
                string sv = s.Trim();
                // A status longer than 12 characters is replaced by the Event; a 20-character
                // status with a 4-character event adds the event, while anything still empty or
                // over 12 is left out.
                if (sv.Length > 12) sv = (r.Event ?? "").Trim();
                if (sv.Length > 0 && sv.Length <= 12) ss.Add(sv);
            }
            printers = ps.OrderBy(x => x, StringComparer.CurrentCulture).ToList();
            machines = ms.OrderBy(x => x, StringComparer.CurrentCulture).ToList();
            var mergedStatuses = new List<string>();
            foreach (var k in CanonicalStatuses) mergedStatuses.Add(k);
            // Extra statuses follow the canonical ones, and case-insensitive duplicates of
            // canonical values are left out.
            mergedStatuses.AddRange(ss
                .Where(x => !CanonicalStatuses.Any(c => string.Equals(c, x, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(x => x, StringComparer.CurrentCulture));
            statuses = mergedStatuses;
            lock (_lock)
            {
                // The cache keeps the same list instances returned to this caller; later cache
                // hits hand out copies.
                _facetPrinters = printers;
                _facetMachines = machines;
                _facetStatuses = mergedStatuses;
                _facetAt = DateTime.Now;
            }
        }

        /// <summary>
        /// Keeps at least 7 days. With 7, the file for exactly 7 days ago stays and older ones are
        /// deleted. Returns the number deleted, and 0 if the folder cannot be listed.
        /// </summary>
        public static int Prune(int retainDays)
        {
            if (retainDays < 7) retainDays = 7;
            try
            {
                if (!Directory.Exists(RootDir)) return 0;
                DateTime cutoff = DateTime.Now.Date.AddDays(-retainDays);
                int deleted = 0;
                foreach (var f in Directory.GetFiles(RootDir, "*.xml"))
                {
                    DateTime dt;
                    if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyy-MM-dd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) continue;
                    if (dt >= cutoff) continue;
                    try
                    {
                        File.Delete(f);
                        // Removing the cache entry also makes FlushDirty drop any pending save for
                        // that day, so the deleted file is not written again.
                        lock (_lock) { _cache.Remove(Path.GetFileNameWithoutExtension(f)); }
                        deleted++;
                    }
                    catch { }
                }
                return deleted;
            }
            catch { return 0; }
        }

        /// <summary>
        /// A missing form has no fields, so every value becomes empty. Status and event each fill
        /// in the other when blank. Laminate is on for "1" or "true" in any case. Page counts that
        /// do not parse become 0.
        /// </summary>
        public static ReportRecord FromForm(Dictionary<string, string> f)
        {
            if (f == null) f = new Dictionary<string, string>();
            string ev = GetValue(f, "event");
            string status = GetValue(f, "status");
            if (string.IsNullOrWhiteSpace(status)) status = ev;
            // Runs after status was filled from ev, so if both were blank they stay blank.
            if (string.IsNullOrWhiteSpace(ev)) ev = status;
            var rec = new ReportRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                RecvTime = DateTime.Now,
                UpdatedTime = DateTime.Now,
                Event = ev,
                OrderId = GetValue(f, "orderId"),
                Size = GetValue(f, "size"),
                Laminate = GetValue(f, "laminate") == "1" ||
                           string.Equals(GetValue(f, "laminate"), "true", StringComparison.OrdinalIgnoreCase),
                MachineName = GetValue(f, "machine"),
                PrinterName = GetValue(f, "printer"),
                PrinterAlias = GetValue(f, "alias"),
                Status = status,
                TotalPages = ToInt(GetValue(f, "total")),
                PrintedPages = ToInt(GetValue(f, "printed")),
                FailedPages = ToInt(GetValue(f, "failed")),
                Problem = GetValue(f, "problem"),
                Remark = GetValue(f, "remark"),
                ClientTime = ParseTime(GetValue(f, "clientTime")) ?? DateTime.MinValue
            };
            return rec;
        }

        /// <summary>
        /// Both a missing key and a null value give an empty string, so callers never see null.
        /// </summary>
        private static string GetValue(Dictionary<string, string> f, string key)
        {
            string v;
            if (f.TryGetValue(key, out v)) return v ?? "";
            return "";
        }

        /// <summary>
        /// Any text that is not a whole number, such as "abc", gives 0.
        /// </summary>
        private static int ToInt(string s) { int n; return int.TryParse(s, out n) ? n : 0; }

        /// <summary>
        /// Tries the invariant culture first and then the current culture; blank or unparsable text
        /// gives null.
        /// </summary>
        private static DateTime? ParseTime(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime d;
            if (DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            if (DateTime.TryParse(s.Trim(), out d)) return d;
            return null;
        }

        /// <summary>
        /// A missing or malformed file gives an empty day that is cached like a loaded one, so it
        /// is not read again until Configure clears the cache. A file that cannot be opened or read
        /// gives an empty day marked in _unread, which is read again on the next call and then
        /// merged with what was added since.
        /// </summary>
        private static ReportStoreFile LoadLocked(string key)
        {
            ReportStoreFile cached;
            if (_cache.TryGetValue(key, out cached) && cached != null && !_unread.Contains(key)) return cached;
            var file = new ReportStoreFile();
            try
            {
                string path = Path.Combine(RootDir, key + ".xml");
                if (File.Exists(path))
                {
                    var ser = new XmlSerializer(typeof(ReportStoreFile));
                    using (FileStream fs = File.OpenRead(path))
                    {
                        var loaded = (ReportStoreFile)ser.Deserialize(fs);
                        if (loaded != null)
                        {
                            file = loaded;
                            if (file.Records == null) file.Records = new List<ReportRecord>();
                        }
                    }
                }
                // 之前没读成：这期间加进来的记录（文件里还没有的）并到读到的后面
                if (cached != null) file.Records.AddRange(cached.Records.Where(r => r != null && !file.Records.Any(x => x != null && string.Equals(x.Id, r.Id, StringComparison.Ordinal))));
                _unread.Remove(key);
            }
            catch (Exception ex)
            {
                PrintEngine.LogLine("后台看板：读取 " + key + ".xml 失败 -> " + ex.Message);
                // A file that cannot be opened or read is tried again later; what was added meanwhile
                // stays cached.
                if (ex is IOException || ex is UnauthorizedAccessException) _unread.Add(key); else _unread.Remove(key);
                if (cached != null) return cached;
            }
            _cache[key] = file;
            return file;
        }

        /// <summary>
        /// Serializes to a temporary file first, so the day file is replaced only after a full
        /// write. Exceptions reach FlushDirty, which logs them.
        /// </summary>
        private static void SaveLocked(string key, ReportStoreFile file)
        {
            Directory.CreateDirectory(RootDir);
            string path = Path.Combine(RootDir, key + ".xml");
            string tmp = path + ".tmp";
            var ser = new XmlSerializer(typeof(ReportStoreFile));
            using (FileStream fs = File.Create(tmp))
                ser.Serialize(fs, file);
            if (File.Exists(path))
            {
                // File.Replace 是原子操作，不留备份文件
                try { File.Replace(tmp, path, null); }
                catch { try { File.Delete(path); } catch { } File.Move(tmp, path); }
            }
            else File.Move(tmp, path);
        }

        /// <summary>
        /// A blank filter matches every record; otherwise a case-insensitive substring of the name
        /// or the alias is enough.
        /// </summary>
        private static bool MatchPrinter(ReportRecord r, string printer)
        {
            if (string.IsNullOrWhiteSpace(printer)) return true;
            return Hit(r.PrinterName, printer) || Hit(r.PrinterAlias, printer);
        }

        /// <summary>
        /// Matches Status or Event exactly, ignoring case and surrounding spaces. The two paused
        /// wordings count as equal in both directions.
        /// </summary>
        private static bool MatchStatus(ReportRecord r, string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return true;
            string want = status.Trim();
            if (Same(r.Status, want) || Same(r.Event, want)) return true;
            // 兼容：看板口径「暂停中」 vs 本机历史「已暂停」
            if (want == "暂停中") return Same(r.Status, "已暂停") || Same(r.Event, "已暂停");
            if (want == "已暂停") return Same(r.Status, "暂停中") || Same(r.Event, "暂停中");
            return false;
        }

        /// <summary>
        /// Only a is trimmed; callers pass b already trimmed.
        /// </summary>
        private static bool Same(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a)) return false;
            return string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A case-insensitive substring match, so "12" matches order "A123". A blank keyword
        /// matches everything, even null text.
        /// </summary>
        private static bool Hit(string text, string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword)) return true;
            return !string.IsNullOrEmpty(text) &&
                   text.IndexOf(keyword.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }


    }
}
