/*
 * Reports an account's presence from a background thread. Start builds a new session, makes it
 * current under _lock and signals any earlier session to stop, then starts its worker. The worker
 * posts "online" at once and again after every HeartbeatMs wait until its stop event fires. Stop
 * detaches the current session, sets its reason, signals it and waits up to three seconds for the
 * final report. Any exception from the account calls ends the worker without a report.
 */
using System;
using System.Threading;

namespace Printer
{
    // 在线上报：登录后在后台线程里向账号服务报「在线」，之后每分钟报一次心跳；
    // Stop 时报一次下线原因（logout 主动退出账号 / exit 退出程序）。任何失败都吞掉，不影响打印。
    public static class PresenceReporter
    {
        const int HeartbeatMs = 60000;
        static readonly object _lock = new object();
        static Session _current;

        sealed class Session
        {
            public string BaseUrl, ApiKey, Phone, Reason;
            public readonly ManualResetEvent StopEvent = new ManualResetEvent(false);
            public Thread Worker;
        }

        /// <summary>开始为这个手机号报在线；已在报的会先静默结束。</summary>
        public static void Start(string apiBaseUrl, string apiKey, string phone)
        {
            var s = new Session { BaseUrl = apiBaseUrl, ApiKey = apiKey, Phone = phone };
            s.Worker = new Thread(() => Run(s)) { IsBackground = true, Name = "PresenceReporter" };
            Session old;
            lock (_lock) { old = _current; _current = s; }
            // The replaced session is signalled without a Reason, so its worker ends after the
            // wait and sends no final report.
            if (old != null) old.StopEvent.Set();
            s.Worker.Start();
        }

        /// <summary>停止上报并报下线原因；最多等 3 秒让这条下线报告发出去（退出程序时进程随后就结束）。</summary>
        public static void Stop(string reason)
        {
            Session s;
            lock (_lock) { s = _current; _current = null; }
            if (s == null) return;
            s.Reason = reason;
            s.StopEvent.Set();
            try { s.Worker.Join(3000); } catch { }
        }

        static void Run(Session s)
        {
            try
            {
                do { AccountApi.Presence(s.BaseUrl, s.ApiKey, s.Phone, "online"); }
                while (!s.StopEvent.WaitOne(HeartbeatMs));
                // Reason is null when the session was ended by Start rather than Stop, so only
                // Stop produces the closing report.
                if (s.Reason != null) AccountApi.Presence(s.BaseUrl, s.ApiKey, s.Phone, s.Reason);
            }
            catch { }
        }
    }
}
