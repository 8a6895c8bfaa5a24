/*
 * Finds the installed printers and turns SpoolWatch's latest snapshots into one PrinterLiveState per
 * printer for MainForm's status round. The job snapshot gives JobCount, JobText and the printing
 * job bit; the status snapshot's PRINTER_STATUS_* bits give Offline, Printing and the English
 * Error / Warning names that SpeechAlerts.ToChineseText translates. Nothing here waits on the
 * spooler: a printer seen for the first time reads as unknown until SpoolWatch has published.
 * The WMI poller adds Windows' "work offline" flag; where WMI does not exist (Mono) it logs once
 * and stops, and the spooler's status stands alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Management;
using System.Text;
using System.Threading;

namespace Printer
{
    /// <summary>打印机查找 + 每台打印机的实时状态（队列作业数、脱机、报错、警示）。</summary>
    public static class PrinterDiscovery
    {
        /// <summary>
        /// Tested against StatSnap.Flags and each job's Status. The offline bit 0x80 and the
        /// printing bit 0x400 are not in ErrorNames or WarningNames, so they never show up in Error
        /// or Warning text.
        /// </summary>
        private const uint PRINTER_STATUS_OFFLINE = 0x80;
        private const uint PRINTER_STATUS_PRINTING = 0x400;
        private const uint JOB_STATUS_PRINTING = 0x10;

        // 报错 / 警示用的英文名（SpeechAlerts.ToChineseText 按这些名字翻译），按位从低到高排。
        private static readonly KeyValuePair<uint, string>[] ErrorNames =
        {
            new KeyValuePair<uint, string>(0x1, "Paused"),
            new KeyValuePair<uint, string>(0x2, "Error"),
            new KeyValuePair<uint, string>(0x8, "Paper Jam"),
            new KeyValuePair<uint, string>(0x10, "Paper Out"),
            new KeyValuePair<uint, string>(0x40, "Paper Problem"),
            new KeyValuePair<uint, string>(0x800, "Output Bin Full"),
            new KeyValuePair<uint, string>(0x1000, "Not Available"),
            new KeyValuePair<uint, string>(0x40000, "No Toner"),
            new KeyValuePair<uint, string>(0x100000, "User Intervention"),
            new KeyValuePair<uint, string>(0x200000, "Out of Memory"),
            new KeyValuePair<uint, string>(0x400000, "Door Open"),
            new KeyValuePair<uint, string>(0x800000, "Server Unknown"),
        };
        /// <summary>
        /// None of these bits appear in ErrorNames, so each status bit lands in at most one text.
        /// For example, flags 0x20018 give Error "Paper Jam, Paper Out" and Warning "Toner Low".
        /// </summary>
        private static readonly KeyValuePair<uint, string>[] WarningNames =
        {
            new KeyValuePair<uint, string>(0x20, "Manual Feed"),
            new KeyValuePair<uint, string>(0x20000, "Toner Low"),
            new KeyValuePair<uint, string>(0x80000, "Page Punt"),
        };
        // 作业状态位（JOB_STATUS_*）的中文说明，用于 JobText。
        private static readonly KeyValuePair<uint, string>[] JobStatusNames =
        {
            new KeyValuePair<uint, string>(0x1, "暂停"),
            new KeyValuePair<uint, string>(0x2, "出错"),
            new KeyValuePair<uint, string>(0x4, "正在删除"),
            new KeyValuePair<uint, string>(0x8, "正在后台处理"),
            new KeyValuePair<uint, string>(0x10, "正在打印"),
            new KeyValuePair<uint, string>(0x20, "脱机"),
            new KeyValuePair<uint, string>(0x40, "缺纸"),
            new KeyValuePair<uint, string>(0x80, "已打印"),
            new KeyValuePair<uint, string>(0x100, "已删除"),
            new KeyValuePair<uint, string>(0x200, "驱动出错"),
            new KeyValuePair<uint, string>(0x400, "需要人工处理"),
            new KeyValuePair<uint, string>(0x800, "重新打印"),
            new KeyValuePair<uint, string>(0x1000, "已完成"),
        };
        /// <summary>
        /// With 7 queued jobs, DescribeJobs lists the first 5 and then appends " 等 7 个".
        /// </summary>
        private const int JobTextMax = 5;   // JobText 最多列几个作业

        /// <summary>
        /// Starts at 0. StartWmiStatusPoller sets it to 1 and nothing resets it, so the poller
        /// starts at most once per process, even after WmiLoop has returned.
        /// </summary>
        private static int _wmiStarted;
        // WMI 报「脱机工作」的打印机；整表替换，读的线程不加锁。
        private static volatile HashSet<string> _wmiOffline = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>本机已安装的打印机名（设置向导的「搜索打印机」用）。</summary>
        public static List<string> GetPrinters()
        {
            // The list is filled in enumeration order. Empty names and exact (case-sensitive)
            // duplicates are dropped.
            var list = new List<string>();
            // The enumeration runs under PrintEngine.PrintingLock, so this call waits while
            // another thread holds that lock.
            lock (PrintEngine.PrintingLock)
                foreach (string name in PrinterSettings.InstalledPrinters)
                    if (!string.IsNullOrEmpty(name) && !list.Contains(name)) list.Add(name);
            return list;
        }

        /// <summary>每台打印机一份状态快照（取自 SpoolWatch 最近一次轮询的结果，不阻塞）。</summary>
        public static Dictionary<string, PrinterLiveState> GetLiveStates(List<string> names)
        {
            // Keys are case-insensitive, so "HP" and "hp" in names give one entry. The check on
            // the first line of the loop keeps the first spelling.
            var result = new Dictionary<string, PrinterLiveState>(StringComparer.OrdinalIgnoreCase);
            if (names == null) return result;
            // The set is read once, so every printer in this call is checked against the same set
            // even if WmiLoop swaps in a new one partway through.
            HashSet<string> wmiOffline = _wmiOffline;
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name) || result.ContainsKey(name)) continue;
                var st = new PrinterLiveState { Name = name };
                // Either snapshot may be null. In that case the matching block below is skipped
                // and those fields keep the values PrinterLiveState starts with.
                SpoolWatch.JobSnap jobs = SpoolWatch.ReadJobs(name);
                SpoolWatch.StatSnap stat = SpoolWatch.ReadStatus(name);

                // 作业列表：Count = -1 表示这一轮没读到
                if (jobs != null && jobs.Count >= 0)
                {
                    st.JobCount = jobs.Count;
                    st.JobText = DescribeJobs(jobs.Jobs);
                    // Printing becomes true if any job carries JOB_STATUS_PRINTING. The status
                    // block below only ORs in the printer bit, so neither source can clear the
                    // other.
                    foreach (SpoolJobInfo j in jobs.Jobs)
                        if ((j.Status & JOB_STATUS_PRINTING) != 0) st.Printing = true;
                }
                // 打印机状态位：脱机单独算，其余按报错 / 警示名字拼成文本
                if (stat != null && stat.Known)
                {
                    // Offline is assigned only when the status snapshot is known. The WMI set
                    // below is ORed in, so WMI can add offline but can never clear a spooler
                    // offline.
                    st.Offline = (stat.Flags & PRINTER_STATUS_OFFLINE) != 0;
                    st.Printing |= (stat.Flags & PRINTER_STATUS_PRINTING) != 0;
                    // Names returns null when no bit in the table matches.
                    st.Error = Names(stat.Flags, ErrorNames);
                    st.Warning = Names(stat.Flags, WarningNames);
                }
                st.Offline |= wmiOffline.Contains(name);
                // A job snapshot with Count 0 and an unknown status still reads as known. In that
                // case Offline, Error and Warning come only from WMI and the defaults.
                st.Known = st.JobCount >= 0 || (stat != null && stat.Known);
                result[name] = st;
            }
            return result;
        }

        /// <summary>后台线程每 2 秒用 WMI 查一次各打印机的「脱机工作」标志；只启动一次。</summary>
        public static void StartWmiStatusPoller()
        {
            // Exchange returns the old value, so only the first caller sees 0 and starts the
            // thread.
            if (Interlocked.Exchange(ref _wmiStarted, 1) != 0) return;
            // A background thread does not keep the process alive at exit.
            new Thread(WmiLoop) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "WmiStatusPoller" }.Start();
        }

        private static void WmiLoop()
        {
            while (true)
            {
                try
                {
                    var off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    using (var searcher = new ManagementObjectSearcher("SELECT Name, WorkOffline FROM Win32_Printer"))
                    using (ManagementObjectCollection all = searcher.Get())
                    {
                        foreach (ManagementBaseObject mo in all)
                            using (mo)
                                if (mo["WorkOffline"] is bool b && b && mo["Name"] is string n) off.Add(n);
                    }
                    _wmiOffline = off;
                }
                catch (NotImplementedException)
                {
                    // Mono 没有 WMI：记一次日志，之后只看打印队列（spooler）报的状态。
                    PrintEngine.LogLine("本机不支持 WMI，打印机状态轮询只用打印队列（spooler）报的状态。");
                    // Returning ends the thread for good. _wmiStarted stays 1, so there is no
                    // restart, and _wmiOffline keeps whatever set was last published.
                    return;
                }
                catch { }   // 这一轮查不到，下一轮再查
                // After any other failure the previous set stays published and the query is
                // retried after 2 seconds.
                Thread.Sleep(2000);
            }
        }

        // 按位取名字，用 ", " 连接；一个都没有时返回 null（调用方按 null / 空串判断「没报错」）。
        private static string Names(uint flags, KeyValuePair<uint, string>[] table)
        {
            // Names follow table order, not input order. For example, flags 0x3 give "Paused,
            // Error".
            var sb = new StringBuilder();
            foreach (KeyValuePair<uint, string> kv in table)
                if ((flags & kv.Key) != 0) sb.Append(sb.Length == 0 ? "" : ", ").Append(kv.Value);
            return sb.Length == 0 ? null : sb.ToString();
        }

        // 队列作业的描述：「文档名（状态）」，最多列 JobTextMax 个。
        private static string DescribeJobs(List<SpoolJobInfo> jobs)
        {
            // A job with no document name and status 0x18 renders as "#12（正在后台处理、正在打印）" (for job
            // ID 12). A job with no matching bits renders as "（排队中）". An empty list returns "".
            var sb = new StringBuilder();
            for (int i = 0; i < jobs.Count && i < JobTextMax; i++)
            {
                SpoolJobInfo j = jobs[i];
                var state = new List<string>();
                foreach (KeyValuePair<uint, string> kv in JobStatusNames)
                    if ((j.Status & kv.Key) != 0) state.Add(kv.Value);
                if (sb.Length > 0) sb.Append("；");
                sb.Append(string.IsNullOrEmpty(j.Document) ? "#" + j.JobId : j.Document)
                  .Append("（").Append(state.Count == 0 ? "排队中" : string.Join("、", state)).Append("）");
            }
            // The total count is used here, so 8 jobs list 5 and then append " 等 8 个".
            if (jobs.Count > JobTextMax) sb.Append(" 等 " + jobs.Count + " 个");
            return sb.ToString();
        }
    }
}
