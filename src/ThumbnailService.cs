/*
 * Decodes thumbnails one at a time on a single below-normal background thread that every caller
 * shares. Enqueue drops repeat requests for the same page object, caps the backlog and starts the
 * worker if none is running. The worker drains the queue, puts failed requests back at the tail,
 * stores a successful bitmap on the page and then calls the request's callback on the worker
 * thread. One lock guards the queue, the dedupe set and the worker reference, so an exiting worker
 * and a new Enqueue can't miss each other.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace Printer
{
    /// <summary>
    /// 缩略图统一的单线程后台解码队列。
    /// 所有面板共用一个队列：同一张图不重复入队，失败会重试，最终成功或失败都会回调。
    /// </summary>
    public static class ThumbnailService
    {
        const int MaxW = 160, MaxH = 120;
        const int MaxQueue = 2000;                       // 队列上限，极端情况下宁可少生成也不撑爆内存
        const int MaxAttempt = 3;

        /// <summary>
        /// Attempt counts the failures so far and starts at 0.
        /// </summary>
        class Req { public PhotoPage Page; public bool Landscape; public Action<PhotoPage, Bitmap, string> Done; public int Attempt; }

        static readonly object _lock = new object();
        static readonly LinkedList<Req> _queue = new LinkedList<Req>();
        static readonly HashSet<PhotoPage> _queued = new HashSet<PhotoPage>(); // 去重：同一张不重复入队
        static Thread _worker;

        /// <summary>done(page, 缩略图, 错误信息)；缩略图为 null 表示失败（累计 MaxAttempt 次后放弃）。</summary>
        public static void Enqueue(PhotoPage page, bool landscape, Action<PhotoPage, Bitmap, string> done)
        {
            if (page == null || done == null || string.IsNullOrEmpty(page.FilePath)) return;
            lock (_lock)
            {
                if (!_queued.Add(page)) return;          // 已在队列中
                _queue.AddLast(new Req { Page = page, Landscape = landscape, Done = done });
                // A dropped request is also removed from the dedupe set, so its page can be queued
                // again, and its callback is not called.
                while (_queue.Count > MaxQueue)          // 超限丢掉最老的请求
                {
                    var old = _queue.First.Value;
                    _queue.RemoveFirst();
                    _queued.Remove(old.Page);
                }
                if (_worker == null)
                {
                    _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "缩略图解码", Priority = ThreadPriority.BelowNormal };
                    _worker.Start();
                }
            }
        }

        static void WorkerLoop()
        {
            while (true)
            {
                Req r;
                lock (_lock)
                {
                    if (_queue.Count == 0) { _worker = null; return; }
                    r = _queue.First.Value;
                    _queue.RemoveFirst();
                }

                Bitmap bmp = null;
                string err = null;
                try { bmp = PrintEngine.CreateThumbnail(r.Page.FilePath, r.Landscape, MaxW, MaxH); }
                catch (Exception ex)
                {
                    err = ex.Message;
                    // Example: Attempt goes 1, 2, 3 with sleeps of 300, 600 and 900 ms, so a file
                    // gets four tries in all. The sleeps hold up the whole queue, and the page
                    // stays in _queued while it is requeued.
                    if (r.Attempt < MaxAttempt) { r.Attempt++; Thread.Sleep(300 * r.Attempt); lock (_lock) _queue.AddLast(r); continue; }
                }
                // The page leaves the set before the callback runs, so the callback can enqueue
                // the same page again.
                lock (_lock) _queued.Remove(r.Page);
                if (bmp != null) r.Page.Thumbnail = bmp;
                try { r.Done(r.Page, bmp, err); } catch { }
            }
        }
    }
}
