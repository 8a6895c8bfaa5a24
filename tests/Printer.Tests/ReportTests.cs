/*
 * Runs the report host on a free loopback port and checks two things: a status report sent by
 * PrintReporter reaches the host's /api/query endpoint, and the root URL serves the dashboard
 * page. Before each test the constructor points ReportStore at a fresh directory and starts
 * ReportServer. Dispose stops the server and gives PrintReporter a default AppConfig, so later
 * tests inherit neither. The client posts in the background, so the first test polls the query
 * until the order id shows up.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Printer.Tests
{
    /// <summary>后台看板：客户端上报经 HTTP 到主机，主机的查询和网页。</summary>
    public class ReportTests : IDisposable
    {
        /// <summary>
        /// The port is chosen per test instance: a listener binds port 0 and the port the OS
        /// assigned is read back.
        /// </summary>
        readonly int _port;

        public ReportTests()
        {
            // The value is discarded; the call only evaluates TestEnv.Root before any store is
            // configured.
            TestEnv.Root.ToString();
            ReportStore.Configure(TestEnv.NewDir("report"), true);
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            _port = ((IPEndPoint)l.LocalEndpoint).Port;
            // The probe listener is stopped at once so that ReportServer can bind the same port.
            l.Stop();
            Assert.True(ReportServer.Start(_port), ReportServer.LastError);
        }

        public void Dispose() { ReportServer.Stop(); PrintReporter.Configure(new AppConfig()); }

        string Get(string path)
        {
            using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                return wc.DownloadString("http://127.0.0.1:" + _port + path);
        }

        [Fact]
        public void ReportPostedByClientShowsInHostQuery()
        {
            var cfg = new AppConfig();
            cfg.Report = new ReportSettings { Enabled = true, HostUrl = "http://127.0.0.1:" + _port, MachineName = "B-12号机" };
            PrintReporter.Configure(cfg);
            string id = "R" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var o = new OrderInfo { Id = id, Size = "6寸", Remark = "加急" };
            PrintReporter.OrderStatus(o, "打印中", "Photo-A", "一号机", 2, 1, 0, null);

            string json = "";
            // Polls up to 50 times at 200 ms, about 10 seconds in all, and stops as soon as the id
            // appears in the response.
            for (int i = 0; i < 50 && !json.Contains(id); i++) { Thread.Sleep(200); json = Get("/api/query?order=" + id); }
            Assert.Contains("\"order\":\"" + id + "\"", json);
            Assert.Contains("\"machine\":\"B-12号机\"", json);
            Assert.Contains("\"printer\":\"一号机\"", json);
            Assert.Contains("\"status\":\"打印中\"", json);
            Assert.Contains("\"total\":2,\"printed\":1", json);
            // A machine filter with no match still answers ok with a total of 0, which shows the
            // query filters by machine.
            Assert.StartsWith("{\"ok\":true,\"total\":0,", Get("/api/query?order=" + id + "&machine=C-3"));

            // 刚收到、还没落盘就换了记录目录；新目录里当天的文件头一回读时正被锁着：哪条都不丢
            ReportStore.Append(new ReportRecord { OrderId = id + "b" });
            string moved = TestEnv.NewDir("report");
            ReportStore.Configure(moved, false);
            // FileShare.None holds an exclusive lock on today's file in the new directory, named
            // yyyy-MM-dd in the invariant culture, while the append runs.
            using (File.Open(Path.Combine(moved, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".xml"), FileMode.Open, FileAccess.Read, FileShare.None))
                ReportStore.Append(new ReportRecord { OrderId = id + "c" });
            // Forces pending records to disk, so the query below must return all three orders: one
            // posted, one appended before the move and one appended while the file was locked.
            ReportStore.FlushNow();
            json = Get("/api/query?order=" + id);
            Assert.All(new[] { id, id + "b", id + "c" }, o2 => Assert.Contains("\"order\":\"" + o2 + "\"", json));
        }

        [Fact]
        public void DashboardPageIsServedAtRoot()
        {
            string html = Get("/");
            Assert.Contains("/api/query?", html);
            Assert.DoesNotContain("网页资源未正确打包", html);
        }
    }
}
