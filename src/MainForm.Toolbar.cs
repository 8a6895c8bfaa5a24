/*
 * Handles the main window's toolbar and order-detail buttons: history, dashboard settings, global
 * pause, stop-all and resume, the sort-label toggle, logs, exit, login and logout, delete, photo
 * printing and order restore. It also runs the printer-fault alert gate and the dashboard status
 * sync. The UI thread keeps `_printWorkMap`, and the alert thread only reads it. A 2-second UI
 * timer compares each order with its entry in `_reportSnap` and pushes changes to `PrintReporter`.
 * Pause and stop set `_paused` / `_stoppedAll` and the `PrintEngine` cancel state, which the print
 * workers watch; `WakeWorkers` restarts them. `InitAlerts` and `InitReport` run once at startup,
 * before the timer-driven and button-driven paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Printer
{
    /// <summary>
    /// 主窗口：监听订单文件夹 -> 登记订单 -> 自动/手动打印。
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>订单上报快照：状态 + 打印进度 + 上报时间，用来判断这一单是否需要再报一次。</summary>
        private sealed class ReportSnap { public string Status; public int Printed, Failed; public DateTime At; }

        // ====== 后台查询（局域网统一上报）======

        /// <summary>打开「历史记录」窗口（只读）；订单列表在窗口里按需实时取。</summary>
        private void btnHistory_Click(object sender, EventArgs e)
        {
            // A delegate is passed instead of a list, so every call takes a fresh `ToList` copy of
            // `_orders` and the window never holds the live collection.
            using (var f = new HistoryForm(PrintEngine.CurrentLogPath, () => _orders.ToList()))
                Shade.ShowDialog(f, this);
        }

        /// <summary>打开「后台查询配置」窗口。保存后按新配置重新应用（见 <see cref="ApplyReportSettings"/>）。</summary>
        private void btnReport_Click(object sender, EventArgs e)
        {
            using (var f = new ReportForm(_cfg))
            {
                // Only an OK result saves and reapplies the settings. Cancelling leaves the
                // running host, store and reporter exactly as they were.
                if (Shade.ShowDialog(f, this) != DialogResult.OK) return;
                AppConfig.Save(_cfg);
                ApplyReportSettings(interactive: true);
            }
        }

        #region 故障提醒（语音 / 弹窗）

        /// <summary>启动「故障提醒」后台播报线程（程序启动时调用一次）。先把「本机是否有打印任务」地图建一份，再起播报线程。</summary>
        private void InitAlerts()
        {
            _printWorkMap = BuildPrintWorkMap(_live);                 // 先建地图再起线程，免得启动头几声被「有任务」门控拦掉
            SpeechAlerts.SetWorkGate(IsWorkInMap);                    // UI 线程维护的本机工作地图 → 播报线程只读（有任务才播）
            SpeechAlerts.Configure(_cfg);
            SpeechAlerts.Start();
            // A missing `Alerts` section falls back to a default `AlertSettings`, and only for
            // this log line. `_cfg.Alerts` itself is left null.
            var alerts = _cfg.Alerts ?? new AlertSettings();
            PrintEngine.LogLine("故障提醒：语音播报 " + (alerts.VoiceEnabled ? "开" : "关") + "，弹窗提示 " + (alerts.PopupEnabled ? "开" : "关") + "（只在这台机器有打印任务时触发；缺纸 / 卡纸 / 门未关 / 脱机）。");
        }

        /// <summary>根据最新状态快照（printer name → state）算出「本机是否在这台打印机上打印」地图。只在 UI 线程调用。</summary>
        private Dictionary<string, bool> BuildPrintWorkMap(Dictionary<string, PrinterLiveState> now)
        {
            // Keys ignore case, so the alert thread can look up a printer name in any casing.
            var m = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (now == null) return m;
            // Every printer in the snapshot gets an entry, including `false` ones. A printer that
            // is not in the snapshot has no key, and `IsWorkInMap` treats it as having no work.
            foreach (var kv in now) m[kv.Key] = IsPrintingOn(kv.Key);
            return m;
        }

        /// <summary>这台打印机上是否有本机的打印任务（UI 线程直接判）：打印机正忙，或占用它的订单是「打印中」。只能在 UI 线程用。</summary>
        private bool IsPrintingOn(string printerName)
        {
            if (string.IsNullOrEmpty(printerName)) return false;
            try
            {
                // A busy printer counts as working right away. Otherwise the order that holds the
                // printer decides: it must exist and be exactly "打印中".
                if (IsBusy(printerName)) return true;
                var owner = PrinterOwner(printerName, null);          // 占用这台打印机的订单是「打印中」
                return owner != null && owner.Status == "打印中";
            }
            catch { return false; }                                    // 读订单集合出错 → 拿不准就当没任务（不误播）
        }

        /// <summary>读 UI 维护的「本机是否有打印任务」地图（播报 / 弹窗线程调用，快照读）。</summary>
        private bool IsWorkInMap(string printerName)
        {
            // The field is read once into a local, so the null check and the lookup use the same
            // dictionary even if the UI thread assigns a new map in between. Example: a null map
            // gives false, a missing name gives false, and only a stored `true` gives true.
            Dictionary<string, bool> m = _printWorkMap;
            return m != null && !String.IsNullOrEmpty(printerName) && m.TryGetValue(printerName, out bool v) && v;
        }

        /// <summary>故障提醒里这台打印机报的名字：有别名就报别名，没别名才报系统名。</summary>
        private string PrinterAlertName(string printerName, PrinterConfig pc)
        {
            // A whitespace-only alias counts as no alias. Example: alias "  Front  " announces
            // "Front", and alias "   " announces the system name.
            if (pc != null && !String.IsNullOrWhiteSpace(pc.Alias)) return pc.Alias.Trim();
            return printerName;
        }
        #endregion

        #region 后台查询：订单状态同步（UI 线程）

        /// <summary>启动 2 秒一次的后台看板同步定时器。定时器只在 UI 线程跑，读 <c>_orders</c> / 订单对象是安全的。</summary>
        private void StartReportSync()
        {
            // This guard makes a second call a no-op, so ticks never run twice per interval. A
            // Windows Forms timer ticks on the UI thread, so the sync needs no locking against
            // button handlers.
            if (_reportSyncTimer != null) return;
            _reportSyncTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            _reportSyncTimer.Tick += (s, e) => SyncOrderStatesToReport();
            _reportSyncTimer.Start();
        }

        /// <summary>把每个订单的当前状态同步到后台记录：首次出现或状态变了立刻上报；只是打印进度变了，距上次上报满 15 秒才上报。
        /// 上报本身由 <see cref="PrintReporter.OrderStatus"/> 处理，这里吞掉异常只记日志。</summary>
        private void SyncOrderStatesToReport()
        {
            // While reporting is off, `_reportSnap` is left unchanged and is neither pruned nor
            // refreshed.
            if (!PrintReporter.Active) return;                 // 未启用上报：不扫描
            try
            {
                // A hash set gives constant-time membership checks for the pruning step. The keys
                // are copied with `ToArray` because removing from a dictionary while enumerating
                // it throws.
                var inList = new HashSet<OrderInfo>(_orders);
                foreach (var gone in _reportSnap.Keys.ToArray()) if (!inList.Contains(gone)) _reportSnap.Remove(gone);   // 订单被删 → 清上报快照（防泄漏）

                // One timestamp is used for the whole pass, so every snapshot written in this tick
                // shares the same `At`.
                var now = DateTime.Now;
                foreach (var o in _orders.ToArray())
                {
                    var status = ReportStatusOf(o);
                    // `ReportStatusOf` returns null only for a null order, so such entries are
                    // skipped without a snapshot.
                    if (status == null) continue;
                    CountProgress(o, out int printed, out int failed);

                    ReportSnap snap;
                    // An order seen for the first time has no snapshot, so it falls through and is
                    // reported immediately. Example: snapshot "打印中", 3 printed at t=0; at t=8 s 4
                    // are printed with the same status, so it waits; the first tick at t≥15 s
                    // reports 4. A switch to "暂停中" reports on the next tick.
                    if (_reportSnap.TryGetValue(o, out snap))
                    {
                        bool stateChanged = !string.Equals(snap.Status, status, StringComparison.Ordinal);
                        bool progressChanged = snap.Printed != printed || snap.Failed != failed;
                        if (!stateChanged && !progressChanged) continue;
                        // 状态没变只是进度变了 → 距上次上报不足 15 秒先放着；状态真变了 → 立刻报。
                        if (!stateChanged && (now - snap.At).TotalSeconds < ReportProgressIntervalSec) continue;
                    }
                    // The snapshot is written before the report call. If that call throws, the
                    // outer catch logs it and ends this pass, so later orders wait for the next
                    // tick, and this order is not sent again until its status or counts change.
                    _reportSnap[o] = new ReportSnap { Status = status, Printed = printed, Failed = failed, At = now };
                    // Passing the counts already computed stops `ReportOrderState` from counting
                    // the pages a second time.
                    ReportOrderState(o, status, null, printed, failed);
                }
            }
            catch (Exception ex) { PrintEngine.LogLine("后台看板：同步订单状态失败 -> " + ex.Message); }
        }

        /// <summary>订单在后台看板上报的「当前状态」：文件夹已被归档 → 「已完成」；打印中 / 暂停中 / 失败 照搬；
        /// 其它状态下全部照片已打印或已跳过 → 「打印结束」，否则 → 「等待中」。空订单 → null。</summary>
        private static string ReportStatusOf(OrderInfo o)
        {
            if (o == null) return null;
            // The archive check comes before the status switch, so an archived order reports "已完成"
            // whatever its `Status` says.
            if (o.FolderRemovedByArchive) return "已完成";
            switch (o.Status)
            {
                case "打印中": return "打印中";
                case "已暂停": return "暂停中";
                case "失败": return "失败";
                default:
                    // Example: five pages, three "打印完成" and two skipped, status "就绪", gives
                    // "打印结束". If any page is still "就绪", the result is "等待中".
                    return AllPagesDone(o) ? "打印结束" : "等待中";
            }
        }

        /// <summary>订单是否「全部照片已跳过或打印完成」（空订单不算）。</summary>
        private static bool AllPagesDone(OrderInfo o)
        {
            // A null or empty page list is never "done", so a zero-photo order reports "等待中".
            if (o == null || o.Pages == null || o.Pages.Count == 0) return false;
            foreach (var p in o.Pages)
                if (p != null && p.Status != "打印完成" && p.Status != StatusSkipped) return false;
            return true;
        }

        /// <summary>把订单的当前状态上报给局域网后台。未启用上报时直接返回。</summary>
        private void ReportOrderState(OrderInfo o, string status, string problem, int printed = -1, int failed = -1)
        {
            // Both checks return before any counting, so callers may invoke this freely while
            // reporting is off.
            if (o == null || String.IsNullOrEmpty(status)) return;
            if (!PrintReporter.Active) return;

            // `photos` is the raw list size, null entries included, while the counts below skip
            // nulls.
            int photos = o.Pages == null ? 0 : o.Pages.Count;
            // -1 is the "not supplied" marker. A caller passing 0 means a real zero, and no
            // recount happens.
            if (printed < 0) printed = CountPages(o, "打印完成");               // 没传就现算
            if (failed < 0) failed = CountPages(o, "打印失败");
            string name = o.PrinterName;                                             // 系统名 + 别名（没别名时退回系统名）
            string alias = name;
            // A failed config lookup is swallowed. The alias then stays equal to the system name,
            // and the report still goes out.
            try { var pc = FindPrinterConfig(name); if (pc != null && !String.IsNullOrWhiteSpace(pc.Alias)) alias = pc.Alias.Trim(); }
            catch { }
            PrintReporter.OrderStatus(o, status, name, alias, photos, printed, failed, problem);
        }

        /// <summary>订单里页状态为 <paramref name="status"/> 的照片数。</summary>
        private static int CountPages(OrderInfo o, string status)
        {
            if (o == null || o.Pages == null) return 0;
            int n = 0;
            foreach (var p in o.Pages) if (p != null && string.Equals(p.Status, status, StringComparison.Ordinal)) n++;
            return n;
        }

        /// <summary>订单的实时打印进度：已打印 / 打印失败 = 页状态为「打印完成」/「打印失败」的照片数。</summary>
        private static void CountProgress(OrderInfo o, out int printed, out int failed)
        {
            // The out values are zeroed first, so a null order or page list reports 0 / 0.
            printed = 0;
            failed = 0;
            if (o == null || o.Pages == null) return;
            foreach (var p in o.Pages)
            {
                if (p == null) continue;
                // `else if` keeps each page in at most one count. "就绪", "正在打印" and skipped pages
                // fall into neither.
                if (p.Status == "打印完成") printed++;
                else if (p.Status == "打印失败") failed++;
            }
        }
        #endregion

        #region 后台看板：后台查询（HTTP 主机 + 上报）配置

        /// <summary>启动后台查询：配置记录目录，主机开关开着就清理超过保留天数的旧记录并起 HTTP 监听，下发上报设置，启动状态同步。（只在启动时调一次。）</summary>
        private void InitReport()
        {
            var r = _cfg.Report;
            // A non-empty return value is a failure message. Startup only logs it and carries on
            // with the remaining setup.
            var fatal = ReportStore.Configure(r?.Folder, overwrite: false);    // 启动时不弹提示，只记日志
            if (!string.IsNullOrEmpty(fatal)) PrintEngine.LogLine("后台看板：" + fatal);
            // A blank or whitespace machine name falls back to the Windows machine name. A filled
            // one is trimmed.
            ReportStore.LocalMachineName = r == null || String.IsNullOrWhiteSpace(r.MachineName)
                ? Environment.MachineName : r.MachineName.Trim();               // 没填电脑名就用 Windows 机器名
            if (r != null && r.HostEnabled)
            {
                // A non-positive retention means 90 days. Example: `RetainDays` 0 prunes records
                // older than 90 days, and 30 keeps 30.
                int kept = r.RetainDays <= 0 ? 90 : r.RetainDays;
                int deleted = ReportStore.Prune(kept);
                if (deleted > 0) PrintEngine.LogLine($"后台看板：清理超过 {kept} 天的旧记录 {deleted} 个文件。");
                // A non-positive port falls back to 8080. A failed start is only logged here, with
                // `ReportServer.LastError`.
                if (!ReportServer.Start(r.Port <= 0 ? 8080 : r.Port))
                    PrintEngine.LogLine("后台看板：主机服务未能启动 —— " + ReportServer.LastError);
            }
            PrintReporter.Configure(_cfg);
            UpdateReportButton();
            // The sync timer starts last, after the store, server and reporter are configured, so
            // the first tick reports against the final setup.
            StartReportSync();                                                      // 启动 2 秒一次的订单状态同步
        }

        /// <summary>把后台查询的配置推给运行中的各部分（配置窗口保存后调用）：重新配置记录目录，主机开关开着就（重）启动 HTTP 监听，否则关掉本机主机，
        /// 再下发上报设置。<paramref name="interactive"/> = 用户点了保存：把失败原因弹窗提示出来。</summary>
        private void ApplyReportSettings(bool interactive)
        {
            // A missing `Report` section is created and attached to `_cfg`, so every read below,
            // and later saves, see a non-null object.
            var r = _cfg.Report ?? (_cfg.Report = new ReportSettings());
            var fatal = ReportStore.Configure(r.Folder, overwrite: true);
            if (!string.IsNullOrEmpty(fatal))
            {
                PrintEngine.LogLine("后台看板：" + fatal);
                if (interactive) UiMsg.Show("后台看板记录目录没能切换：" + fatal, "后台查询", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // With the host switch off, the local server is stopped. With it on, a start is
            // attempted on the same port and retention defaults as at startup.
            if (r.HostEnabled)
            {
                int deleted = ReportStore.Prune(r.RetainDays <= 0 ? 90 : r.RetainDays);
                if (deleted > 0) PrintEngine.LogLine($"后台看板：清理旧记录 {deleted} 个文件。");
                if (!ReportServer.Start(r.Port <= 0 ? 8080 : r.Port))
                {
                    PrintEngine.LogLine("后台看板：主机服务启动失败 —— " + ReportServer.LastError);
                    if (interactive)
                        UiMsg.Show("主机服务没能启动：" + ReportServer.LastError + "\r\n\r\n如果是端口被占用，换一个端口（例如 8081）再保存一次。\r\n启动成功后，别的电脑用浏览器打开 " + ReportServer.LocalUrl + " 就能查询；\r\n首次启动若弹出 Windows 防火墙提示，请务必点「允许访问」，否则别的电脑打不开。", "后台查询", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (interactive) lblStatus.Text = "后台看板已启动：" + ReportServer.LocalUrl + "（别的电脑用这个地址打开）";
            }
            else ReportServer.Stop();
            PrintReporter.Configure(_cfg);                                          // 重新解析上报目标（主机开关 / 端口可能变了）
            UpdateReportButton();
        }

        /// <summary>顶栏「后台查询」按钮：鼠标悬浮显示当前配置的完整说明。</summary>
        private void UpdateReportButton()
        {
            // Both controls must exist before the tooltip can be set. An early call does nothing.
            if (btnReport == null || _statusTip == null) return;
            var r = _cfg.Report;
            string tip;
            // "Not enabled" means both reporting and hosting are off. Either one on shows the
            // detailed tooltip.
            if (r == null || (!r.Enabled && !r.HostEnabled))
                tip = "局域网统一查询后台：未启用。\r\n点这里配置：一台电脑勾「本机作为主机」，其它电脑填主机 IP 并勾「启用上报」，" +
                      "\r\n之后用浏览器打开主机地址即可按时间 / 打印机 / 电脑名 / 订单号查询。";
            else
            {
                tip = "局域网统一查询后台：" + (r.HostEnabled ? "本机是主机 " + ReportServer.LocalUrl : "上报到 " + PrintReporter.TargetText) +
                      "\r\n上报内容：每个订单的当前状态（等待中 / 打印中 / 暂停中 / 打印结束 / 已完成 / 已删除），\r\n同一订单在网页上只有一行，状态就地更新。";
                if (r.HostEnabled) tip += "\r\n本机自己打的单也会显示在网页上（直接读本机的打印历史，不依赖上报）。";
                // The server-not-running note appears only when hosting is on, the server is down
                // and an error was recorded.
                if (r.HostEnabled && !ReportServer.IsRunning && !string.IsNullOrEmpty(ReportServer.LastError))
                    tip += "\r\n主机服务未运行：" + ReportServer.LastError;
            }
            _statusTip.SetToolTip(btnReport, tip);
        }
        #endregion

        #region 顶栏：暂停 / 停止 / 标签 / 日志 / 退出

        /// <summary>「全局暂停」/「继续打印」切换；处于「停止所有」时继续 = 恢复全部。</summary>
        private void btnPause_Click(object sender, EventArgs e)
        {
            // The flag is flipped first. In stop-all, `_paused` is already true, so a click turns
            // it false and `ResumeAll` takes over, including resetting both buttons.
            _paused = !_paused;
            if (!_paused && _stoppedAll)
            {
                ResumeAll();
                return;
            }
            btnPause.Text = _paused ? "继续打印" : "全局暂停";
            btnPause.BackColor = _paused ? Gray : Orange;
            if (_paused)
            {
                // Pausing only asks the engine to cancel. Order statuses and cards are not changed
                // here.
                PrintEngine.RequestCancel();
                return;
            }
            // The global cancel is cleared before orders are released. Orders that still carry
            // their own cancel mark (`IsOrderCancelled`) stay "已暂停".
            PrintEngine.ResetCancel();
            foreach (var o in _orders.ToArray())
            {
                if (o.Status == "已暂停" && !PrintEngine.IsOrderCancelled(o))
                {
                    o.Status = "就绪";
                    o.LastChangedAt = DateTime.Now.AddSeconds(-31);
                    UpdateOrderCard(o);
                }
            }
            // Workers are woken after statuses change, so they find the newly "就绪" orders. A
            // pending jump queue is handled on a later UI message.
            WakeWorkers();
            if (_jumpQueue.Count > 0) PostOnUi(ProcessJumpQueue);
        }

        /// <summary>「停止所有」：停掉自动 / 手动打印、暂停所有订单并停止目录监听；再点一次 = 恢复全部。</summary>
        private void btnStopAll_Click(object sender, EventArgs e)
        {
            // A second click resumes without asking for confirmation.
            if (_stoppedAll)
            {
                ResumeAll();
                return;
            }
            if (UiMsg.Show("确定停止所有打印任务并暂停目录监听吗？\n（可再点「恢复全部」继续）", "停止所有",
                           MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Both batch modes are stopped before the flags change. The manual run is marked
            // cancelled first, so its stop is recognised as a cancel.
            if (_autoRunning) StopAutoPrint();
            if (_manualRunning)
            {
                _manualCancelled = true;
                StopManualPrint();
            }
            // Both flags are set, so the pause button's next click routes to `ResumeAll` and photo
            // printing is refused.
            _stoppedAll = true;
            _paused = true;
            PrintEngine.RequestCancel();
            btnPause.Text = "继续打印";
            btnPause.BackColor = Gray;
            btnStopAll.Text = "恢复全部";
            btnStopAll.BackColor = Green;
            foreach (var o in _orders.ToArray())
            {
                // Only "打印中", "就绪" and "已暂停" orders become paused. For example, "失败" orders keep
                // their status.
                if (o.Status == "打印中" || o.Status == "就绪" || o.Status == "已暂停")
                {
                    o.Status = "已暂停";
                    UpdateOrderCard(o);
                }
            }
            // Every printer's busy flag is cleared, so the printer cards show idle after the
            // refresh.
            foreach (var name in _busy.Keys.ToArray()) _busy[name] = false;
            RefreshPrinterCards();
            // The folder watcher is disposed and nulled. `ResumeAll` creates a new one through
            // `StartMonitoring`.
            if (_monitor != null)
            {
                _monitor.Dispose();
                _monitor = null;
            }
            btnManualPrint.Enabled = false;
            lblStatus.Text = "已停止所有任务";
        }

        /// <summary>恢复全部：解除暂停、把暂停的订单放回「就绪」，重新监听目录并扫描已有订单。</summary>
        private void ResumeAll()
        {
            // Unlike resuming from a plain pause, each paused order's cancel mark is cleared here.
            // Orders paused one by one therefore return to "就绪" as well.
            _stoppedAll = false;
            _paused = false;
            btnPause.Text = "全局暂停";
            btnPause.BackColor = Orange;
            btnStopAll.Text = "停止所有";
            btnStopAll.BackColor = Red;
            foreach (var o in _orders.ToArray())
            {
                if (o.Status == "已暂停")
                {
                    o.Status = "就绪";
                    PrintEngine.ClearCancelOrder(o);
                    UpdateOrderCard(o);
                }
            }
            // The watcher is restarted first, and then `ScanExisting` picks up folders that
            // arrived while watching was off.
            StartMonitoring();
            ScanExisting();
            btnManualPrint.Enabled = true;
            SetManualButton(false);
            // The global cancel is cleared after the order statuses are reset, then workers are
            // woken. The order matches the plain-resume path.
            PrintEngine.ResetCancel();
            WakeWorkers();
            if (_jumpQueue.Count > 0) PostOnUi(ProcessJumpQueue);
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // A manual rescan of the watched folder, independent of the watcher.
            ScanExisting();
        }

        /// <summary>切换「分拣标签」：开启时每个订单先打印一张分拣单。</summary>
        private void btnLabel_Click(object sender, EventArgs e)
        {
            if (_cfg == null) return;
            // The toggle is saved to disk at once, so it survives a restart.
            _cfg.PrintOrderLabel = !_cfg.PrintOrderLabel;
            AppConfig.Save(_cfg);
            RefreshLabelButton();
            lblStatus.Text = _cfg.PrintOrderLabel ? "已开启分拣标签：每个订单先打印一张分拣单，再打印照片。" : "已关闭分拣标签：订单将直接打印照片。";
        }

        private void RefreshLabelButton()
        {
            if (btnLabel == null) return;
            // With no config loaded, the button shows "开", the same as an enabled label.
            bool on = _cfg == null || _cfg.PrintOrderLabel;
            btnLabel.Text = on ? "分拣标签 开" : "分拣标签 关";
            btnLabel.BackColor = on ? Green : Gray;
            btnLabel.ForeColor = Color.White;
        }

        /// <summary>打开当前日志文件；没有就打开日志目录。</summary>
        private void btnLog_Click(object sender, EventArgs e)
        {
            try
            {
                // The log opens with its default application. If the file is missing, the folder
                // opens in Explorer, quoted so paths with spaces stay one argument.
                string path = PrintEngine.CurrentLogPath;
                if (File.Exists(path))
                {
                    Process.Start(path);
                    return;
                }
                string dir = PrintEngine.LogFolder;
                // Any launch error falls through to the empty catch, so a failed open simply does
                // nothing.
                if (Directory.Exists(dir)) Process.Start("explorer.exe", "\"" + dir + "\"");
                else UiMsg.Show("暂无日志。", "日志", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch { }
        }

        /// <summary>退出前确认（有订单正在打印时额外提示）；确认过一次后不再重复弹窗。</summary>
        private bool ConfirmExit()
        {
            if (_exitConfirmed) return true;
            // Only orders whose status is exactly "打印中" are counted for the warning. Null entries
            // are skipped.
            int printing = _orders.Count(o => o != null && o.Status == "打印中");
            string msg = "确定要退出打印程序吗？\r\n\r\n" + (printing > 0
                ? "注意：当前有 " + printing + " 个订单正在打印，退出会中断打印任务。\r\n下次打开软件时，这些订单会进入「异常处理」，进度停在中断的那一张，\r\n需要你人工确认（点卡片 ▶）后，才会回到原来的打印机继续打印。"
                : "退出后将停止文件夹监听与自动打印。");
            // The default button is Cancel, so pressing Enter keeps the program open.
            if (UiMsg.Show(this, msg, "确认退出", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return false;
            // Once set, every later call returns true without asking. This lets `Close` and any
            // closing handler share one confirmation.
            _exitConfirmed = true;
            return true;
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            // The flag set by `ConfirmExit` makes any later confirmation during closing pass
            // straight through.
            if (!ConfirmExit()) return;
            Close();
        }
        #endregion

        #region 账号（登录 / 注册）

        /// <summary>退出登录：退出后须重新登录。「记住我」时保留账号信息，只清授权状态；否则清空账号。随后弹出登录窗口，未登录则关闭程序。</summary>
        private void btnAccount_Click(object sender, EventArgs e)
        {
            // Logout runs only when an account is logged in. Otherwise the click goes straight to
            // the login dialog.
            var acc = _cfg != null ? _cfg.Account : null;
            if (acc != null && acc.LoggedIn)
            {
                if (UiMsg.Show("确定退出当前账号吗？退出后需要重新登录才能继续使用打印功能。", "退出登录",
                               MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                acc.LoggedIn = false;
                PresenceReporter.Stop("logout");                               // 主动下线
                // A remembered account keeps its phone and name but loses both permission flags,
                // so printing stays locked until a new login sets them.
                if (acc.Remember) { acc.IsFree = false; acc.IsEnabled = false; }   // 记住账号，只清授权 + 状态
                else _cfg.Account = new AccountInfo();                             // 没勾「记住我」→ 清空
                AppConfig.Save(_cfg);
                RefreshAccountButton();
                RefreshLockBanner();
            }
            using (var f = new AccountForm(_cfg))
            {
                // Closing the login dialog without OK closes the main window, so the program never
                // runs logged out past this point.
                if (f.ShowDialog() != DialogResult.OK) { Close(); return; }   // 没登录 → 退出
            }
            RefreshAccountButton();
            RefreshLockBanner();
            // Presence starts only after a successful login. `StartPresence` returns early if the
            // account has no phone.
            StartPresence();                                                     // 登录成功 → 开始报在线
        }

        /// <summary>按当前账号启动在线上报。未登录或没有手机号就不启动。</summary>
        private void StartPresence()
        {
            var acc = _cfg != null ? _cfg.Account : null;
            // Without a phone, nothing is reported. Start errors are swallowed, so login never
            // fails because of presence.
            if (acc == null || !acc.LoggedIn || String.IsNullOrWhiteSpace(acc.Phone)) return;
            try { PresenceReporter.Start(_cfg.ApiBaseUrl, _cfg.ApiKey, acc.Phone); } catch { }
        }

        /// <summary>账号按钮：未登录显示「登录 / 注册」蓝色按钮，已登录显示「退出：昵称/手机号」描边按钮。
        /// 改变文字 / 大小后顶栏重新右对齐。</summary>
        private void RefreshAccountButton()
        {
            if (btnAccount == null) return;
            var acc = _cfg != null ? _cfg.Account : null;
            if (acc != null && acc.LoggedIn)
            {
                string who = string.IsNullOrEmpty(acc.NickName) ? acc.Phone : acc.NickName;
                btnAccount.Text = "退出：" + who;
                // The width is at least 96 pixels, otherwise the measured text width plus 24
                // pixels of padding. Long nicknames widen the button.
                btnAccount.Width = Math.Max(96, TextRenderer.MeasureText(btnAccount.Text, btnAccount.Font).Width + 24);
                btnAccount.BackColor = Color.White;
                btnAccount.ForeColor = ColorTranslator.FromHtml("#2f80ed");
                btnAccount.FlatAppearance.BorderSize = 1;
                btnAccount.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#2f80ed");
                btnAccount.FlatAppearance.MouseOverBackColor = ColorTranslator.FromHtml("#eef4fe");
            }
            else
            {
                btnAccount.Text = "登录 / 注册";
                btnAccount.Width = 104;
                btnAccount.BackColor = ColorTranslator.FromHtml("#2f80ed");
                btnAccount.ForeColor = Color.White;
                btnAccount.FlatAppearance.BorderSize = 0;
                btnAccount.FlatAppearance.MouseOverBackColor = ColorTranslator.FromHtml("#2f80ed");
            }
            // The button's width changes, so the right-aligned top-bar controls are laid out again
            // when the bar is still alive.
            if (topBar != null && !topBar.IsDisposed) LayoutRightAligned();
        }

        /// <summary>当前账号是否不可用于打印：没登录；或已登录但没付费（IsFree=false）或被管理员停用（IsEnabled=false）。</summary>
        private bool IsAccountLocked()
        {
            var acc = _cfg != null ? _cfg.Account : null;
            // Locked if there is no account or it is logged out. Otherwise both flags must be
            // true. Example: logged in, `IsFree` true, `IsEnabled` false is locked.
            if (acc == null || !acc.LoggedIn) return true;
            return !acc.IsFree || !acc.IsEnabled;
        }

        /// <summary>点「开始打印」前的入口检查：账号可用返回 true；否则弹窗提示并返回 false（调用方直接 return）。</summary>
        private bool EnsureUnlocked()
        {
            if (!IsAccountLocked()) return true;
            var acc = _cfg.Account;
            // The reason is picked by checking `IsFree` before `IsEnabled`. An account that is not
            // paid and also disabled shows the unpaid message.
            string why = acc == null ? "尚未登录" : (!acc.IsFree ? "账号尚未付费或未开通免费权限" : "账号已被管理员停用");
            UiMsg.Show("打印功能当前不可用：" + why + "。\r\n请完成付费或联系管理员后，在右上角「账号」处重新登录。", "账号受限",
                           MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>根据当前账号状态显示 / 隐藏账号受限横幅及说明文字。</summary>
        private void RefreshLockBanner()
        {
            if (lockBanner == null || lblLock == null) return;
            bool locked = IsAccountLocked();
            lockBanner.Visible = locked;
            if (locked)
            {
                var acc = _cfg.Account;
                // The banner text follows the same order: unpaid takes precedence, and every other
                // locked case shows the disabled text.
                lblLock.Text = (acc != null && !acc.IsFree) ? "当前账号未付费或未开通免费权限，打印功能已停用。请付费或联系管理员后，在「账号」处重新登录。"
                                                            : "当前账号已被停用，打印功能已禁用。请联系管理员后，在「账号」处重新登录。";
            }
        }
        #endregion

        #region 删除 / 照片打印 / 还原

        private void btnDel_Click(object sender, EventArgs e)
        {
            // Nothing happens without a selection. After a Yes, `RemoveOrderFromList` does the
            // removal.
            if (_selected == null) return;
            if (UiMsg.Show("确定删除该订单及其文件？", "确认", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            RemoveOrderFromList(_selected, true);
        }

        /// <summary>点「照片打印」= 确认一台打印机后打印整单，不跳过任何一张。
        /// 有自动 / 手动打印在运行时直接插入派送到所选打印机，不必先停止。</summary>
        private void btnPhotoPrint_Click(object sender, EventArgs e)
        {
            // The account lock is checked before the selection, so a locked account always sees
            // the lock message.
            if (!EnsureUnlocked()) return;

            OrderInfo o = _selected;
            if (o == null) return;

            // 订单正在打印：直接忽略，不再弹对话框 / 排队。
            if (o.Status == "打印中")
            {
                lblStatus.Text = "订单 [" + o.Id + "] 正在打印中，已忽略重复的「照片打印」。";
                PrintEngine.LogLine("订单 [" + o.Id + "] 已经是「打印中」，忽略重复的「照片打印」请求。");
                return;
            }

            // 全局暂停 / 停止所有：同样忽略「照片打印」。
            if (_paused || _stoppedAll)
            {
                lblStatus.Text = "当前处于「" + (_stoppedAll ? "停止所有" : "全局暂停") + "」，已忽略「照片打印」；请先在顶栏点「" + (_stoppedAll ? "恢复全部" : "继续打印") + "」。";
                return;
            }

            // 按规则选打印机；选不到时退回手动候选。
            var printer = PickPrinter(o);
            // When the rule-based choice finds no printer, the first manual candidate is tried
            // before giving up.
            if (printer == null) printer = FirstManualCandidate(o);
            if (printer == null)
            {
                // 一台打印机都空不出来：锁定 / 待处理的就绪订单转入「等待中」排队，其它只提示。
                bool requeued = o.Status == "就绪" && (IsRestoreLocked(o) || IsPendingOrder(o));
                if (requeued) UnlockRestore(o, "点「照片打印」时没有空闲打印机，已转入「等待中」排队");
                else UpdateOrderCard(o);
                ShowAlert(NoPrinterReason(o) + (requeued ? "\r\n\r\n该订单已转入「等待中」：正在运行的自动 / 手动打印会在机器空出来后自动派送它。" : ""), requeued ? "已转入待分配" : "无法打印", MessageBoxIcon.Warning);
                // Waking the workers lets a running batch pick up the newly queued order once a
                // printer frees up.
                if (requeued) WakeWorkers();                        // 唤醒在等订单的自动 / 手动打印
                return;
            }

            // 清掉上一次「停止打印」的取消标记
            PrintEngine.ResetCancel();
            PrintEngine.ClearCancelOrder(o);

            PrinterConfig target;
            // `_manualDialogOpen` is true only while the dialog is shown. The finally block clears
            // it even if the dialog throws, and it reposts the manual queue, which may have been
            // waiting on this dialog.
            try { _manualDialogOpen = true; target = ShowManualConfirm(o, printer, resume: false, title: "照片打印确认"); }
            finally { _manualDialogOpen = false; if (_manualRunning) PostOnUi(ProcessManualQueue); }   // 手动打印可能一直在等这个确认框关闭
            if (target == null) return;              // 用户在确认框里点了取消：什么都不动

            // 改派到所选打印机
            RetargetPrinter(o, target);
            // 自动 / 手动打印或另一单同步打印在运行 → 直接在后台插入派送到所选打印机。
            if (_autoRunning || _manualRunning || _uiSyncPrinting)
            {
                PrintEngine.LogLine("订单 [" + o.Id + "] 手动派送到 [" + target.Name + "]：" + (_manualRunning ? "手动打印" : _autoRunning ? "自动打印" : "另一单同步打印") + " 运行中，按「手动分配优先」直接插入，无需先停止批量。");
                if (!StartOrderInBackground(o, false, target))   // 整单到所选打印机（手动分配优先）
                    lblStatus.Text = "订单 [" + o.Id + "] 没能启动：所选打印机 [" + target.Name + "] 此刻不可用（正在打印 / 被占用 / 脱机 / 缺纸），订单保持原状态，可稍后再点「照片打印」。";
                return;
            }

            // 没有其它打印在跑：直接打印整单，不跳过任何一张
            PrintOrder(o, showDialog: false, assigned: target);
        }

        /// <summary>点「还原订单」：把订单里的照片全部恢复成「就绪」，让之后的打印从第 1 张重新开始；同时清除保存的打印进度记录。
        /// 已打印的照片会在还原后重复打印，所以先确认。</summary>
        private void btnRestore_Click(object sender, EventArgs e)
        {
            OrderInfo o = _selected;
            if (o == null)
            {
                UiMsg.Show("请先在左侧选择一个订单。", "还原订单",
                               MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A printing order must be paused first. Its pages are not touched.
            if (o.Status == "打印中")
            {
                UiMsg.Show("该订单正在打印，请先暂停后再还原。", "还原订单",
                               MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Example: 10 pages, 4 printed, 1 failed and 0 skipped gives the prompt "已打印 4 张、打印失败
            // 1 张". All three counts at zero means there is nothing to restore.
            int printed = o.Pages.Count(p => p.Status == "打印完成"),           // 已打印
                failed = o.Pages.Count(p => p.Status == "打印失败");            // 打印失败也一起恢复
            int skipped = o.Pages.Count(p => p.Status == StatusSkipped);         // 已跳过（还原后会重新打印）
            if (printed == 0 && failed == 0 && skipped == 0)
            {
                UiMsg.Show("该订单没有已打印 / 打印失败 / 已跳过的照片，无需还原。", "还原订单",
                               MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (UiMsg.Show(
                "订单 [" + o.Id + "] 共 " + o.Pages.Count + " 张：已打印 " + printed + " 张" + (failed > 0 ? "、打印失败 " + failed + " 张" : "") + (skipped > 0 ? "、已跳过 " + skipped + " 张（还原后会重新打印）" : "") + "。" +
                "\r\n\r\n将把这些照片全部恢复为「可打印」，清除保存的打印进度记录，并把打印机重置为「待分配」（相当于整单重新打印）。" +
                "\r\n下次打印会从第 1 张重新开始，之前已出片的照片会重复打印。" +
                "\r\n\r\n确定还原吗？",
                "还原订单", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Restoring happens only after the user confirms with Yes.
            RestoreOrder(o);
        }

        /// <summary>执行还原：把已归档文件移回，照片全部恢复为「就绪」，清除打印进度记录，清空打印机分配，并锁定订单 30 秒。</summary>
        private void RestoreOrder(OrderInfo o)
        {
            // 1. 把已归档文件移回监听目录
            int restored = RestoreArchivedFiles(o);

            // 2. 所有照片恢复为「就绪」（已打印 / 打印失败 / 正在打印 / 已跳过 都清掉）
            foreach (var p in o.Pages)
            {
                // Pages in any of these four states go back to "就绪". Pages already "就绪" are left
                // alone.
                if (p.Status == "打印完成" || p.Status == "打印失败" || p.Status == "正在打印" || p.Status == StatusSkipped)
                    p.Status = "就绪";
            }
            // 3. 清除保存的打印进度记录
            PrintRecordStore.Remove(o, _cfg.ListeningFolder);
            // 4. 订单状态 + 锁定 30 秒
            o.Status = "就绪";
            // The previous problem text is cleared, so the card no longer shows an old fault.
            o.Problem = null;
            // `MinValue` leaves no recent change time on the order.
            o.LastChangedAt = DateTime.MinValue;           // 清掉状态变化计时
            // The order is held as pending, with a deadline 30 seconds after the restore.
            o.PendingLocked = true;
            o.PendingLockUntil = DateTime.Now.AddSeconds(PendingSeconds);
            // The archived flag is cleared only when at least one file was moved back. If none
            // were, "已完成" reporting still applies.
            if (restored > 0) o.FolderRemovedByArchive = false;   // 文件夹又回到监听目录了
            PrintEngine.ClearCancelOrder(o);
            // The printer choice, forced printer, label flag and reservation are all cleared. With
            // the label flag reset, a sort label is printed again on the next run.
            o.PrinterName = null;
            o.ForcedPrinterName = null;
            o.LabelPrinted = false;
            ClearPrinterReservation(o);
            // `_lastDisplayStatus` is set to the post-restore display status.
            _lastDisplayStatus[o] = DisplayStatus(o);
            // 若当前不在「全部」且还原后的订单不符合当前筛选，切到「全部」，让用户立刻看到还原后的订单
            if (_statusFilter != FilterAll && _statusFilter != DisplayStatus(o))
            {
                // Example: with the filter on "失败", a restored order now shows another status, so
                // the filter switches to "全部" and the order stays visible.
                _statusFilter = FilterAll;
                RefreshStatusFilterButtons();
            }
            UpdateOrderCard(o);
            // The detail and photo panels are refreshed only when the restored order is the one
            // selected.
            if (object.ReferenceEquals(_selected, o))
            {
                SelectOrder(o, forceRebuild: false);       // 刷新详情
                UpdatePhotoCards();                        // 刷新右侧照片区
            }
            ApplyStatusFilter();                            // 按当前筛选刷新订单列表
            lblStatus.Text = "订单 [" + o.Id + "] 已还原：打印机回到「待分配」，整单需要重新打印。先锁定「待处理」" +
                PendingSeconds + " 秒（期间不派单），到期自动转入「等待中」由自动 / 手动打印接手；想立刻打就点详情区「照片打印」" + (restored > 0 ? "（已从归档回迁 " + restored + " 个文件）" : "");
            PrintEngine.LogLine("订单 [" + o.Id + "] 已还原：清除打印进度记录，打印机恢复为待分配，全部照片恢复为可打印；锁定「待处理」" + PendingSeconds + " 秒后自动转入等待中" + (restored > 0 ? "，回迁归档文件 " + restored + " 个" : ""));
        }

        /// <summary>判断 <paramref name="filePath"/> 是否落在配置的归档根目录下（大小写不敏感）。</summary>
        private bool IsArchivedFile(string filePath)
        {
            // A separator is appended to the root, so a sibling folder that merely starts with the
            // same text does not match. Example: root `D:\Arch` rejects `D:\Arch2\x.jpg`. Both
            // separator styles are accepted; a root that already ends in one (`D:\`) is trimmed first.
            if (string.IsNullOrEmpty(filePath)) return false;
            string root = _cfg.ResolveArchiveRoot()?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return filePath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || filePath.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>归档产生的空目录清理：文件移走后，若 <c>【归档路径】\yyyy-MM-dd\订单文件夹</c> 空了就删掉，日期目录也空了就一起删。
        /// 只处理归档根目录下、名字为 yyyy-MM-dd 的日期目录；目录里还有别的文件时不删。</summary>
        private void TrimEmptyArchiveDirs(string archivedFilePath)
        {
            try
            {
                // The code walks up from the file to its order folder, then to the date folder.
                // Example: `D:\Arch\<yyyy-MM-dd>\A1\1.jpg` gives `...\A1` and `...\<yyyy-MM-dd>`.
                string orderDir = Path.GetDirectoryName(archivedFilePath);
                if (string.IsNullOrEmpty(orderDir)) return;
                string dateDir = Path.GetDirectoryName(orderDir);
                if (string.IsNullOrEmpty(dateDir)) return;
                // Trailing separators are trimmed from the root, because `GetDirectoryName`
                // returns parents without them. Otherwise the equality check would never match.
                string root = _cfg.ResolveArchiveRoot()?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (root == null) return;
                // 必须是「归档路径\日期目录」这一层
                if (!string.Equals(Path.GetDirectoryName(dateDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), root, StringComparison.OrdinalIgnoreCase))
                    return;
                // 只有 yyyy-MM-dd 格式的日期目录才清理
                if (!DateTime.TryParseExact(Path.GetFileName(dateDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
                    return;
                // The order folder is deleted before the date folder, because the date folder can
                // only be empty once the order folder is gone. A non-recursive delete leaves
                // non-empty folders alone.
                if (Directory.Exists(orderDir) && Directory.GetFileSystemEntries(orderDir).Length == 0) Directory.Delete(orderDir, false);
                if (Directory.Exists(dateDir) && Directory.GetFileSystemEntries(dateDir).Length == 0) Directory.Delete(dateDir, false);
            }
            catch { /* 清理是尽力而为 */ }
        }
        #endregion
    }
}
