/*
 * Runs a minimal HTTP/1.1 server on a raw TcpListener so this machine can act as the report host.
 * It serves the dashboard page, a ping endpoint, a JSON query over ReportStore, and a POST
 * endpoint that appends records sent by PrintReporter. Start opens a listener and gives it its own
 * accept thread, and each connection is handled on the thread pool: read header, read body by
 * Content-Length, route by path, write one response, close. An accept thread exits once its
 * listener is no longer the current _listener, which lets Start switch ports without joining
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Printer
{
    // 这台机器自已当“后台”：任何一个桌面版客户端以主机模式启动时，就会在它的 8080 端口上提供同一个看板网页 + 一个接受报告的接口。
    // 看板和接口是同一套代码、同一个库 ReportStore，所以哪台开着桌面版，哪台就可以当后台看，不用装任何东西。
    public static class ReportServer
    {
        /// <summary>
        /// AcceptLoop compares this reference against the listener it was given, to tell whether it
        /// is still the current one.
        /// </summary>
        static TcpListener _listener;
        static Thread _acceptThread;
        static volatile bool _running;

        /// <summary>
        /// Port is zero whenever the server is stopped or failed to start.
        /// </summary>
        public static int Port { get; private set; }
        public static bool IsRunning { get { return _running; } }
        /// <summary>最近一次启动失败的原因（端口被占用等），成功时为空</summary>
        public static string LastError { get; private set; }

        /// <summary>
        /// When the server is not running this still builds a URL, using 8080, and it uses the
        /// loopback address when no LAN address is found.
        /// </summary>
        public static string LocalUrl
        {
            get
            {
                int p = Port > 0 ? Port : 8080;
                string ip = LocalIPv4();
                return "http://" + (String.IsNullOrEmpty(ip) ? "127.0.0.1" : ip) + ":" + p + "/";
            }
        }

        public static bool Start(int port)
        {
            // A repeat call for the same running port does nothing. Any other call stops the
            // current listener first, so if the new port then fails the server is left stopped.
            if (_running && Port == port) return true;
            Stop();
            if (port <= 0 || port > 65535) port = 8080;
            try
            {
                // IPAddress.Any listens on every interface, so other machines on the network can
                // reach the dashboard and the report endpoint.
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
                Port = port;
                // Port and _running are set before the accept thread starts, because its loop
                // condition reads _running and _listener immediately.
                _running = true;
                LastError = null;
                _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "后台看板服务 " + port };
                // The listener is passed as thread state so that the thread knows which listener
                // it owns.
                _acceptThread.Start(_listener);
                PrintEngine.LogLine("后台看板服务已启动：http://0.0.0.0:" + port + "/（本机访问 " + LocalUrl + "），数据目录 " + ReportStore.StoragePath);
                return true;
            }
            catch (Exception ex)
            {
                _running = false;
                Port = 0;
                LastError = DescribeStartError(ex, port);
                PrintEngine.LogLine("后台看板服务启动失败（端口 " + port + "）：" + ex.Message);
                // The half-started listener is stopped and cleared so that a later Start begins
                // from a clean state.
                try { if (_listener != null) _listener.Stop(); } catch { }
                _listener = null;
                return false;
            }
        }

        public static void Stop()
        {
            // _running is cleared before the listener is stopped. The blocked AcceptTcpClient then
            // throws, the accept thread sees _running false and exits, and requests already in
            // flight finish on their own.
            _running = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
            _listener = null;
            Port = 0;
        }

        static string DescribeStartError(Exception ex, int port)
        {
            SocketException se = ex as SocketException;
            // Only the port-in-use and access-denied socket errors get specific advice; anything
            // else falls through to the raw exception message.
            if (se != null && se.SocketErrorCode == SocketError.AddressAlreadyInUse) return "端口 " + port + " 已被其它程序占用。请换一个端口（例如 8081），或先关掉占用它的程序。";
            if (se != null && se.SocketErrorCode == SocketError.AccessDenied) return "端口 " + port + " 被系统保留或权限不足，请换一个大于 1024 的端口。";
            return "启动失败：" + ex.Message;
        }

        static void AcceptLoop(object state)
        {
            // 每个线程只管启动它的那个监听；换端口重启后旧线程就退出
            TcpListener listener = (TcpListener)state;
            // This loop runs only while the server is on and this thread's listener is still the
            // current one.
            while (_running && _listener == listener)
            {
                TcpClient client = null;
                try { client = listener.AcceptTcpClient(); }
                catch
                {
                    // An accept error on the live listener is treated as transient: the loop waits
                    // 200 ms and tries again. After Stop or a port change it exits.
                    if (!_running || _listener != listener) break;
                    Thread.Sleep(200);
                    continue;
                }
                TcpClient c = client;
                // Handling each client on the thread pool keeps a slow client from blocking new
                // accepts.
                ThreadPool.QueueUserWorkItem(_ => HandleClient(c));
            }
        }

        static void HandleClient(TcpClient client)
        {
            if (client == null) return;
            // Disposing the client closes the connection after one response, so each connection
            // serves exactly one request.
            using (client)
            {
                try
                {
                    // Timeouts are in milliseconds. A client that stalls for 6 s while sending
                    // makes a read throw, which is caught below and logged.
                    client.ReceiveTimeout = 6000;
                    client.SendTimeout = 8000;
                    using (NetworkStream stream = client.GetStream())
                    {
                        byte[] headerBytes;
                        // If no complete header arrives, the connection is closed with no
                        // response.
                        if (!ReadHeader(stream, out headerBytes)) return;
                        string header = Encoding.UTF8.GetString(headerBytes);
                        string[] lines = header.Split(new[] { "\r\n" }, StringSplitOptions.None);
                        if (lines.Length == 0) return;
                        // "POST /api/report HTTP/1.1" splits into method "POST" and target
                        // "/api/report"; the method is uppercased so that Route can compare it
                        // ordinally.
                        string[] first = lines[0].Split(' ');
                        if (first.Length < 2) return;
                        string method = first[0].ToUpperInvariant();
                        string target = first[1];
                        string path = target;
                        string query = "";
                        int q = target.IndexOf('?');
                        // "/api/query?from=a&to=b" gives path "/api/query" and query
                        // "from=a&to=b".
                        if (q >= 0) { path = target.Substring(0, q); query = target.Substring(q + 1); }
                        int len = 0;
                        for (int i = 1; i < lines.Length; i++)
                        {
                            if (lines[i].StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            {
                                // 15 is the length of "Content-Length:". Only the first such
                                // header is used, and an unparseable value leaves len at 0,
                                // meaning no body.
                                int.TryParse(lines[i].Substring(15).Trim(), out len);
                                break;
                            }
                        }
                        string body = "";
                        if (len > 0)
                        {
                            // Bodies over 256 KB (262,144 bytes) are refused with 413 before any
                            // of the body is read.
                            if (len > 256 * 1024) { WriteText(stream, 413, "text/plain; charset=utf-8", "请求体过大"); return; }
                            // ReadBytes may return fewer bytes if the peer closes early; whatever
                            // arrived is decoded and routed as the body.
                            body = Encoding.UTF8.GetString(ReadBytes(stream, len));
                        }
                        Route(stream, method, path, query, body);
                    }
                }
                catch (Exception ex)
                {
                    try { PrintEngine.LogLine("后台看板：请求处理异常 -> " + ex.Message); } catch { }
                }
            }
        }

        static void Route(Stream stream, string method, string path, string query, string body)
        {
            // Paths match case-insensitively. The method was already uppercased, so the ordinal
            // comparison accepts "get" too.
            if (String.Equals(path, "/", StringComparison.OrdinalIgnoreCase) || String.Equals(path, "/index.html", StringComparison.OrdinalIgnoreCase))
            {
                if (!String.Equals(method, "GET", StringComparison.Ordinal)) { WriteText(stream, 405, "text/plain; charset=utf-8", "只支持 GET"); return; }
                WriteText(stream, 200, "text/html; charset=utf-8", GetDashboardHtml());
                return;
            }
            if (String.Equals(path, "/api/ping", StringComparison.OrdinalIgnoreCase))
            {
                // The ping endpoint answers any method and is not restricted like the others.
                WriteText(stream, 200, "application/json; charset=utf-8", "{\"ok\":true,\"host\":" + Js(Environment.MachineName) + ",\"time\":" + Js(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + ",\"storage\":" + Js(ReportStore.StoragePath) + "}");
                return;
            }
            if (String.Equals(path, "/api/query", StringComparison.OrdinalIgnoreCase))
            {
                if (!String.Equals(method, "GET", StringComparison.Ordinal)) { WriteText(stream, 405, "text/plain; charset=utf-8", "只支持 GET"); return; }
                HandleQuery(stream, query);
                return;
            }
            if (String.Equals(path, "/api/report", StringComparison.OrdinalIgnoreCase))
            {
                if (!String.Equals(method, "POST", StringComparison.Ordinal)) { WriteText(stream, 405, "text/plain; charset=utf-8", "只支持 POST"); return; }
                HandleReport(stream, body);
                return;
            }
            WriteText(stream, 404, "text/plain; charset=utf-8", "页面不存在");
        }

        static void HandleQuery(Stream stream, string query)
        {
            // Missing times default to a range from today's midnight to now, and NormalizeRange
            // may adjust both ends before the query. Results are capped at 5000 rows, and each
            // facet list at 30 entries.
            Dictionary<string, string> q = ParseForm(query);
            DateTime from = ParseTime(Get(q, "from")) ?? DateTime.Now.Date;
            DateTime to = ParseTime(Get(q, "to")) ?? DateTime.Now;
            ReportStore.NormalizeRange(ref from, ref to);
            List<ReportRecord> rows = ReportStore.QueryForWeb(from, to, Get(q, "printer"), Get(q, "machine"), Get(q, "order"), Get(q, "status"), 5000);
            List<string> printers, machines, statuses;
            ReportStore.Facets(30, out printers, out machines, out statuses);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"total\":").Append(rows.Count).Append(",\"from\":").Append(Js(from.ToString("yyyy-MM-dd HH:mm:ss"))).Append(",\"to\":").Append(Js(to.ToString("yyyy-MM-dd HH:mm:ss")));
            sb.Append(",\"rows\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                ReportRecord r = rows[i];
                if (i > 0) sb.Append(',');
                DateTime when = r.UpdatedTime > r.RecvTime ? r.UpdatedTime : r.RecvTime;
                // Each row's display time is the later of UpdatedTime and RecvTime. The printer
                // shows the alias when set, otherwise the name, and a ClientTime of
                // DateTime.MinValue is sent as an empty string.
                sb.Append('{').Append("\"time\":").Append(Js(when.ToString("yyyy-MM-dd HH:mm:ss")))
                    .Append(',').Append("\"created\":").Append(Js(r.RecvTime.ToString("yyyy-MM-dd HH:mm:ss")))
                    .Append(',').Append("\"event\":").Append(Js(r.Event))
                    .Append(',').Append("\"trail\":").Append(Js(r.Trail))
                    .Append(',').Append("\"order\":").Append(Js(r.OrderId))
                    .Append(',').Append("\"size\":").Append(Js(r.Size))
                    .Append(',').Append("\"laminate\":").Append(r.Laminate ? "true" : "false")
                    .Append(',').Append("\"machine\":").Append(Js(r.MachineName))
                    .Append(',').Append("\"printer\":").Append(Js(String.IsNullOrWhiteSpace(r.PrinterAlias) ? r.PrinterName : r.PrinterAlias))
                    .Append(',').Append("\"printerName\":").Append(Js(r.PrinterName))
                    .Append(',').Append("\"status\":").Append(Js(r.Status))
                    .Append(',').Append("\"total\":").Append(r.TotalPages)
                    .Append(',').Append("\"printed\":").Append(r.PrintedPages)
                    .Append(',').Append("\"failed\":").Append(r.FailedPages)
                    .Append(',').Append("\"problem\":").Append(Js(r.Problem))
                    .Append(',').Append("\"remark\":").Append(Js(r.Remark))
                    .Append(',').Append("\"client\":").Append(Js(r.ClientTime == DateTime.MinValue ? "" : r.ClientTime.ToString("yyyy-MM-dd HH:mm:ss")))
                    .Append('}');
            }
            sb.Append(']');
            sb.Append(",\"printers\":[");
            for (int i = 0; i < printers.Count; i++) { if (i > 0) sb.Append(','); sb.Append(Js(printers[i])); }
            sb.Append("],\"machines\":[");
            for (int i = 0; i < machines.Count; i++) { if (i > 0) sb.Append(','); sb.Append(Js(machines[i])); }
            sb.Append("],\"statuses\":[");
            for (int i = 0; i < statuses.Count; i++) { if (i > 0) sb.Append(','); sb.Append(Js(statuses[i])); }
            sb.Append("]}");
            WriteText(stream, 200, "application/json; charset=utf-8", sb.ToString());
        }

        static void HandleReport(Stream stream, string body)
        {
            // Missing fields get defaults: event "等待中", status equal to the event, and a
            // placeholder machine name.
            ReportRecord r = ReportStore.FromForm(ParseForm(body));
            if (String.IsNullOrWhiteSpace(r.Event)) r.Event = "等待中";
            if (String.IsNullOrWhiteSpace(r.Status)) r.Status = r.Event;
            if (String.IsNullOrWhiteSpace(r.MachineName)) r.MachineName = "未命名电脑";
            bool ok = ReportStore.Append(r);
            // A failed save still returns HTTP 200; the failure is signalled only by ok:false in
            // the JSON.
            WriteText(stream, 200, "application/json; charset=utf-8", ok ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"save failed\"}");
        }

        /// <summary>
        /// The header is read one byte at a time so that the stream is left positioned exactly at
        /// the first body byte. matched counts progress through CR LF CR LF.
        /// </summary>
        static bool ReadHeader(Stream stream, out byte[] header)
        {
            header = null;
            List<byte> buf = new List<byte>(1024);
            int matched = 0;
            while (buf.Count < 16 * 1024)
            {
                int b = stream.ReadByte();
                if (b < 0) return false;
                buf.Add((byte)b);
                if (matched == 0 && b == 13) matched = 1;
                else if (matched == 1 && b == 10) matched = 2;
                else if (matched == 2 && b == 13) matched = 3;
                else if (matched == 3 && b == 10) matched = 4;
                else matched = (b == 13) ? 1 : 0;
                // The returned header includes the blank-line terminator, which is why the split
                // in HandleClient yields trailing empty lines.
                if (matched == 4) { header = buf.ToArray(); return true; }
            }
            // 16 KB without a blank line counts as failure.
            return false;
        }

        static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] data = new byte[count];
            int got = 0;
            while (got < count)
            {
                // Read may return fewer bytes than asked, so the loop accumulates until count
                // bytes arrive or the peer closes.
                int n = stream.Read(data, got, count - got);
                if (n <= 0) break;
                got += n;
            }
            if (got == count) return data;
            byte[] part = new byte[got];
            Array.Copy(data, part, got);
            return part;
        }

        static void WriteText(Stream stream, int code, string contentType, string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text ?? "");
            string reason;
            // Only the status codes this class sends have proper reason phrases; anything else is
            // labelled "Error".
            switch (code)
            {
                case 200: reason = "OK"; break;
                case 404: reason = "Not Found"; break;
                case 405: reason = "Method Not Allowed"; break;
                case 413: reason = "Payload Too Large"; break;
                default: reason = "Error"; break;
            }
            StringBuilder head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(code).Append(' ').Append(reason).Append("\r\n");
            head.Append("Content-Type: ").Append(contentType).Append("\r\n");
            head.Append("Content-Length: ").Append(payload.Length).Append("\r\n");
            head.Append("Cache-Control: no-store\r\n");
            // Connection: close tells the client the socket ends after this response, matching the
            // one-request-per-connection handling.
            head.Append("Connection: close\r\n\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            if (payload.Length > 0) stream.Write(payload, 0, payload.Length);
            try { stream.Flush(); } catch { }
        }

        static Dictionary<string, string> ParseForm(string text)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (String.IsNullOrEmpty(text)) return d;
            foreach (string part in text.Split('&'))
            {
                if (part.Length == 0) continue;
                int e = part.IndexOf('=');
                string k = e < 0 ? part : part.Substring(0, e);
                string v = e < 0 ? "" : part.Substring(e + 1);
                // '+' is turned into a space before unescaping, so both '+' and %20 decode to a
                // space, and a literal plus must arrive as %2B.
                k = Uri.UnescapeDataString(k.Replace("+", " "));
                v = Uri.UnescapeDataString(v.Replace("+", " "));
                // Keys are case-insensitive, a later duplicate overwrites an earlier one, and
                // parts with an empty key are dropped.
                if (k.Length > 0) d[k] = v;
            }
            return d;
        }

        static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            // Missing keys and null values both come back as "", never null.
            return d != null && d.TryGetValue(key, out v) ? (v ?? "") : "";
        }

        static DateTime? ParseTime(string s)
        {
            if (String.IsNullOrWhiteSpace(s)) return null;
            DateTime t;
            // Culture-invariant parsing is tried first; the machine's current culture is the
            // second chance; anything else yields null, which callers replace with a default.
            if (DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return t;
            if (DateTime.TryParse(s.Trim(), out t)) return t;
            return null;
        }

        static string Js(string s)
        {
            // Null and empty strings both encode as "".
            if (String.IsNullOrEmpty(s)) return "\"\"";
            StringBuilder d = new StringBuilder(s.Length + 8);
            d.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '\\': d.Append("\\\\"); break;
                    case '"': d.Append("\\\""); break;
                    case '\r': d.Append("\\r"); break;
                    case '\n': d.Append("\\n"); break;
                    case '\t': d.Append("\\t"); break;
                    default:
                        if (ch < 32) d.Append("\\u").Append(((int)ch).ToString("x4"));
                        else d.Append(ch);
                        break;
                }
            }
            d.Append('"');
            return d.ToString();
        }

        static string GetDashboardHtml()
        {
            try
            {
                // The dashboard is found among the embedded resources by a name ending in
                // WebDashboard.html. It is reread on every request, and the built-in fallback page
                // is returned if it is missing or unreadable.
                Assembly asm = Assembly.GetExecutingAssembly();
                string res = null;
                string[] names = asm.GetManifestResourceNames();
                foreach (string n in names)
                {
                    if (n.EndsWith("WebDashboard.html", StringComparison.OrdinalIgnoreCase)) { res = n; break; }
                }
                if (res != null)
                {
                    using (Stream st = asm.GetManifestResourceStream(res))
                    {
                        if (st != null)
                        {
                            using (StreamReader sr = new StreamReader(st, Encoding.UTF8))
                                return sr.ReadToEnd();
                        }
                    }
                }
            }
            catch { }
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>打印后台</title></head><body style=\"font-family:Microsoft YaHei;padding:24px\"><h2>打印后台已运行</h2><p>网页资源未正确打包，请用下面的接口查询：</p><p>/api/query?from=2026-11-09T00:00&amp;to=2026-11-09T23:59</p></body></html>";
        }

        static string LocalIPv4()
        {
            try
            {
                // Addresses are taken in DNS order, skipping non-IPv4 as well as link-local and
                // loopback prefixes. The first remaining one is returned, or null if DNS fails or
                // none qualifies.
                IPAddress[] all = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                foreach (IPAddress ip in all)
                {
                    if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                    string s = ip.ToString();
                    if (s.StartsWith("169.254.") || s.StartsWith("127.")) continue;
                    return s;
                }
            }
            catch { }
            return null;
        }
    }
}
