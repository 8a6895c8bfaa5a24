/*
 * Straightens photos one file at a time on a single below-normal background thread. Enqueue merges
 * repeat requests for a path, ignoring case, until that path has been processed. The worker exits
 * when the queue is empty, and the next Enqueue starts a new one under the same lock. While
 * paused, items stay queued and the worker checks again every 1.5 seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Printer
{
    /// <summary>
    /// 方向规范化统一的 1 线程低优先级队列。
    /// 所有文件共用一条队列；文件落盘后等写入稳定（最近 2 秒没再改过）才转；
    /// 前台往本地打印机出纸时可用 SetPaused 让路。
    /// </summary>
    public static class OrientationService
    {
        class Req { public string File; public bool Landscape; public string BackupRoot; }

        static readonly object _lock = new object();
        static readonly Queue<Req> _queue = new Queue<Req>();
        static readonly HashSet<string> _queued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static Thread _worker;
        /// <summary>
        /// volatile lets the worker see a change made on another thread without taking the lock.
        /// </summary>
        static volatile bool _paused;

        /// <summary>true=暂停处理（前台面板打印页往本地打印机出纸时）；停止前自行 false。</summary>
        public static void SetPaused(bool paused) { _paused = paused; }
        public static int PendingCount { get { lock (_lock) return _queue.Count; } }

        public static void Enqueue(string file, bool landscape, string backupRoot)
        {
            if (string.IsNullOrEmpty(file)) return;
            lock (_lock)
            {
                if (!_queued.Add(file)) return;   // 同一路径已在队列中：合并请求，不重复转同一张
                _queue.Enqueue(new Req { File = file, Landscape = landscape, BackupRoot = backupRoot });
                if (_worker == null)
                {
                    _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "照片方向规范化", Priority = ThreadPriority.BelowNormal };
                    _worker.Start();
                }
            }
        }

        static void WorkerLoop()
        {
            while (true)
            {
                Req r = null;
                lock (_lock)
                {
                    if (_queue.Count == 0) { _worker = null; return; }
                    if (!_paused) r = _queue.Dequeue();
                }
                if (r == null) { Thread.Sleep(1500); continue; }
                // Errors from normalizing are swallowed. The path always leaves the dedupe set, so
                // a later Enqueue can try it again.
                try { NormalizeWithRetry(r); }
                catch { }
                finally { lock (_lock) _queued.Remove(r.File); }
            }
        }

        /// <summary>等写入稳定（2 秒内有改动就先让路）后再转，最多等 3 次。</summary>
        static void NormalizeWithRetry(Req r)
        {
            for (int i = 0; i < 3; i++)
            {
                var fi = new FileInfo(r.File);
                if (!fi.Exists) return;
                // Example: a file written 0.5 s ago waits 1.2 s and is still too new at 1.7 s,
                // waits again, and is normalized at 2.9 s on the third pass. A file that is still
                // changing after three checks is left as it is.
                if ((DateTime.Now - fi.LastWriteTime).TotalSeconds < 2) { Thread.Sleep(1200); continue; }
                PrintEngine.NormalizeOrientation(r.File, r.Landscape, r.BackupRoot);
                return;
            }
        }
    }
}
