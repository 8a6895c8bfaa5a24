/*
 * Queues print-status and printer-fault reports and delivers them on one background thread.
 * Delivery is either by HTTP POST to a report host or, when this machine runs ReportServer in host
 * mode, by appending straight into ReportStore. Until Configure is called both enable flags are
 * false and nothing is reported. Dispatch, Finish and Fault each build a form dictionary through
 * Base, and Enqueue adds it to a bounded queue guarded by _lock, starting a worker if none is
 * running. The worker drains the queue in order and exits when it is empty, so a later report
 * starts a new worker.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace Printer
{
    // 客户端：把出打印报告的事异步推给中心服务器。
    // 走 POST 表单：http://主机:8080/api/report
    // 完全异步、单线程顺序发送（同一台客户端先后打出的报告在服务端不会乱序），不阻塞主界面拾取流水线。
    public static class PrintReporter
    {
        /// <summary>
        /// When 500 jobs are pending, each new job evicts the oldest one, so an unreachable host
        /// cannot make the queue grow without bound.
        /// </summary>
        const int MaxQueue = 500;
        static readonly object _lock = new object();
        static readonly Queue<Job> _queue = new Queue<Job>();
        /// <summary>
        /// Null means no worker is running. It is set and cleared only under _lock, which is what
        /// keeps the worker count at most one.
        /// </summary>
        static Thread _worker;
        /// <summary>
        /// These flags are volatile because engine threads read them while Configure may be writing
        /// them.
        /// </summary>
        static volatile bool _enabled;
        static volatile bool _hostEnabled;
        static string _baseUrl;              // 主机基础地址（http://host:port）
        static string _machine = Environment.MachineName;
        /// <summary>
        /// Together with _lastLogAt, this lets LogOnce suppress a repeated identical message. Both
        /// are touched only from the worker thread.
        /// </summary>
        static string _lastLog;
        static DateTime _lastLogAt = DateTime.MinValue;

        class Job
        {
            /// <summary>
            /// Local is fixed when the job is enqueued, so the job keeps its route even if host
            /// mode changes before it is sent.
            /// </summary>
            public bool Local;
            public Dictionary<string, string> Form;
        }

        // ---------- 配置 ----------
        public static bool Enabled { get { return _enabled; } }
        /// <summary>
        /// Active is true when client reporting is on, or when this machine is host and its server
        /// is actually running.
        /// </summary>
        public static bool Active { get { return _enabled || DirectToLocal; } }
        public static string TargetText
        {
            get
            {
                if (!Active) return "未启用";
                if (DirectToLocal) return "本机（既是主机，直接写入本地库）";
                if (!_enabled) return "未启用";
                return _baseUrl;
            }
        }

        /// <summary>
        /// Host mode alone is not enough: if ReportServer failed to start (for example because the
        /// port was taken), jobs are not written locally and go over HTTP only when Enabled is set.
        /// </summary>
        static bool DirectToLocal { get { return _hostEnabled && ReportServer.IsRunning; } }

        /// <summary>
        /// A null config or null Report section switches both modes off. Otherwise all target state
        /// is rebuilt, and the machine name is also pushed into ReportStore so that locally stored
        /// records carry the same name.
        /// </summary>
        public static void Configure(AppConfig cfg)
        {
            ReportSettings rs = cfg == null ? null : cfg.Report;
            if (rs == null) { _enabled = false; _hostEnabled = false; return; }
            _machine = String.IsNullOrWhiteSpace(rs.MachineName) ? Environment.MachineName : rs.MachineName.Trim();
            _baseUrl = NormalizeBase(rs.HostUrl, rs.Port);
            _enabled = rs.Enabled;
            _hostEnabled = rs.HostEnabled;
            ReportStore.LocalMachineName = _machine;
        }

        static bool ShouldReport { get { return _enabled || DirectToLocal; } }

        // ---------- 对引擎暴露的入口 ----------
        public static void OrderStatus(OrderInfo o, string status, string printerName, string alias, int totalPages, int printed, int failed, string problem)
        {
            // Reports are also suppressed entirely while the engine is in test mode.
            if (!ShouldReport || o == null) return;
            if (PrintEngine.TestMode) return;
            var f = Base(status, o, printerName, alias);
            // The whole order's page count is preferred. Example: OrderTotalPages 0 with a Pages
            // list of 12 gives 12, while an empty Pages list gives 0, so the next line falls back
            // to the caller's totalPages.
            int tp = o.OrderTotalPages > 0 ? o.OrderTotalPages : (o.Pages == null ? totalPages : o.Pages.Count);
            if (tp <= 0) tp = totalPages;
            // Base stored the same value as "event", so for order reports event and status match;
            // Fault is where they differ.
            f["status"] = status;
            f["total"] = tp.ToString();
            f["printed"] = printed.ToString();
            f["failed"] = failed.ToString();
            if (!String.IsNullOrWhiteSpace(problem)) f["problem"] = problem;
            Enqueue(f);
        }

        public static void Dispatch(OrderInfo o, string printerName, string alias, int totalPages)
        {
            // This reports the order as printing ("打印中") with zero printed and zero failed pages.
            OrderStatus(o, "打印中", printerName, alias, totalPages, 0, 0, null);
        }

        public static void Finish(OrderInfo o, string printerName, string alias, string status, int totalPages, int printed, int failed, string problem)
        {
            // A blank status becomes "打印结束", and "已暂停" is rewritten to "暂停中", so a paused order
            // reaches the host under a single status name.
            string ev = String.IsNullOrWhiteSpace(status) ? "打印结束" : status;
            if (ev == "已暂停") ev = "暂停中";
            OrderStatus(o, ev, printerName, alias, totalPages, printed, failed, problem);
        }

        public static void Fault(string printerName, string alias, string error, string orderId)
        {
            if (!ShouldReport) return;
            if (PrintEngine.TestMode) return;
            // With no order, Base adds no order fields. The event is "故障", the status is the error
            // text or a generic fallback, and the problem text gets the order id appended when one
            // is given.
            var f = Base("故障", null, printerName, alias);
            f["status"] = String.IsNullOrWhiteSpace(error) ? "打印机异常" : error;
            f["problem"] = String.IsNullOrEmpty(orderId) ? error : error + "（订单 " + orderId + "）";
            Enqueue(f);
        }

        // ---------- 内部 ----------
        static Dictionary<string, string> Base(string ev, OrderInfo o, string printer, string alias)
        {
            // Keys are case-insensitive, matching the dictionary that ReportServer.ParseForm
            // builds on the receiving side.
            var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            f["event"] = ev;
            f["machine"] = _machine;
            f["printer"] = printer ?? "";
            f["alias"] = !String.IsNullOrWhiteSpace(alias) ? alias : (printer ?? "");
            // This is the client's local time with no offset, formatted the same way ReportServer
            // formats its own timestamps.
            f["clientTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (o != null)
            {
                f["orderId"] = o.Id ?? "";
                f["size"] = o.Size ?? "";
                // Lamination is sent as "1" or "0" rather than as a bool string.
                f["laminate"] = o.Laminate ? "1" : "0";
                f["remark"] = o.Remark ?? "";
            }
            return f;
        }

        static void Enqueue(Dictionary<string, string> form)
        {
            if (form == null) return;
            Job job = new Job { Local = DirectToLocal, Form = form };
            lock (_lock)
            {
                // Eviction and insertion happen under the same lock, so the count can never exceed
                // MaxQueue.
                if (_queue.Count >= MaxQueue) _queue.Dequeue(); // 存满丢最早一条
                _queue.Enqueue(job);
                // The worker is started inside the lock, so two concurrent Enqueue calls cannot
                // both see null and start two workers.
                if (_worker == null)
                {
                    // It runs as a background thread so that it never keeps the process alive;
                    // reports still queued when the program exits are lost.
                    _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "后台上报" };
                    _worker.Start();
                }
            }
        }

        static void WorkerLoop()
        {
            while (true)
            {
                Job job;
                lock (_lock)
                {
                    // The worker clears itself under the same lock that Enqueue uses to test for a
                    // worker. A job added just after this point therefore starts a new worker
                    // instead of being stranded.
                    if (_queue.Count == 0) { _worker = null; break; }
                    job = _queue.Dequeue();
                }
                // A failed local write is logged and the record is dropped without retry.
                if (job.Local)
                {
                    try
                    {
                        ReportRecord r = ReportStore.FromForm(job.Form);
                        if (String.IsNullOrWhiteSpace(r.MachineName)) r.MachineName = _machine;
                        ReportStore.Append(r);
                    }
                    catch (Exception ex) { LogOnce("后台上报（本地写入）失败：" + ex.Message, ex.Message); }
                }
                else
                {
                    // Remote sends run on this same thread, so a slow or failing host delays every
                    // job queued behind it.
                    TrySend(job.Form);
                }
            }
        }

        static void TrySend(Dictionary<string, string> form)
        {
            // The body is encoded once and reused for each retry.
            byte[] data = Encoding.UTF8.GetBytes(ToFormBody(form));
            string url = _baseUrl + "/api/report";
            // The send is tried up to three times, with waits of 800 ms and then 2000 ms; after
            // the third failure the job is logged and dropped. One job can therefore hold the
            // worker for several seconds of timeouts plus 2.8 s of sleep.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded";
                    // Both timeouts are 2.5 s, which bounds each attempt's connect, write and read
                    // phases.
                    req.Timeout = 2500;
                    req.ReadWriteTimeout = 2500;
                    req.KeepAlive = false;
                    req.ContentLength = data.Length;
                    using (System.IO.Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (System.IO.Stream rs = resp.GetResponseStream()) { if (rs != null) rs.ReadByte(); }
                    return;
                }
                catch (Exception ex)
                {
                    if (attempt >= 2)
                    {
                        LogOnce("后台上报发送失败（" + form["event"] + "）：" + ex.Message, ex.Message);
                        break;
                    }
                    Thread.Sleep(attempt == 0 ? 800 : 2000);
                }
            }
        }

        /// <summary>
        /// Keys and values are percent-encoded with EscapeDataString, so spaces become %20. The
        /// server's ParseForm decodes both %20 and '+'.
        /// </summary>
        static string ToFormBody(Dictionary<string, string> form)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var kv in form)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            return sb.ToString();
        }

        static void LogOnce(string text, string key)
        {
            // The same text within 60 seconds of its last logging is dropped, so a host that stays
            // down produces one line per minute instead of one per job.
            if (text == _lastLog && (DateTime.Now - _lastLogAt).TotalSeconds < 60) return;
            _lastLog = text; _lastLogAt = DateTime.Now;
            try { PrintEngine.LogLine(text); } catch { }
        }

        // http://host:port → 规范化（补默认端口、去尾斜杠）
        public static string NormalizeBase(string hostUrl, int port)
        {
            // A port outside 1–65535 is replaced with 8080.
            if (port <= 0 || port > 65535) port = 8080;
            // A blank host means the loopback address on the chosen port.
            if (String.IsNullOrWhiteSpace(hostUrl)) return "http://127.0.0.1:" + port;
            string s = hostUrl.Trim().TrimEnd('/');
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) s = "http://" + s;
            try
            {
                Uri u = new Uri(s);
                UriBuilder b = new UriBuilder(u);
                // An explicit port in HostUrl wins, and the Port setting applies only when the URL
                // has none. "myhost:9000" keeps 9000, but "myhost" and also an explicit
                // "myhost:80" count as default and get the Port setting.
                if (u.IsDefaultPort) b.Port = port;
                b.Path = "";
                b.Query = "";
                return b.Uri.GetLeftPart(UriPartial.Authority);
            }
            catch { return "http://127.0.0.1:" + port; }
        }
    }
}
