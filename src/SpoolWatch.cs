/*
 * Keeps a pair of supervisor threads per printer name: one for the job list and one for the status
 * flags. Every 600 ms each supervisor starts a polling worker if none is running, or if the last
 * heartbeat is older than WorkerStuckMs and fewer than MaxWorkers exist. Workers call SpoolApi and
 * publish new snapshot objects through PubLock, which drops any snapshot that is not newer than
 * the current one. Readers call Ensure and then just return the last published reference. The
 * shared Entry counters and heartbeats are touched only through Interlocked or Volatile.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Printer
{
    internal static class SpoolWatch
    {
        internal sealed class JobSnap
        {
            public long AtTicks;
            /// <summary>
            /// Starts at -1, and a failed poll also publishes -1 with an empty Jobs list, so -1
            /// means no usable job list.
            /// </summary>
            public int Count = -1;
            public List<SpoolJobInfo> Jobs = new List<SpoolJobInfo>();
        }

        internal sealed class StatSnap
        {
            /// <summary>
            /// Once any status poll succeeds, Known stays true and Flags keep the last good value
            /// through later failures.
            /// </summary>
            public bool Known;
            public uint Flags;
            public long AtTicks;
        }

        private sealed class Entry
        {
            /// <summary>
            /// Volatile so readers on other threads see the newest published reference without
            /// taking PubLock.
            /// </summary>
            public volatile JobSnap Jobs;
            public volatile StatSnap Stat;
            public Thread JobBoss;
            public Thread StatBoss;
            public int JobWorkers;
            public int StatWorkers;
            /// <summary>
            /// Heartbeats are written before and after every poll, so only a call that does not
            /// return lets this age past WorkerStuckMs.
            /// </summary>
            public long JobBeatTicks;
            public long StatBeatTicks;
            /// <summary>
            /// Makes the timestamp check and the swap in PublishJobs and PublishStat one step, so
            /// two workers cannot both pass the check.
            /// </summary>
            public readonly object PubLock = new object();
        }

        private static readonly object _lock = new object();
        /// <summary>
        /// Names differing only in letter case share one entry and one pair of supervisors.
        /// </summary>
        private static readonly Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        private const int JobPeriodMs = 250;
        private const int StatPeriodMs = 1000;
        // A worker older than this with no heartbeat is treated as wedged in
        // a driver call; its successor takes over, last snapshot intact.
        private const int WorkerStuckMs = 2500;
        // Boss-level cap on concurrent workers per printer.
        private const int MaxWorkers = 3;

        public static void Ensure(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return;
            lock (_lock)
            {
                if (!_entries.TryGetValue(printerName, out Entry e))
                {
                    e = new Entry();
                    _entries[printerName] = e;
                }
                // Supervisors loop forever, so this branch normally runs only on the first call;
                // it also restarts a supervisor thread that has died.
                if (e.JobBoss == null || !e.JobBoss.IsAlive)
                {
                    string n = printerName;
                    e.JobBoss = new Thread(() => JobBoss(n, e))
                    {
                        IsBackground = true,
                        Priority = ThreadPriority.BelowNormal,
                        Name = "SpoolWatch:jobs:" + n
                    };
                    e.JobBoss.Start();
                }
                if (e.StatBoss == null || !e.StatBoss.IsAlive)
                {
                    string n = printerName;
                    e.StatBoss = new Thread(() => StatBoss(n, e))
                    {
                        IsBackground = true,
                        Priority = ThreadPriority.BelowNormal,
                        Name = "SpoolWatch:stat:" + n
                    };
                    e.StatBoss.Start();
                }
            }
        }

        private static void JobBoss(string name, Entry e)
        {
            while (true)
            {
                try
                {
                    int w = Volatile.Read(ref e.JobWorkers);
                    // Example: w = 1 and the last beat was 3000 ms ago, so 3000 > 2500 and 1 < 3,
                    // and a second worker starts. A wedged worker keeps its count, so with w = 3
                    // nothing more starts.
                    if (w == 0 || (AgeMs(Interlocked.Read(ref e.JobBeatTicks)) > WorkerStuckMs && w < MaxWorkers))
                        StartJobWorker(name, e);
                }
                catch { }
                // A replacement starts roughly 2.5 to 3.1 s after the last heartbeat.
                Thread.Sleep(600);
            }
        }

        private static void StartJobWorker(string name, Entry e)
        {
            Interlocked.Increment(ref e.JobWorkers);
            // Stamped before the thread exists so the next supervisor check does not see a stale
            // beat and start another worker.
            Interlocked.Exchange(ref e.JobBeatTicks, DateTime.UtcNow.Ticks);
            new Thread(() =>
            {
                try
                {
                    // Reused across polls, so each snapshot copies it and later polls cannot
                    // change a published list.
                    var buf = new List<SpoolJobInfo>();
                    while (true)
                    {
                        Interlocked.Exchange(ref e.JobBeatTicks, DateTime.UtcNow.Ticks);
                        bool ok;
                        try { ok = SpoolApi.TryGetJobs(name, buf); }
                        catch { ok = false; }
                        // Unlike status, a failed poll replaces the previous job list with an
                        // empty one.
                        PublishJobs(e, new JobSnap
                        {
                            Count = ok ? buf.Count : -1,
                            Jobs = ok ? new List<SpoolJobInfo>(buf) : new List<SpoolJobInfo>(),
                            AtTicks = DateTime.UtcNow.Ticks
                        });
                        Interlocked.Exchange(ref e.JobBeatTicks, DateTime.UtcNow.Ticks);
                        Thread.Sleep(JobPeriodMs);
                    }
                }
                finally
                {
                    // Runs only if an exception ends the loop; the count then drops so the
                    // supervisor can start a replacement.
                    Interlocked.Decrement(ref e.JobWorkers);
                }
            })
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "SpoolWatch:jobs:worker:" + name
            }.Start();
        }

        private static void PublishJobs(Entry e, JobSnap snap)
        {
            lock (e.PubLock)
            {
                JobSnap cur = e.Jobs;
                // A snapshot whose time is equal to or older than the current one is dropped, so a
                // worker that loses the race cannot roll the data back.
                if (cur != null && snap.AtTicks <= cur.AtTicks) return;
                e.Jobs = snap;
            }
        }

        private static void StatBoss(string name, Entry e)
        {
            while (true)
            {
                try
                {
                    int w = Volatile.Read(ref e.StatWorkers);
                    if (w == 0 || (AgeMs(Interlocked.Read(ref e.StatBeatTicks)) > WorkerStuckMs && w < MaxWorkers))
                        StartStatWorker(name, e);
                }
                catch { }
                Thread.Sleep(600);
            }
        }

        private static void StartStatWorker(string name, Entry e)
        {
            // The count and beat are set before the thread starts, for the same reason as in
            // StartJobWorker.
            Interlocked.Increment(ref e.StatWorkers);
            Interlocked.Exchange(ref e.StatBeatTicks, DateTime.UtcNow.Ticks);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Interlocked.Exchange(ref e.StatBeatTicks, DateTime.UtcNow.Ticks);
                        uint flags = 0;
                        bool ok;
                        try { ok = SpoolApi.TryGetPrinterStatus(name, out flags); }
                        catch { ok = false; }
                        StatSnap cur = e.Stat;
                        PublishStat(e, new StatSnap
                        {
                            Known = ok || (cur != null && cur.Known),
                            Flags = ok ? flags : (cur != null ? cur.Flags : 0),
                            AtTicks = DateTime.UtcNow.Ticks
                        });
                        Interlocked.Exchange(ref e.StatBeatTicks, DateTime.UtcNow.Ticks);
                        Thread.Sleep(StatPeriodMs);
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref e.StatWorkers);
                }
            })
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "SpoolWatch:stat:worker:" + name
            }.Start();
        }

        private static void PublishStat(Entry e, StatSnap snap)
        {
            lock (e.PubLock)
            {
                StatSnap cur = e.Stat;
                if (cur != null && snap.AtTicks <= cur.AtTicks) return;
                e.Stat = snap;
            }
        }

        // Starts the pair on first sight and returns the current snapshot,
        // or null if nothing has been collected yet. Never wedges.
        public static JobSnap ReadJobs(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return null;
            // The first call only starts the workers, so it returns null until a worker publishes.
            Ensure(printerName);
            Entry e;
            // Locked because Ensure can add entries from other threads while this lookup runs.
            lock (_lock) { _entries.TryGetValue(printerName, out e); }
            return e?.Jobs;
        }

        public static StatSnap ReadStatus(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return null;
            Ensure(printerName);
            Entry e;
            lock (_lock) { _entries.TryGetValue(printerName, out e); }
            return e?.Stat;
        }

        public static long AgeMs(long atTicks)
        {
            // A time that was never set counts as infinitely old.
            if (atTicks <= 0) return long.MaxValue;
            // There are 10,000 ticks per millisecond, so a gap of 25,000,000 ticks gives 2500 ms;
            // a negative gap after a clock change is clamped to 0.
            long ms = (DateTime.UtcNow.Ticks - atTicks) / TimeSpan.TicksPerMillisecond;
            return ms < 0 ? 0 : ms;
        }
    }
}
