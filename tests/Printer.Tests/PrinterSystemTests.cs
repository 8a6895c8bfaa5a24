/*
 * Drives a real CUPS queue, Photo-B, with lp, cupsdisable and cupsenable, then polls
 * PrinterDiscovery.GetLiveStates until the snapshot shows the change. Each test gets its own page
 * file to submit. Because the background watcher publishes snapshots only after a delay, every
 * assertion runs on the result of WaitState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Printer.Tests
{
    /// <summary>打印机状态：CUPS 队列经 winspool 替身、SpoolWatch 到 PrinterDiscovery.GetLiveStates。</summary>
    public class PrinterSystemTests : IDisposable
    {
        const string Queue = "Photo-B";
        readonly string _file;

        public PrinterSystemTests()
        {
            _file = Path.Combine(TestEnv.NewDir("spool"), "page.txt");
            File.WriteAllText(_file, "page");
        }

        // 每个测试之后队列都恢复为启用、清空。
        public void Dispose()
        {
            Cups("cancel", "-a " + Queue);
            Cups("cupsenable", Queue);
        }

        /// <summary>
        /// Starts the command directly rather than through a shell and waits for it to exit; its
        /// output is not read.
        /// </summary>
        static void Cups(string cmd, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(cmd, args) { UseShellExecute = false }))
                p.WaitForExit();
        }

        void Submit(string title, bool hold = false)
        {
            // The title is quoted so that titles containing spaces stay one argument.
            Cups("lp", "-d " + Queue + (hold ? " -H hold" : "") + " -t \"" + title + "\" " + _file);
        }

        // SpoolWatch 在后台轮询，状态要等它发布新快照：最多等 10 秒。
        static PrinterLiveState WaitState(Func<PrinterLiveState, bool> done)
        {
            PrinterLiveState s = null;
            for (int i = 0; i < 100; i++)
            {
                s = PrinterDiscovery.GetLiveStates(new List<string> { Queue })[Queue];
                if (done(s)) break;
                Thread.Sleep(100);
            }
            // Returns the last snapshot even on timeout, so the assertions then report the state
            // actually seen.
            return s;
        }

        [Fact]
        public void HeldJobsAreCountedWithoutFault()
        {
            Submit("held-1", hold: true);
            Submit("held-2", hold: true);
            PrinterLiveState s = WaitState(x => x.JobCount == 2);
            Assert.Equal(2, s.JobCount);
            Assert.True(s.Known);
            Assert.False(s.Offline);
            Assert.Null(s.Error);
            // A held job is listed by its title followed by a paused marker.
            Assert.Contains("held-1（暂停）", s.JobText);
        }

        [Fact]
        public void DisabledQueueIsAFaultUntilEnabled()
        {
            Cups("cupsdisable", Queue);
            // A disabled queue is reported as offline with the error text Paused.
            PrinterLiveState s = WaitState(x => x.Offline);
            Assert.True(s.Offline);
            Assert.Equal("Paused", s.Error);

            Cups("cupsenable", Queue);
            s = WaitState(x => !x.Offline);
            Assert.False(s.Offline);
            Assert.Null(s.Error);
        }
    }
}
