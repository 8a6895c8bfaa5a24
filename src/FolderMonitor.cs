/*
 * Turns file-system events under a root folder into two per-order signals, ContentChanged and
 * OrderReady, raised from a one-second Windows Forms timer. Watcher events arrive on other threads
 * and only record, under the _activity lock, a last-activity time and a dirty mark for the order
 * folder they map to. Each tick hands dirty folders to ContentChanged and moves folders idle for
 * 30 seconds into a backlog for OrderReady, both capped per tick. It raises the events outside the
 * lock. Full rescans on watcher errors and every 300 ticks only mark folders dirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Printer
{
    /// <summary>FileSystemWatcher 有丢失事件的已知问题，所以用两层兜底：
    /// ① 收到过事件的订单目录记为脏目录，每秒最多处理 6 个（下一轮时钟接着处理）；
    ///    监视器出错时和每 300 秒各全量扫一次订单目录补齐。
    /// ② 已稳定 30 秒的订单每秒取最多 8 个投出去（避免一次性冲垮主线程）。</summary>
    public class FolderMonitor : IDisposable
    {
        readonly FileSystemWatcher _watcher;
        /// <summary>
        /// Holds the last activity time per order folder. An entry is removed once it goes idle, so
        /// each quiet period gives one OrderReady, and a later event starts a new period.
        /// </summary>
        readonly Dictionary<string, DateTime> _activity = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _dirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds folders that have gone idle but are not yet raised, in the order they went idle.
        /// </summary>
        readonly Queue<string> _readyBacklog = new Queue<string>();
        readonly string _root;
        readonly bool _grouped;
        readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Counts ticks to schedule the rescan every 300 ticks.
        /// </summary>
        int _tickCount;
        const int MaxDirtyPerTick = 6;
        const int MaxReadyPerTick = 8;

        /// <summary>订单目录 30 秒无活动后触发。</summary>
        public event Action<string> OrderReady;
        /// <summary>该订单目录或其下文件内容刚发生变化。</summary>
        public event Action<string> ContentChanged;

        public FolderMonitor(string folder) : this(folder, false) { }

        public FolderMonitor(string folder, bool groupedBySize)
        {
            _root = (folder ?? "").TrimEnd('\\', '/');
            _grouped = groupedBySize;
            _watcher = new FileSystemWatcher(folder)
            {
                InternalBufferSize = 65536,                 // 默认 8KB，照片批量落地时会溢出并丢事件
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                               NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            _watcher.Created += OnChanged;
            _watcher.Changed += OnChanged;
            _watcher.Deleted += OnChanged;
            _watcher.Renamed += OnRenamed;      // 上传一般是先写临时文件再改名
            _watcher.Error += OnWatcherError;
            _timer = new System.Windows.Forms.Timer { Interval = 1000 };   // 1 秒一扫
            _timer.Tick += Tick;
            _timer.Start();
            // 启动播种：把启动瞬间已存在的订单目录标成"刚活动过"推进 _activity，
            // 否则它们要等有新事件才会被感知。
            SeedExisting();
        }

        // 把启动瞬间已存在的订单目录视为"刚活动过"，之后会在超时后进入 _readyBacklog 投递。
        void SeedExisting()
        {
            try
            {
                foreach (string d in OrderFolders.EnumerateOrderFolders(_root, _grouped)) Touch(d, false);
            }
            catch { }
        }

        void OnRenamed(object s, RenamedEventArgs e) { Touch(e.FullPath); }

        void OnChanged(object s, FileSystemEventArgs e) { Touch(e.FullPath); }

        void OnWatcherError(object s, ErrorEventArgs e)
        {
            // 缓冲溢出等错误会丢事件，立即全量扫一次补齐，不必等 300 秒兜底。
            PollOnce();
        }

        // 目录级活动 + 订单级脏标记。markDirty 为 false 时只更新活动时间、不标脏；
        // 当前仅在启动播种时使用。
        void Touch(string path, bool markDirty = true)
        {
            try
            {
                string folder = OrderFolderOf(path);
                if (folder == null) return;
                // One lock guards _activity, _dirty and _readyBacklog, because watcher callbacks
                // and the timer run on different threads.
                lock (_activity) { _activity[folder] = DateTime.Now; if (markDirty) _dirty.Add(folder); }
            }
            catch { }    // 漏掉的由 300 秒一次的兜底扫描补上
        }

        void PollOnce()
        {
            try
            {
                // Rescans mark folders dirty but leave activity times alone, so on their own they
                // raise ContentChanged and never OrderReady.
                foreach (string d in OrderFolders.EnumerateOrderFolders(_root, _grouped)) lock (_activity) _dirty.Add(d);
            }
            catch { }
        }

        /// <summary>path 的父目录是订单目录时返回父目录；否则 path 自己是订单目录时返回 path；
        /// 都不是返回 null。</summary>
        string OrderFolderOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string parent = null;
            try { parent = Path.GetDirectoryName(path); } catch { }
            // Example: a file directly in an order folder maps to its parent, and a newly created
            // order folder maps to itself. A path where neither the parent nor the path itself is
            // an order folder is ignored.
            if (IsOrderDir(parent)) return parent;
            // Because of the existence check, a deleted folder no longer maps to itself.
            try { if (Directory.Exists(path) && IsOrderDir(path)) return path; } catch { }
            return null;
        }

        bool IsOrderDir(string dir)
        {
            return OrderFolders.IsOrderFolder(dir, _root, _grouped);
        }

        void Tick(object s, EventArgs e)
        {
            if (++_tickCount % 300 == 0) PollOnce();   // 5 分钟把 FSW 丢事件兜回状态修正

            List<string> dirty = null;
            List<string> ready = null;
            lock (_activity)
            {
                if (_dirty.Count > 0)                  // 限流：剩下的留到下一轮
                {
                    dirty = new List<string>(Math.Min(_dirty.Count, MaxDirtyPerTick));
                    // HashSet order is unspecified, so which 6 folders go first is arbitrary; the
                    // rest wait for later ticks.
                    foreach (string d in _dirty)
                    {
                        dirty.Add(d);
                        if (dirty.Count >= MaxDirtyPerTick) break;
                    }
                    foreach (string d in dirty) _dirty.Remove(d);
                }

                var now = DateTime.Now;
                List<string> idle = null;               // ★ 枚举时别改字典
                foreach (var kv in _activity)
                    if ((now - kv.Value).TotalSeconds >= 30)
                        (idle ?? (idle = new List<string>())).Add(kv.Key);
                // Idle keys are collected first and removed here, because removing from a
                // Dictionary while enumerating it throws.
                if (idle != null)
                    foreach (string k in idle)
                    {
                        _activity.Remove(k);
                        _readyBacklog.Enqueue(k);
                    }

                if (_readyBacklog.Count > 0)
                {
                    ready = new List<string>(Math.Min(_readyBacklog.Count, MaxReadyPerTick));
                    // Example: 20 folders going idle at once are raised as 8, 8 and 4 over three
                    // ticks.
                    while (_readyBacklog.Count > 0 && ready.Count < MaxReadyPerTick)
                        ready.Add(_readyBacklog.Dequeue());
                }
            }

            // Events are raised after the lock is released, so slow handlers do not hold up
            // watcher callbacks.
            if (dirty != null)
                foreach (string d in dirty) ContentChanged?.Invoke(d);
            if (ready != null)
                foreach (string d in ready) OrderReady?.Invoke(d);
        }

        public void Dispose() { _watcher?.Dispose(); _timer?.Dispose(); }
    }
}
