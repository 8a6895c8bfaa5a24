/*
 * Speaks printer faults on one background thread through System.Speech. The UI thread's status
 * round calls Report every 2 s while a printer is faulty and Clear once it recovers or its alert is
 * ignored; KeepOnly drops printers that left the round. Each fault is spoken at once, then every
 * RepeatSeconds, at most MaxTimes times, and only while the work gate says this station has work on
 * that printer and the voice is switched on. A changed fault text counts as a new fault.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;
using System.Threading;

namespace Printer
{
    // ── SpeechAlerts ─────────────────────────────────────────────
    // 打印机故障语音播报：首次立即报，之后每 60 秒一次、最多 5 次；
    // 故障恢复 / 忽略告警（Clear）后立即停止。
    internal static class SpeechAlerts
    {
        /// <summary>
        /// A fault that stays unchanged is spoken at once and then roughly every 60 to 61 seconds,
        /// because the loop checks once a second. After the fifth time it goes silent until its
        /// text changes or its entry is removed and reported again.
        /// </summary>
        private const int RepeatSeconds = 60;
        private const int MaxTimes = 5;

        /// <summary>一台打印机的一次故障：播报用的名字、故障文字、已报次数、下次该报的时间。</summary>
        private sealed class Entry
        {
            /// <summary>
            /// Name is refreshed on each Report. Fault is compared ordinally. Spoken counts
            /// sentences that were queued. A Next of DateTime.MinValue makes a new entry due on the
            /// next pass.
            /// </summary>
            public string Name;
            public string Fault;
            public int Spoken;
            public DateTime Next;
        }

        /// <summary>
        /// Guards _entries, every Entry's fields, _thread and the probe results.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This is an auto-reset event, so one Set releases one wait. Report, Configure and
        /// Shutdown use it to cut the loop's one-second wait short.
        /// </summary>
        private static readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Read once per pass. While it is null nothing is spoken or counted.
        /// </summary>
        private static Func<string, bool> _workGate;
        private static volatile bool _voiceEnabled = true;
        private static volatile bool _stop;
        private static Thread _thread;

        // 语音探测结果（第一次用到时探测一次）
        private static bool _probed;
        private static string _voiceName;     // 选中的中文语音；null = 没有
        private static string _engineError;   // 语音引擎本身用不了时的原因

        /// <summary>播报线程用它判断「这台机器当前有没有本机的打印任务」；没活就不播。</summary>
        public static void SetWorkGate(Func<string, bool> gate) { _workGate = gate; }

        /// <summary>按配置开关语音（没有 Alerts 段时按默认：开）。</summary>
        public static void Configure(AppConfig cfg)
        {
            // Turning the voice off leaves entries and their counts frozen. Set wakes the loop so
            // that turning it back on speaks due faults without waiting.
            _voiceEnabled = cfg == null || cfg.Alerts == null || cfg.Alerts.VoiceEnabled;
            _wake.Set();
        }

        /// <summary>起播报线程；已在跑时什么也不做。</summary>
        public static void Start()
        {
            // Checking IsAlive lets Start run a new thread after Shutdown. _stop is reset first,
            // otherwise the new loop would exit at once.
            lock (_lock)
            {
                if (_thread != null && _thread.IsAlive) return;
                _stop = false;
                _thread = new Thread(Loop) { IsBackground = true, Name = "SpeechAlerts" };
                _thread.Start();
            }
        }

        /// <summary>这台打印机仍有故障（每轮状态查询都调）。新故障或故障文字变了 → 立即报一次，从头计次。</summary>
        public static void Report(string key, string spokenName, string faultText)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(faultText)) return;
            lock (_lock)
            {
                Entry e;
                // A new key, or text that differs even in letter case, replaces the entry. This
                // restarts Spoken at 0 and makes it due at once. Identical text only updates the
                // name, so calls every 2 s do not restart the count.
                if (!_entries.TryGetValue(key, out e) || !string.Equals(e.Fault, faultText, StringComparison.Ordinal))
                {
                    _entries[key] = new Entry { Name = spokenName, Fault = faultText, Next = DateTime.MinValue };
                    _wake.Set();
                }
                else e.Name = spokenName;
            }
        }

        /// <summary>故障恢复 / 忽略告警：这台机器不再播报。</summary>
        public static void Clear(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            // After removal, a later Report with the same text creates a fresh entry, which is
            // spoken again from count 0.
            lock (_lock) _entries.Remove(key);
        }

        /// <summary>只保留本轮仍在的打印机。</summary>
        public static void KeepOnly(IEnumerable<string> keys)
        {
            // Null keys give an empty set, which removes every entry. The key list is copied
            // because removing from a Dictionary while enumerating it throws.
            var keep = new HashSet<string>(keys ?? new string[0], StringComparer.OrdinalIgnoreCase);
            lock (_lock)
            {
                foreach (string k in new List<string>(_entries.Keys))
                    if (!keep.Contains(k)) _entries.Remove(k);
            }
        }

        /// <summary>结束播报线程并清空记录（退出时调）。</summary>
        public static void Shutdown()
        {
            Thread t;
            lock (_lock)
            {
                // Stopping and clearing happen under the lock. The wake and join come after the
                // lock is released so the loop can take the lock and exit. The join is skipped on
                // the speech thread itself and gives up after 2 s, for example while a sentence is
                // still playing.
                _stop = true;
                _entries.Clear();
                t = _thread;
                _thread = null;
            }
            _wake.Set();
            if (t != null && t != Thread.CurrentThread) t.Join(2000);
        }

        /// <summary>系统没有可用的中文语音（播报实际不会出声）。</summary>
        public static bool NoChineseVoice
        {
            // Also true when the engine itself failed, because _voiceName then stays null.
            get { Probe(); return _voiceName == null; }
        }

        /// <summary>设置窗口里显示的「当前语音」。</summary>
        public static string DescribeVoice()
        {
            Probe();
            // An engine failure is reported ahead of a missing voice.
            if (_engineError != null) return "语音引擎不可用（" + _engineError + "）";
            if (_voiceName == null) return "未安装中文语音包（播报不会出声）";
            return _voiceName;
        }

        // PrinterDiscovery 报的英文故障名 → 中文（长的在前，免得被短的先换掉一截）
        private static readonly string[][] FaultNames =
        {
            new[] { "User Intervention", "需要人工处理" },
            new[] { "Output Bin Full", "出纸盒已满" },
            new[] { "Server Unknown", "打印服务器未知" },
            new[] { "Paper Problem", "纸张有问题" },
            new[] { "Out of Memory", "内存不足" },
            new[] { "Not Available", "不可用" },
            new[] { "Manual Feed", "需要手动进纸" },
            new[] { "Paper Jam", "卡纸" },
            new[] { "Paper Out", "缺纸" },
            new[] { "Door Open", "门未关" },
            new[] { "Toner Low", "墨量低" },
            new[] { "Page Punt", "页面无法打印" },
            new[] { "No Toner", "缺墨" },
            new[] { "Paused", "已暂停" },
            new[] { "Error", "故障" },
        };

        /// <summary>
        /// Built once from FaultNames in order. At each position the alternatives are tried left to
        /// right, case-insensitively.
        /// </summary>
        private static readonly Regex FaultNameRx = BuildFaultNameRx();

        private static Regex BuildFaultNameRx()
        {
            var parts = new List<string>();
            foreach (string[] p in FaultNames) parts.Add(Regex.Escape(p[0]));
            return new Regex(string.Join("|", parts), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>把故障文字里的英文故障名换成中文，其余文字（如「脱机 / 」）原样保留。</summary>
        public static string ToChineseText(string faultText)
        {
            if (string.IsNullOrEmpty(faultText)) return "";
            // Each match is mapped back through the same table. For example, "Paper Jam, Toner
            // Low" becomes "卡纸, 墨量低", and the separators are kept as they are.
            return FaultNameRx.Replace(faultText, m =>
            {
                foreach (string[] p in FaultNames)
                    if (string.Equals(p[0], m.Value, StringComparison.OrdinalIgnoreCase)) return p[1];
                return m.Value;
            });
        }

        // ---- 播报线程 ------------------------------------------------
        private static void Loop()
        {
            // Probing here sets _voiceName before the check that decides whether anything is
            // spoken.
            Probe();
            while (!_stop)
            {
                // Wakes at once on a new fault, otherwise once a second to check what is due.
                _wake.WaitOne(1000);
                // Rechecked after waking, so Shutdown's Set ends the loop without speaking.
                if (_stop) break;
                var due = new List<string>();
                lock (_lock)
                {
                    // The gate runs while _lock is held, so callers of Report, Clear and KeepOnly
                    // wait for it.
                    DateTime now = DateTime.Now;
                    Func<string, bool> gate = _workGate;
                    foreach (KeyValuePair<string, Entry> kv in _entries)
                    {
                        Entry e = kv.Value;
                        if (!_voiceEnabled || e.Spoken >= MaxTimes || now < e.Next) continue;
                        // 这台机器上没有本机的活 → 不播，也不计次（有活时再立即报）
                        bool onWork;
                        // A gate that throws counts as having no work on that printer.
                        try { onWork = gate != null && gate(kv.Key); } catch { onWork = false; }
                        if (!onWork) continue;
                        // The count and next time advance before anything is spoken. The sentence
                        // is built now, so a later Report does not change it.
                        e.Spoken++;
                        e.Next = now.AddSeconds(RepeatSeconds);
                        due.Add("打印机 " + e.Name + " " + ToChineseText(e.Fault) + "，请尽快处理");
                    }
                }
                // With no Chinese voice the entries above have already been counted and
                // rescheduled. A fault therefore uses up its five turns silently.
                if (_voiceName == null) continue;
                // Speaking happens outside the lock. Each Speak blocks until it finishes, so
                // several due sentences play one after another and delay the next wait.
                foreach (string sentence in due)
                {
                    try { Speak(sentence); }
                    catch (Exception ex) { PrintEngine.LogLine("语音播报失败：" + ex.Message); }
                }
            }
        }

        /// <summary>找一个中文（zh-*）语音；语音引擎加载不了时记下原因。</summary>
        private static void Probe()
        {
            // The lock makes concurrent callers such as DescribeVoice and the loop probe only
            // once. Because _probed is set before the attempt, a failure is never retried.
            lock (_lock)
            {
                if (_probed) return;
                _probed = true;
                try { _voiceName = FindChineseVoice(); }
                catch (Exception ex) { _engineError = ex.Message; }
            }
        }

        // System.Speech is touched only inside these two methods, so a missing engine surfaces as
        // an exception at their call sites rather than in the callers' own compilation.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FindChineseVoice()
        {
            // The first installed voice whose culture name starts with "zh" wins, for example
            // zh-CN or zh-TW.
            using (var synth = new SpeechSynthesizer())
            {
                foreach (InstalledVoice v in synth.GetInstalledVoices())
                    if (v.VoiceInfo != null && v.VoiceInfo.Culture != null
                        && v.VoiceInfo.Culture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
                        return v.VoiceInfo.Name;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Speak(string sentence)
        {
            // A new synthesizer is created for each sentence and disposed after it. It selects the
            // voice stored by Probe.
            using (var synth = new SpeechSynthesizer())
            {
                synth.SelectVoice(_voiceName);
                synth.Speak(sentence);
            }
        }
    }
}
