/*
 * Thin P/Invoke wrapper over the Windows print spooler (winspool.drv, Unicode entry points). Every
 * call opens the printer, does one query or command and closes the handle again, so no handle is
 * shared between the SpoolWatch worker threads. Nothing here throws for a spooler failure: the
 * Try methods return false and CancelJob returns false. On a machine without winspool the
 * stand-in stubs/winspool (libwinspool.drv.so over CUPS) answers the same calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Printer
{
    /// <summary>打印队列里的一个作业（EnumJobs 的 JOB_INFO_1）。</summary>
    public sealed class SpoolJobInfo
    {
        public int JobId;
        public string Document;      // 文档名（本软件的作业带标记 + 订单号）
        public string Machine;       // 提交作业的电脑（\\机器名）
        public string User;
        public uint Status;          // JOB_STATUS_* 位
        public int Pages;            // 总页数（驱动没报时为 0）
        public DateTime Submitted;   // 提交时间（本地时间）
    }

    /// <summary>打印后台（winspool）的三个调用：列作业、查打印机状态、取消作业。</summary>
    internal static class SpoolApi
    {
        private const int JOB_CONTROL_DELETE = 5;
        /// <summary>
        /// Win32 error code that EnumJobs and GetPrinter leave in the last error when the buffer
        /// passed is too small; the callers read it through Marshal.GetLastWin32Error, which works
        /// only because the imports set SetLastError.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Eight 16-bit fields in the native SYSTEMTIME order; the layout must match exactly
        /// because it is read inline inside JOB_INFO_1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
        }

        /// <summary>
        /// Field order and types must match the native JOB_INFO_1. With CharSet.Unicode the string
        /// fields marshal as UTF-16 pointers, and PtrToStructure copies them into managed strings,
        /// so the result stays valid after the native buffer is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct JOB_INFO_1
        {
            public int JobId;
            public string pPrinterName, pMachineName, pUserName, pDocument, pDatatype, pStatus;
            public uint Status, Priority, Position, TotalPages, PagesPrinted;
            public SYSTEMTIME Submitted;
        }

        /// <summary>
        /// Only Status is read, but every earlier field must still be declared with the native size
        /// so that Status lands at the right offset; the two pointer fields stay IntPtr and are
        /// never followed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_2
        {
            public string pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation;
            public IntPtr pDevMode;
            public string pSepFile, pPrintProcessor, pDatatype, pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Called with FirstJob 0 and NoJobs uint.MaxValue to ask for every job, and Level 1 so the
        /// buffer is filled with JOB_INFO_1 records followed by the strings they point to.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "EnumJobsW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumJobs(IntPtr hPrinter, uint FirstJob, uint NoJobs, uint Level,
            IntPtr pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetPrinter(IntPtr hPrinter, uint Level, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);

        /// <summary>
        /// Used with Level 0 and a null pJob, so only the Command argument takes effect.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "SetJobW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetJob(IntPtr hPrinter, uint JobId, uint Level, IntPtr pJob, uint Command);

        /// <summary>读出打印机队列里的全部作业（清空后重填 buffer）；打不开或读失败返回 false。</summary>
        public static bool TryGetJobs(string printer, List<SpoolJobInfo> buffer)
        {
            // Cleared before anything else, so every false return leaves the list empty rather
            // than holding an older result.
            buffer.Clear();
            // When OpenPrinter fails there is no handle, and returning here, before the try, keeps
            // ClosePrinter from being called on it.
            if (string.IsNullOrEmpty(printer) || !OpenPrinter(printer, out IntPtr h, IntPtr.Zero)) return false;
            try
            {
                // Two-call pattern: ask for the size, then read. Jobs can arrive between the calls,
                // so a second "buffer too small" retries with the new size, at most three times.
                if (EnumJobs(h, 0, uint.MaxValue, 1, IntPtr.Zero, 0, out uint need, out uint n)) return true;   // 队列为空
                // Any failure other than a too-small buffer, such as the printer becoming
                // unavailable, ends the query.
                if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER) return false;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // The size reported covers the record array plus all the strings, so it is
                    // larger than n times the record size.
                    IntPtr mem = Marshal.AllocHGlobal((int)need);
                    try
                    {
                        if (!EnumJobs(h, 0, uint.MaxValue, 1, mem, need, out uint need2, out n))
                        {
                            // A too-small buffer again means jobs arrived after the size was
                            // taken; need2 carries the new size, and continue runs the finally
                            // that frees this block before the next attempt allocates one of that
                            // size.
                            if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER) return false;
                            need = need2;
                            continue;
                        }
                        // Marshal.SizeOf gives the native record size, which is the stride between
                        // records; it grows on 64-bit because each string field is then an 8-byte
                        // pointer.
                        int size = Marshal.SizeOf(typeof(JOB_INFO_1));
                        for (int i = 0; i < n; i++)
                        {
                            // Record i starts at mem plus i times size, e.g. the third record (i =
                            // 2) at mem + 2 * size; the arithmetic is done in long so the address
                            // is not truncated on 64-bit.
                            var ji = (JOB_INFO_1)Marshal.PtrToStructure(new IntPtr(mem.ToInt64() + (long)i * size), typeof(JOB_INFO_1));
                            buffer.Add(new SpoolJobInfo
                            {
                                JobId = ji.JobId,
                                Document = ji.pDocument,
                                Machine = ji.pMachineName,
                                User = ji.pUserName,
                                Status = ji.Status,
                                Pages = (int)ji.TotalPages,
                                Submitted = ToLocal(ji.Submitted)
                            });
                        }
                        // The finally still frees mem after this return, which is fine because the
                        // strings were already copied into managed objects.
                        return true;
                    }
                    finally { Marshal.FreeHGlobal(mem); }
                }
                // Reached only after three attempts have all found the buffer too small.
                return false;
            }
            finally { ClosePrinter(h); }
        }

        /// <summary>打印机状态位（PRINTER_STATUS_*，PRINTER_INFO_2.Status）；查不到返回 false。</summary>
        public static bool TryGetPrinterStatus(string printer, out uint flags)
        {
            flags = 0;
            if (string.IsNullOrEmpty(printer) || !OpenPrinter(printer, out IntPtr h, IntPtr.Zero)) return false;
            try
            {
                // This first call only reports the needed size; its return value is ignored, and a
                // need of 0 means the query failed outright.
                GetPrinter(h, 2, IntPtr.Zero, 0, out uint need);
                if (need == 0) return false;
                IntPtr mem = Marshal.AllocHGlobal((int)need);
                try
                {
                    if (!GetPrinter(h, 2, mem, need, out need)) return false;
                    // Only the Status bit flags are taken from the record.
                    flags = ((PRINTER_INFO_2)Marshal.PtrToStructure(mem, typeof(PRINTER_INFO_2))).Status;
                    return true;
                }
                finally { Marshal.FreeHGlobal(mem); }
            }
            finally { ClosePrinter(h); }
        }

        /// <summary>删除队列里的一个作业（SetJob JOB_CONTROL_DELETE）；成功返回 true。</summary>
        public static bool CancelJob(string printer, int jobId)
        {
            if (string.IsNullOrEmpty(printer) || !OpenPrinter(printer, out IntPtr h, IntPtr.Zero)) return false;
            // Returns SetJob's own result, so true means the spooler accepted the delete command.
            try { return SetJob(h, (uint)jobId, 0, IntPtr.Zero, JOB_CONTROL_DELETE); }
            finally { ClosePrinter(h); }
        }

        // JOB_INFO_1.Submitted is UTC; an empty time gives DateTime.MinValue.
        private static DateTime ToLocal(SYSTEMTIME t)
        {
            // A Year of 0 marks a time the spooler left empty.
            if (t.Year == 0) return DateTime.MinValue;
            // Fields that form no valid date, such as Month 13, make the constructor throw
            // ArgumentException, answered with MinValue as well; otherwise the UTC time is shifted
            // by the machine's zone, e.g. 08:00 UTC gives 16:00 on a UTC+8 machine.
            try { return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second, t.Milliseconds, DateTimeKind.Utc).ToLocalTime(); }
            catch (ArgumentException) { return DateTime.MinValue; }
        }
    }
}
