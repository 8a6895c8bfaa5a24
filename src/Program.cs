/*
 * Stores print job records as XML, one file per calendar day in a configurable folder, with all
 * state held in statics and guarded by a single lock. Each public entry point takes the lock and
 * makes sure the folder's legacy single-file history has been migrated once. It then gets a day
 * bucket from an in-memory cache that loads that day's file on demand. Changes mark the bucket
 * dirty and are written back through a temp file and replace: counter updates are debounced, while
 * start, finish and interruption are forced. A successful write also triggers at most one deletion
 * per day of files older than KeepDays, and queries hand out copies so callers never hold cached
 * objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Printer
{
    /// <summary>
    /// 打印历史记录（按打印单存一条），保存在宿主机用户目录，程序升级/重装后仍保留。
    /// 路径取 %APPDATA%\PhotoPrinter\printhistory-YYYY-MM-DD.xml，可在配置中改。
    /// 改动实时落盘，断电/进程被杀后重启也能接着看到。
    /// </summary>
    [XmlRoot("PrintHistory")]
    public class PrintHistoryStore
    {
        /// <summary>
        /// Every static member below is read and written only under this lock; methods whose names
        /// end in Locked assume the caller already holds it.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Keyed by the date at midnight, because GetBucketLocked strips the time part, so each
        /// calendar day has exactly one key.
        /// </summary>
        static readonly Dictionary<DateTime, DayBucket> _days = new Dictionary<DateTime, DayBucket>();
        /// <summary>
        /// Shared by all days: a debounced save of any bucket is skipped if any bucket was written
        /// less than SaveIntervalMs ago.
        /// </summary>
        static DateTime _lastSave = DateTime.MinValue;
        /// <summary>
        /// Holds the date of the last prune so pruning runs at most once per calendar day; MinValue
        /// makes the next call prune.
        /// </summary>
        static DateTime _lastPrune = DateTime.MinValue;
        // 按天分文件，KeepDays 是“保留几天文件”而不再是“保留几条记录”。
        // 两年左右（默认 730 天）足够查询/统计常用区间，旧文件到期自动清理。
        public static int KeepDays { get; set; } = 730;

        // 每天一个文件；文件名含日期，方便查询某天、也方便按天清理
        const string Prefix = "printhistory-";
        const string Ext = ".xml";

        /// <summary>每天一个桶：这一天有哪些记录，有没有没写过盘的改动。</summary>
        sealed class DayBucket
        {
            public DateTime Day;
            /// <summary>
            /// Set by every change and cleared only after a successful write; TrimCacheLocked never
            /// drops a dirty bucket, so unsaved changes stay in memory until a later save succeeds.
            /// </summary>
            public bool Dirty;
            public List<PrintHistoryRecord> Records = new List<PrintHistoryRecord>();
            /// <summary>
            /// Last access time, refreshed on every lookup; trimming drops the least recently
            /// touched clean buckets first.
            /// </summary>
            public DateTime Touched = DateTime.Now;
            /// <summary>
            /// Set when the day file exists but could not be read; the bucket then holds only what
            /// was added since, and RereadLocked merges the file in before the bucket is used again
            /// or written.
            /// </summary>
            public bool Unread;

            public DayBucket()
            {
            }
        }
        const int SaveIntervalMs = 2000; // 未到关键节点时两次落盘的最小间隔（防抖）
        // 内存里最多缓存这么多天（近两天一直实时在写盘 + 查询偶尔打开的几天），
        // 防止长期运行后把更久以前的记录也全载进内存。
        const int MaxCachedDays = 180;
        /// <summary>
        /// Begin inserts at the front and cuts the list back to this length, so on a very busy day
        /// the oldest records fall off the end.
        /// </summary>
        const int MaxRecordsPerDay = 20000;
        const string LegacyName = "printhistory.xml"; // 迁移前的单一文件（用于一次性迁移）

        /// <summary>
        /// Only serves as the XML content of day files and of the legacy file; the running store
        /// keeps its state in the statics.
        /// </summary>
        public List<PrintHistoryRecord> Records { get; set; } = new List<PrintHistoryRecord>();

        /// <summary>
        /// Null or empty selects DefaultFolder; only Configure assigns it, under the lock.
        /// </summary>
        static string _folder; // 为空表示用默认目录

        /// <summary>默认保存目录（%APPDATA%\PhotoPrinter）。</summary>
        public static string DefaultFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PhotoPrinter");
            }
        }

        /// <summary>当前保存目录。</summary>
        public static string CurrentFolder
        {
            // Reads the field once into a local so the empty check and the returned value see the
            // same value.
            get { var f = _folder; return string.IsNullOrEmpty(f) ? DefaultFolder : f; }
        }

        /// <summary>今天的记录文件的完整路径（只是示意；实际按天分文件）。</summary>
        public static string StoragePath
        {
            get { return PathFor(DateTime.Today); }
        }

        /// <summary>指定日期应保存到的文件的完整路径。</summary>
        public static string PathFor(DateTime day)
        {
            // The time part is ignored and invariant culture keeps the digits and separators
            // independent of the machine locale, so TryParseDay can read the name back.
            return Path.Combine(CurrentFolder, Prefix + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + Ext);
        }

        /// <summary>
        /// 设置保存目录并加载历史记录。若从旧目录里找到了记录，会一次性合并到新目录。
        /// folder 为空则恢复默认目录。
        /// **外接存储不可用时**（没插/离线/盘符被占）**自动退回默认目录**再读，
        /// 不让历史记录读不到；具体原因见 <see cref="LastConfigureWarning"/>。
        /// </summary>
        public static void Configure(string folder)
        {
            // Passes false, so day files already in the target folder are kept and only missing
            // ones are copied in.
            Configure(folder, false);
        }

        /// <summary>
        /// 设置保存目录并加载历史记录。<paramref name="overwriteTarget"/> 为 true 时，旧目录里的
        /// 同名记录会覆盖新目录里的；否则只补不覆盖（默认）。
        /// 更换目录时会先把旧目录里的记录搬过来 —— 否则指向新位置后就看不到旧记录了。
        /// </summary>
        public static void Configure(string folder, bool overwriteTarget)
        {
            // An empty normalized value skips the directory check below and selects the default
            // folder.
            var d = AppConfig.NormalizeRoot(folder);
            LastConfigureWarning = null;
            if (!string.IsNullOrEmpty(d))
            {
                try
                {
                    // Creating the folder up front tests that it is reachable; on failure d
                    // becomes null, so the default folder is used and the reason is kept in
                    // LastConfigureWarning.
                    Directory.CreateDirectory(d);
                }
                catch (Exception ex)
                {
                    LastConfigureWarning =
                        "历史记录目录不可用，已临时退回 " + DefaultFolder
                        + "（配置里设的是 " + d + "）：" + ex.Message;
                    d = null;
                }
            }
            lock (_lock)
            {
                // Effective folders are compared case-insensitively, as Windows paths; configuring
                // the same folder again keeps the cache.
                string oldDir = CurrentFolder;
                // Changes held back by the debounce are written to the old folder first (also when it
                // stays), so the copy below takes them along.
                foreach (var b in _days.Values.Where(x => x.Dirty).ToList()) SaveDayLocked(b, true);
                _folder = d;
                string newDir = CurrentFolder;
                if (!string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase))
                {
                    // 目录变了：把现有的记录文件搬过去，再清掉内存缓存重新加载。
                    try { CopyAllTo(oldDir, newDir, overwriteTarget); }
                    catch (Exception ex)
                    {
                        LastConfigureWarning = (LastConfigureWarning == null ? "" : LastConfigureWarning + "；")
                            + "旧历史文件复制到新目录失败：" + ex.Message;
                    }
                    // After copying, the cache is emptied so the next access reloads from the new
                    // folder. Resetting _lastSave lets the next debounced save run at once, and
                    // clearing _checkedLegacyFolder makes the migration check run for the new
                    // folder.
                    _days.Clear();
                    _lastSave = DateTime.MinValue;
                    _checkedLegacyFolder = null;
                }
                // Runs even when the folder is unchanged; it returns at once if this folder was
                // already checked.
                EnsureFolderReadyLocked();
            }
        }

        /// <summary>最近一次 Configure 的提示（比如外部存储不可用、已退回默认目录）。管理员窗口看这里。</summary>
        public static string LastConfigureWarning { get; private set; }

        /// <summary>把旧目录里的记录文件复制到新目录。overwrite=true 表示旧文件会覆盖新目录里的同名文件。</summary>
        static void CopyAllTo(string fromDir, string toDir, bool overwrite)
        {
            // Only copies and leaves the old folder as it is. A single failed copy is swallowed,
            // so only a failure to create the target or to list the source reaches Configure's
            // catch.
            if (string.IsNullOrEmpty(fromDir) || string.IsNullOrEmpty(toDir)) return;
            if (string.Equals(fromDir, toDir, StringComparison.OrdinalIgnoreCase)) return;
            if (!Directory.Exists(fromDir)) return;
            Directory.CreateDirectory(toDir);
            foreach (var f in Directory.GetFiles(fromDir, "printhistory-*.xml"))
            {
                var dst = Path.Combine(toDir, Path.GetFileName(f));
                if (overwrite || !File.Exists(dst))
                {
                    try { File.Copy(f, dst, overwrite); } catch { }
                }
            }
            // The legacy file is copied too, so the new folder's migration still picks it up.
            var legacy = Path.Combine(fromDir, LegacyName);
            if (File.Exists(legacy))
            {
                var dstLegacy = Path.Combine(toDir, LegacyName);
                if (overwrite || !File.Exists(dstLegacy))
                {
                    try { File.Copy(legacy, dstLegacy, overwrite); } catch { }
                }
            }
        }

        /// <summary>
        /// 确保保存目录存在，并把老的单文件记录迁移到带日期的文件里（首次访问目录时做一次）。
        /// 老文件读不出来则留着不动，不做迁移。
        /// </summary>
        static void EnsureFolderReadyLocked()
        {
            string dir = CurrentFolder;
            // The folder is recorded before migrating, so a failed or partial migration is not
            // retried for the same folder until Configure switches folders.
            if (string.Equals(_checkedLegacyFolder, dir, StringComparison.OrdinalIgnoreCase)) return;
            _checkedLegacyFolder = dir;
            MigrateLegacyLocked(dir);
        }
        static string _checkedLegacyFolder;

        static void MigrateLegacyLocked(string dir)
        {
            try
            {
                string legacy = Path.Combine(dir, LegacyName);
                if (!File.Exists(legacy)) return;
                PrintHistoryStore old = null;
                try
                {
                    // The legacy file uses the same root type as the day files, so the same
                    // serializer reads it.
                    var ser = new XmlSerializer(typeof(PrintHistoryStore));
                    using (var fs = new FileStream(legacy, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        old = (PrintHistoryStore)ser.Deserialize(fs);
                    }
                }
                catch (Exception ex)
                {
                    AppendWarning("老历史记录文件读取失败，暂未迁移：" + legacy + "（" + ex.Message + "）");
                    return;
                }
                // Records are grouped by the date of StartTime so each one lands in the file for
                // the day it started.
                var recs = old == null || old.Records == null ? new List<PrintHistoryRecord>() : old.Records.Where(r => r != null).ToList();
                int movedDays = 0;
                foreach (var g in recs.GroupBy(r => r.StartTime.Date))
                {
                    var b = GetBucketLocked(g.Key, true);
                    foreach (var r in g)
                    {
                        // A record without an Id gets a fresh one. A record whose Id is already in
                        // that day's bucket is skipped, so records already present in the day file
                        // are not added twice.
                        if (string.IsNullOrEmpty(r.Id)) r.Id = Guid.NewGuid().ToString("N");
                        if (!b.Records.Any(x => x != null && string.Equals(x.Id, r.Id, StringComparison.Ordinal)))
                            b.Records.Add(r);
                    }
                    // Re-sorted newest first, and each day is saved with force so the write is not
                    // held back by the debounce.
                    b.Records = b.Records.OrderByDescending(x => x.StartTime).ToList();
                    b.Dirty = true;
                    SaveDayLocked(b, true);
                    movedDays++;
                }
                // 迁移后删掉（改名留一份 .bak）
                string bak = legacy + ".bak";
                // An existing .bak is deleted first because File.Move fails when the destination
                // exists; after the rename the file no longer matches LegacyName, so it is not
                // migrated again.
                if (File.Exists(bak)) { try { File.Delete(bak); } catch { } }
                try { File.Move(legacy, bak); }
                catch (Exception ex) { AppendWarning("老历史记录文件改名失败：" + ex.Message); }
                // Counts every non-null record read, including those skipped as duplicates.
                LastMigratedRecords = recs.Count;
                LastMigratedDays = movedDays;
            }
            catch (Exception ex) { AppendWarning("老历史记录迁移失败：" + ex.Message); }
        }

        public static int LastMigratedRecords { get; private set; }
        public static int LastMigratedDays { get; private set; }

        static void AppendWarning(string msg)
        {
            // Joins messages with a separator so several warnings from one Configure call
            // accumulate.
            if (msg == null) return;
            LastConfigureWarning = (LastConfigureWarning == null ? "" : LastConfigureWarning + "；") + msg;
        }

        /// <summary>
        /// 读某一天文件里的记录（即一个桶）。文件不存在或损坏返回空桶；
        /// 文件在但这会儿读不到（被锁、没权限）返回 null。
        /// </summary>
        static List<PrintHistoryRecord> LoadDayFileLocked(DateTime day)
        {
            // A missing or malformed file yields an empty list; a file that cannot be opened or read
            // yields null, so it is not taken for an empty day.
            var list = new List<PrintHistoryRecord>();
            try
            {
                string p = PathFor(day);
                if (!File.Exists(p)) return list;
                var ser = new XmlSerializer(typeof(PrintHistoryStore));
                // FileShare.ReadWrite lets the read proceed while another handle has the file open
                // for writing.
                using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var obj = (PrintHistoryStore)ser.Deserialize(fs);
                    if (obj != null && obj.Records != null) list.AddRange(obj.Records.Where(r => r != null));
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch { }
            return list;
        }

        /// <summary>
        /// 取某一天的桶；没有则新建（create=true）或返回 null。
        /// 顺便维护内存缓存大小：最久没动过、又和磁盘一致的天会被丢掉，
        /// 用到时再从文件读回来，不影响正确性。
        /// </summary>
        static DayBucket GetBucketLocked(DateTime day, bool create)
        {
            // For example, a request for some day at 15:30 becomes that day at 00:00, the same key
            // that Begin and the queries use.
            day = day.Date;
            DayBucket b;
            if (_days.TryGetValue(day, out b))
            {
                b.Touched = DateTime.Now;
                if (b.Unread) RereadLocked(b);
                return b;
            }
            if (!create) return null;
            // A new bucket starts with whatever the day file holds, or empty and marked Unread when
            // the file cannot be read; it is clean and touched now, so the trim below drops it last.
            var recs = LoadDayFileLocked(day);
            b = new DayBucket { Day = day, Records = recs ?? new List<PrintHistoryRecord>(), Unread = recs == null, Touched = DateTime.Now };
            _days[day] = b;
            TrimCacheLocked();
            return b;
        }

        /// <summary>
        /// 之前没读成文件的那一天再读一次：读到了就把文件里的记录并进来（同一 Id 以内存里的为准），
        /// 还读不了就不动。
        /// </summary>
        static void RereadLocked(DayBucket b)
        {
            var disk = LoadDayFileLocked(b.Day);
            if (disk == null) return;
            b.Records = b.Records.Concat(disk.Where(r => !b.Records.Any(x => x != null && string.Equals(x.Id, r.Id, StringComparison.Ordinal))))
                .OrderByDescending(r => r.StartTime).ToList();
            b.Unread = false;
        }

        /// <summary>
        /// 把内存缓存里超出上限的天丢掉。已改动但还没落盘的天不丢（交给防抖计时器下一次写）；
        /// 今天一天留着（打印中可能一直在这天写）。
        /// </summary>
        static void TrimCacheLocked()
        {
            // Example: with 181 days cached, one bucket goes, namely the least recently touched
            // one that is clean and not today. If there are fewer such buckets than the excess,
            // the cache stays above the limit.
            if (_days.Count <= MaxCachedDays) return;
            var drop = _days.Values
                .Where(b => !b.Dirty && b.Day != DateTime.Today)
                .OrderBy(b => b.Touched)
                .Take(_days.Count - MaxCachedDays)
                .ToList();
            foreach (var b in drop) _days.Remove(b.Day);
        }

        /// <summary>
        /// 把一天的记录落盘。force=false 时两次之间至少间隔 <see cref="SaveIntervalMs"/>，
        /// 防止打印过程中每几秒的计数更新都写一次盘影响速度。
        /// 写入走「临时文件 + 替换」，进程被杀也不会留下写了一半的损坏文件。
        /// 同时定期清理超过保留天数的旧文件。
        /// </summary>
        static void SaveDayLocked(DayBucket b, bool force)
        {
            if (b == null) return;
            // Example: an Update at t=0 s saves, and another at t=1.5 s returns here with the
            // bucket still dirty. Its change is written by the next save of that bucket once 2 s
            // have passed, or by any forced save.
            if (!force && (DateTime.Now - _lastSave).TotalMilliseconds < SaveIntervalMs) return;
            // A day whose file could not be read is merged with the file first; while the file still
            // cannot be read it is left alone and the bucket stays dirty.
            if (b.Unread) RereadLocked(b);
            if (b.Unread) return;
            bool saved = false;
            try
            {
                Directory.CreateDirectory(CurrentFolder);
                string p = PathFor(b.Day);
                string tmp = p + ".tmp";
                // Null entries are dropped and records are written newest first, the same order
                // Begin keeps in memory.
                var list = b.Records.Where(r => r != null)
                    .OrderByDescending(r => r.StartTime).ToList();
                var st = new PrintHistoryStore { Records = list };
                var ser = new XmlSerializer(typeof(PrintHistoryStore));
                // The temp file sits beside the target, so the replace below stays on the same
                // volume; UTF-8 is written without a byte order mark.
                using (var xw = XmlWriter.Create(tmp, new XmlWriterSettings { Indent = false, Encoding = new UTF8Encoding(false) }))
                {
                    ser.Serialize(xw, st);
                }
                // File.Replace 在 NTFS 上是原子的；若目标文件被锁则改用复制回退。
                try
                {
                    if (File.Exists(p)) File.Replace(tmp, p, null);
                    else File.Move(tmp, p);
                }
                catch
                {
                    // Falls back to an overwriting copy. If that also throws, the outer catch
                    // leaves saved false and the bucket stays dirty.
                    File.Copy(tmp, p, true);
                    try { File.Delete(tmp); } catch { }
                }
                saved = true;
            }
            catch { }
            finally
            {
                // _lastSave is stamped even after a failed write, so debounced saves retry a
                // failing disk at most once per interval.
                _lastSave = DateTime.Now;
                if (saved) b.Dirty = false;
            }
            // Pruning only follows a successful write.
            if (saved) PruneFilesLocked();
        }

        /// <summary>
        /// 清掉记录日期早于 (今天 - KeepDays) 的文件，同时丢掉这些天的内存缓存。
        /// </summary>
        static void PruneFilesLocked()
        {
            // A KeepDays of zero or less turns pruning off.
            if (KeepDays <= 0) return;
            if (_lastPrune.Date == DateTime.Today) return; // 一天内多做一次就够了
            _lastPrune = DateTime.Today;
            try
            {
                string dir = CurrentFolder;
                if (!Directory.Exists(dir)) return;
                // Example: with KeepDays 730, a file dated 731 days ago is deleted, while one
                // dated exactly 730 days ago is kept, because only days strictly before oldest are
                // removed.
                DateTime oldest = DateTime.Today.AddDays(-KeepDays);
                foreach (var f in Directory.GetFiles(dir, Prefix + "*" + Ext))
                {
                    DateTime day;
                    if (!TryParseDay(Path.GetFileNameWithoutExtension(f), out day)) continue;
                    if (day.Date >= oldest) continue;
                    // The cached bucket for that day is dropped as well, so queries no longer show
                    // records whose file is gone.
                    _days.Remove(day.Date);
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        /// <summary>从磁盘手动清理一次（管理员界面「立即清理」用）。</summary>
        public static void PruneNow()
        {
            lock (_lock)
            {
                EnsureFolderReadyLocked();
                // Clearing the once-per-day marker makes the prune run even if one already ran
                // today.
                _lastPrune = DateTime.MinValue;
                PruneFilesLocked();
            }
        }

        static bool TryParseDay(string nameWithoutExt, out DateTime day)
        {
            day = DateTime.MinValue;
            if (string.IsNullOrEmpty(nameWithoutExt)) return false;
            // The prefix is matched case-insensitively, and the rest must be exactly yyyy-MM-dd;
            // any other name is ignored by pruning, counting and queries.
            if (!nameWithoutExt.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            string d = nameWithoutExt.Substring(Prefix.Length);
            return DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
        }

        /// <summary>磁盘上现有记录文件涉及的所有日期（降序）。</summary>
        static List<DateTime> KnownDaysLocked()
        {
            var set = new HashSet<DateTime>();
            try
            {
                string dir = CurrentFolder;
                if (Directory.Exists(dir))
                {
                    foreach (var f in Directory.GetFiles(dir, Prefix + "*" + Ext))
                    {
                        DateTime day;
                        if (TryParseDay(Path.GetFileNameWithoutExtension(f), out day)) set.Add(day.Date);
                    }
                }
            }
            catch { }
            // Cached days count even without a file, for example a dirty bucket whose first save
            // failed.
            foreach (var b in _days.Values)
            {
                if (b.Dirty || b.Records.Count > 0) set.Add(b.Day.Date);
            }
            // Today is always listed, so queries read today's bucket even before its file exists.
            set.Add(DateTime.Today);
            // Descending order lets the queries read the newest days first and stop early.
            return set.OrderByDescending(d => d).ToList();
        }

        /// <summary>磁盘上有记录文件的天数（管理界面显示「还有几个日期有记录」用）。</summary>
        public static int DayCount()
        {
            lock (_lock)
            {
                EnsureFolderReadyLocked();
                int n = 0;
                try
                {
                    string dir = CurrentFolder;
                    // Counts day files on disk only, so cached days without a file are not
                    // included, unlike KnownDaysLocked.
                    if (!Directory.Exists(dir)) return 0;
                    foreach (var f in Directory.GetFiles(dir, Prefix + "*" + Ext))
                    {
                        DateTime day;
                        if (TryParseDay(Path.GetFileNameWithoutExtension(f), out day)) n++;
                    }
                }
                catch { }
                return n;
            }
        }

        /// <summary>
        /// 按 Id 查一条记录：先看内存缓存里有没有，再从今天/昨天的文件里找
        /// （一条打印在几天后才收尾的情况极少）。
        /// 返回这条记录所在的那一天的桶，找不到返回 null（rec 也是 null）。
        /// </summary>
        static DayBucket FindByIdLocked(string id, out PrintHistoryRecord rec)
        {
            // Cached buckets are scanned first. Disk is searched only for today and yesterday, so
            // a record from an older day that is no longer cached is not found, and Update and End
            // then do nothing.
            rec = null;
            // 先扫内存缓存
            foreach (var b in _days.Values.ToList())
            {
                var r = b.Records.FirstOrDefault(x => x != null && string.Equals(x.Id, id, StringComparison.Ordinal));
                if (r != null) { rec = r; b.Touched = DateTime.Now; return b; }
            }
            // 缓存没有（比如跨天情况下进程重启了、或内存清理掉了的天）
            for (int back = 0; back < 2; back++)
            {
                // Loading these days leaves their buckets in the cache, even empty ones.
                var b = GetBucketLocked(DateTime.Today.AddDays(-back), true);
                var r = b.Records.FirstOrDefault(x => x != null && string.Equals(x.Id, id, StringComparison.Ordinal));
                if (r != null) { rec = r; return b; }
            }
            return null;
        }

        /// <summary>
        /// 开始记录一次打印，返回记录 Id（用于后续更新）；o 为空时返回 null。
        /// 记录只放进开始时间那一天的桶，所以第一次落盘快且不会误碰其他天的文件。
        /// </summary>
        public static string Begin(OrderInfo o, string printerName, string machineName, int totalPages)
        {
            if (o == null) return null;
            // Example: OrderTotalPages 0 with Pages holding 12 entries gives 12; with Pages null
            // it gives totalPages; any positive OrderTotalPages is used as it is.
            int otp = o.OrderTotalPages > 0 ? o.OrderTotalPages : (o.Pages == null ? totalPages : o.Pages.Count);
            var rec = new PrintHistoryRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                OrderId = o.Id,
                Size = o.Size,
                Laminate = o.Laminate,
                FolderKey = o.FolderPath, // 另存为目录里的文件会删掉，旧记录的缩略图靠这个去全局边车库找
                PrinterName = printerName,
                MachineName = string.IsNullOrWhiteSpace(machineName) ? printerName : machineName,
                StartTime = DateTime.Now,
                LastUpdate = DateTime.Now,
                EndTime = DateTime.MinValue,
                TotalPages = totalPages,
                OrderTotalPages = otp,
                PrintedPages = 0,
                FailedPages = 0,
                Status = "打印中",
                Remark = string.IsNullOrEmpty(o.Remark) ? null : o.Remark
            };
            lock (_lock)
            {
                EnsureFolderReadyLocked();
                var b = GetBucketLocked(rec.StartTime.Date, true);
                // Inserting at the front keeps the newest record first, matching the order used
                // when saving.
                b.Records.Insert(0, rec);
                if (b.Records.Count > MaxRecordsPerDay)
                    b.Records.RemoveRange(MaxRecordsPerDay, b.Records.Count - MaxRecordsPerDay);
                b.Dirty = true;
                // A forced save puts the record on disk as soon as printing starts, so
                // CloseAbandoned can find it after a crash.
                SaveDayLocked(b, true);
            }
            return rec.Id;
        }

        /// <summary>每收到一条 PageCompleted 由打印引擎调用；已结束的记录不再更新，避免覆盖终态。</summary>
        public static void Update(string id, int printed, int failed)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_lock)
            {
                EnsureFolderReadyLocked();
                PrintHistoryRecord r;
                var b = FindByIdLocked(id, out r);
                // Only records still marked as printing are updated; End and the abort paths set
                // another status, so late page events cannot overwrite a finished record.
                if (r == null || r.Status != "打印中") return;
                // 数字没变就不写盘（有些打印机会连着报好几条相同数字）
                if (r.PrintedPages == printed && r.FailedPages == failed) return;
                r.PrintedPages = printed;
                r.FailedPages = failed;
                r.LastUpdate = DateTime.Now;
                b.Dirty = true;
                SaveDayLocked(b, false); // 计数更新走 2 秒防抖，减轻磁盘压力
            }
        }

        /// <summary>打印结束（含中断）。无论是否写过计数，都会落盘一次。</summary>
        public static void End(string id, string status, int printed, int failed, string problem)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_lock)
            {
                EnsureFolderReadyLocked();
                PrintHistoryRecord r;
                var b = FindByIdLocked(id, out r);
                // End does not check the status, so a second End call overwrites the status,
                // counts, problem and EndTime of a record that has already finished.
                if (r == null) return;
                r.PrintedPages = printed;
                r.FailedPages = failed;
                // A blank status becomes "打印结束", and a blank problem clears any earlier problem
                // text.
                r.Status = string.IsNullOrWhiteSpace(status) ? "打印结束" : status;
                r.Problem = string.IsNullOrWhiteSpace(problem) ? null : problem;
                r.LastUpdate = DateTime.Now;
                r.EndTime = DateTime.Now;
                // Clamps EndTime so it is never earlier than StartTime, for example if the clock
                // moved back during the job.
                if (r.EndTime < r.StartTime) r.EndTime = r.StartTime;
                b.Dirty = true;
                SaveDayLocked(b, true);
            }
        }

        /// <summary>
        /// 程序启动时把卡在「打印中」的记录收尾：留着这种状态会让「上次异常退出」一直误报，
        /// 历史里也永远显示打印中。 跨天场景：先把今天落盘的 + 昨天的 + 缓存里的一起关掉，
        /// 否则打印时间段正好跨过午夜、异常退出时，只看今天的文件会漏掉昨天没关上的记录。
        /// </summary>
        public static void CloseAbandoned()
        {
            lock (_lock)
            {
                EnsureFolderReadyLocked();
                // 我们要扫的天：今天、昨天、再往前 5 天（近一周基本覆盖）；
                // 老天的记录就算真的还在「打印中」也不太可能，且无法确定 End 时间了。
                var days = new List<DateTime>();
                // Covers today and the six days before it, then adds any other day already in the
                // cache.
                for (int back = 0; back < 7; back++) days.Add(DateTime.Today.AddDays(-back));
                foreach (var liveDay in _days.Keys)
                    if (!days.Contains(liveDay)) days.Add(liveDay);
                int closed = 0;
                foreach (var day in days)
                {
                    // Each day's file is loaded even when it has no open records, and the bucket
                    // stays in the cache.
                    var b = GetBucketLocked(day, true);
                    bool changed = false;
                    foreach (var r in b.Records)
                    {
                        if (r == null || r.Status != "打印中") continue;
                        r.Status = "已中断";
                        // Ends at the last recorded activity rather than now, since the real stop
                        // time is unknown; for example, StartTime 10:00 and LastUpdate 10:07 give
                        // 10:07.
                        r.EndTime = r.LastUpdate > r.StartTime ? r.LastUpdate : r.StartTime;
                        // An existing problem text is kept, and only an empty one gets the default
                        // message.
                        if (string.IsNullOrEmpty(r.Problem)) r.Problem = "程序异常退出，本次打印未正常收尾";
                        changed = true;
                        closed++;
                    }
                    if (changed) { b.Dirty = true; SaveDayLocked(b, true); }
                }
                // Overwritten on every call, so it reflects only the most recent run.
                LastAbandonedClosed = closed;
            }
        }

        /// <summary>本次启动自动关上的历史记录条数（用于管理员提示「上次有 N 条打印未正常结束」）。</summary>
        public static int LastAbandonedClosed { get; private set; }

        /// <summary>
        /// 把这个文件夹里「还在打印中」的记录收尾掉，
        /// 工作人员改计划任务 / 换目录立刻重新打的时候用 —— 否则会有一条记录永远卡在「打印中」，
        /// 历史里也永远显示打印中。 只看今天、昨天和内存缓存里的桶，不扫整个历史。
        /// </summary>
        public static void AbortIfOpen(string folderPath, string reason)
        {
            // An empty folder path closes nothing.
            if (string.IsNullOrEmpty(folderPath)) return;
            lock (_lock)
            {
                EnsureFolderReadyLocked();
                var buckets = new List<DayBucket>();
                for (int back = 0; back < 2; back++) buckets.Add(GetBucketLocked(DateTime.Today.AddDays(-back), true));
                foreach (var liveDay in _days.Values.ToList())
                    if (!buckets.Contains(liveDay)) buckets.Add(liveDay);
                foreach (var bucket in buckets)
                {
                    bool any = false;
                    foreach (var r in bucket.Records)
                    {
                        if (r == null || r.Status != "打印中") continue;
                        // Only open records whose FolderKey equals the path, ignoring case, are
                        // closed; unlike CloseAbandoned, EndTime here is the current time.
                        if (!string.Equals(r.FolderKey, folderPath, StringComparison.OrdinalIgnoreCase)) continue;
                        r.Status = "已中断";
                        r.LastUpdate = DateTime.Now;
                        r.EndTime = DateTime.Now;
                        if (r.EndTime < r.StartTime) r.EndTime = r.StartTime;
                        // The reason is used only if the record has no problem text yet, with a
                        // default when reason is blank.
                        if (string.IsNullOrWhiteSpace(r.Problem)) r.Problem = string.IsNullOrWhiteSpace(reason) ? "打印未正常结束" : reason;
                        any = true;
                    }
                    if (any) { bucket.Dirty = true; SaveDayLocked(bucket, true); }
                }
            }
        }

        /// <summary>今天（和昨天，覆盖午夜跨天）有没有哪条记录是「打印中」—— 启动恢复补打用，免得对着正在打印的目录再起一条。</summary>
        public static bool AnyPrinting()
        {
            lock (_lock)
            {
                EnsureFolderReadyLocked();
                for (int back = 0; back < 2; back++)
                {
                    var b = GetBucketLocked(DateTime.Today.AddDays(-back), true);
                    // Only today and yesterday are checked, so a record still open from an earlier
                    // day is not reported.
                    if (b.Records.Any(r => r != null && r.Status == "打印中")) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// 查询：按单号关键词(为空则不限)、时间下限(为空则不限)。
        /// 只读从这个范围内的日期文件里加载的数据；keyword 为空且 from 也为空等价于「查最近的」。
        /// keyword 非空时只有包含关键词（不区分大小写）的记录才返回。
        /// 返回按开始时间倒序，最多 limit 条。
        /// </summary>
        public static List<PrintHistoryRecord> Query(string keyword, DateTime? from, int limit)
        {
            // A limit of zero or less becomes 5000.
            if (limit <= 0) limit = 5000; // 保护：不一次全量序列化到内存
            lock (_lock)
            {
                EnsureFolderReadyLocked();
                // 要查的天：给了 from 则从 from 的前一天（含）起到今天；没给则所有有记录的天。
                var days = KnownDaysLocked();
                if (from.HasValue)
                {
                    DateTime lo = from.Value.Date;
                    // Example: a from value at 10:00 on some day gives lo at that day's midnight
                    // and loEx on the previous day. A job started at 23:50 that previous evening
                    // and still printing is therefore returned, while finished jobs that began
                    // before from are dropped by the next filter.
                    DateTime loEx = lo.AddDays(-1);
                    days = days.Where(d => d >= loEx).ToList();
                }
                string kw = (keyword ?? "").Trim();
                var all = new List<PrintHistoryRecord>();
                foreach (var day in days)
                {
                    var b = GetBucketLocked(day, true);
                    foreach (var r in b.Records)
                    {
                        if (r == null) continue;
                        // 早于 from 的记录只保留仍在「打印中」的
                        if (from.HasValue && r.StartTime < from.Value && r.Status != "打印中") continue;
                        // An empty keyword lets every record through; otherwise it must appear,
                        // ignoring case, in one of six text fields.
                        if (kw.Length <= 0 || Matches(r, kw)) all.Add(r);
                    }
                    // The limit is checked only after a whole day is read, so all may exceed the
                    // limit until the final Take.
                    if (all.Count >= limit) break; // 够了就不再读更早的天（近期优先）
                }
                // Sorts across days, cuts to the limit and returns copies, so callers cannot
                // change cached records.
                return all.OrderByDescending(r => r.StartTime).Take(limit).Select(Clone).ToList();
            }
        }

        /// <summary>最近 n 条（跟随消息变化自动刷新查的就用这个）。</summary>
        public static List<PrintHistoryRecord> Recent(int n)
        {
            // An n of zero or less becomes 5000 inside Query.
            return Query(null, null, n);
        }

        /// <summary>
        /// 按时间区间查记录（最新优先）：开始不晚于 to，结束（没结束的看开始）不早于 from；
        /// orderKeyword 非空时再按订单号过滤（不区分大小写）。
        /// 打印统计页「查明细」用这个 —— 只读覆盖区间的那几天日期文件，不全载内存。
        /// </summary>
        public static List<PrintHistoryRecord> QueryRange(DateTime from, DateTime to, string orderKeyword, int limit)
        {
            if (limit <= 0) limit = 2000;
            // Example defaults: a MinValue to becomes now, and a MinValue from becomes midnight of
            // to's day; reversed bounds are swapped next.
            if (to == DateTime.MinValue) to = DateTime.Now;
            if (from == DateTime.MinValue) from = to.Date;
            if (from > to) { var t = from; from = to; to = t; }
            lock (_lock)
            {
                EnsureFolderReadyLocked();
                // 从 from 的前一天起读（可能跨午夜），避免漏掉记录。
                DateTime lo = from.Date.AddDays(-1);
                // Days after to's date are never read, and the day before from is read too, so a
                // record that started before from but ended inside the range is returned; one that
                // ended (or, still open, started) before from is not.
                var days = KnownDaysLocked().Where(d => d >= lo && d <= to.Date).ToList();
                string kw = (orderKeyword ?? "").Trim();
                var all = new List<PrintHistoryRecord>();
                foreach (var day in days)
                {
                    var b = GetBucketLocked(day, true);
                    foreach (var r in b.Records)
                    {
                        if (r == null) continue;
                        if (r.StartTime > to) continue; // 这一天里排在区间之后的不要（桶内部是倒序的，但保险起见仍逐条判断）
                        if ((r.EndTime > r.StartTime ? r.EndTime : r.StartTime) < from) continue; // 在 from 之前就结束了的不要
                        // Unlike Query, the keyword is matched against OrderId only.
                        if (kw.Length > 0 && !Hit(r.OrderId, kw)) continue;
                        all.Add(r);
                    }
                    if (all.Count >= limit) break; // 够了就不再读更早的天（近期优先）
                }
                return all.OrderByDescending(r => r.StartTime).Take(limit).Select(Clone).ToList();
            }
        }

        /// <summary>清空（管理界面「清空历史」用）：内存里的和磁盘上的文件都删掉。</summary>
        public static void ClearAll()
        {
            lock (_lock)
            {
                EnsureFolderReadyLocked();
                // The cache is emptied without saving, so dirty buckets are discarded. The finally
                // stamps _lastSave, so debounced saves in the next interval are skipped. The
                // legacy file and its .bak do not match the pattern and stay.
                _days.Clear();
                try
                {
                    string dir = CurrentFolder;
                    if (!Directory.Exists(dir)) { return; }
                    foreach (var f in Directory.GetFiles(dir, Prefix + "*" + Ext))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
                catch { }
                finally { _lastSave = DateTime.Now; }
            }
        }

        static bool Matches(PrintHistoryRecord r, string keyword)
        {
            // True if the keyword appears in any of the six text fields.
            return Hit(r.OrderId, keyword) || Hit(r.FolderKey, keyword) || Hit(r.MachineName, keyword)
                || Hit(r.PrinterName, keyword) || Hit(r.Remark, keyword) || Hit(r.Problem, keyword);
        }
        static bool Hit(string text, string keyword)
        {
            // Null or empty text never matches; callers pass a trimmed, non-empty keyword, since
            // an empty one would match every non-empty text.
            return !string.IsNullOrEmpty(text) && text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>浅拷贝一份记录。</summary>
        static PrintHistoryRecord Clone(PrintHistoryRecord r)
        {
            // 其他线程在主线程更新显示，浅拷贝一份再交出去
            return new PrintHistoryRecord
            {
                Id = r.Id, OrderId = r.OrderId, Size = r.Size, Laminate = r.Laminate, FolderKey = r.FolderKey,
                PrinterName = r.PrinterName, MachineName = r.MachineName,
                StartTime = r.StartTime, LastUpdate = r.LastUpdate, EndTime = r.EndTime,
                TotalPages = r.TotalPages, OrderTotalPages = r.OrderTotalPages,
                PrintedPages = r.PrintedPages, FailedPages = r.FailedPages,
                Status = r.Status, Problem = r.Problem, Remark = r.Remark
            };
        }
    }

    /// <summary>程序入口：读配置，首次运行走设置向导，然后打开主窗口。</summary>
    public static class Program
    {
        /// <summary>程序所在目录（末尾不带分隔符）。</summary>
        public static string get_path()
        {
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location).TrimEnd('\\', '/');
        }

        [STAThread]
        static void Main()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            AppConfig cfg = AppConfig.Load();
            if (AppConfig.NormalizeRoot(cfg.ListeningFolder) == null)
            {
                using (var dlg = new SetupForm())
                {
                    dlg.SeedExisting(cfg);
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    cfg = dlg.Config;
                    AppConfig.Save(cfg);
                }
            }
            System.Windows.Forms.Application.Run(new MainForm(cfg));
        }
    }
}
