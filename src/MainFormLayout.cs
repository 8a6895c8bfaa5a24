/*
 * Drives the order-detail pane, the per-printer cards and the background printer-status loop of
 * the main form. A 2-second UI timer starts a thread-pool query of live printer states, and the
 * result is marshalled back with BeginInvoke into ApplyPrinterStatus. That method raises or clears
 * fault reports, speech alerts and pop-ups, swaps the shared _live snapshot and _offline set, and
 * wakes print workers when a printer recovers. PrinterFree reads that snapshot, together with
 * busy, owner, reservation and ignore-list state, to decide whether a printer may take a new job.
 * OnFormClosing saves progress first, then stops timers and alert services.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using Clipboard = System.Windows.Forms.Clipboard;
using Message = System.Windows.Forms.Message;
using MessageBox = System.Windows.Forms.MessageBox;
using Padding = System.Windows.Forms.Padding;

namespace Printer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Resets the pane to the "no order selected" state. The selection fields are cleared first
        /// so the jump-button check and later refreshes see no order. Then the photo panel is
        /// emptied and the header labels and bar are reset before the header is laid out again.
        /// </summary>
        private void ClearOrderDetail()
        {
            _selected    = null;
            _photoViewOrder = null;
            _jumpTarget  = -1;
            // Suspending layout keeps the panel from re-laying out after each removed card. The
            // finally block resumes layout even if a dispose throws.
            flpPhotos.SuspendLayout();
            try { ClearAndDispose(flpPhotos); }
            finally { flpPhotos.ResumeLayout(); }
            RefreshJumpButton();
            lblOrderId.Text = "未选择订单";
            _orderTagWanted = false;
            lblOrderTag.Visible = false;
            lblOrderStatus.Text = "";
            lblOrderProgress.Text = "完成 0 / 0 页";
            barOrderFill.Width = 0;
            LayoutOrderHeader();
            if (_statusTip != null) _statusTip.SetToolTip(lblOrderStatus, "");
        }

        /// <summary>
        /// Removing controls from a container does not dispose them, so their window and GDI
        /// handles would stay alive. The children are first copied into an array because Controls
        /// changes while it is cleared. Each one is then disposed, and a failure on one card is
        /// swallowed so the rest are still disposed.
        /// </summary>
        private static void ClearAndDispose(Control host)
        {
            if (host == null || host.IsDisposed) return;
            Control[] items = new Control[host.Controls.Count];
            host.Controls.CopyTo(items, 0);
            host.Controls.Clear();
            foreach (Control c in items)
            {
                if (c == null || c.IsDisposed) continue;
                try { c.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Progress here is measured in sheets, not photos. If CountSheets reports 5 sheets with 3
        /// done and ppsheet is 2, the bar fills to 3/5 of pbOrderProgress's width and the label
        /// reads "完成 3 / 5 张相纸". With ppsheet 1 the unit becomes "页".
        /// </summary>
        private void UpdateOrderProgress(OrderInfo o)
        {
            if (o == null) return;
            int ppsheet = SizeProfiles.GetPhotosPerSheet(o.Size);
            // A profile that returns 0 or a negative value is treated as one photo per sheet, so
            // the unit text and layout wording stay meaningful.
            if (ppsheet < 1) ppsheet = 1;
            int sheetTotal, sheetDone, failSheets, skipSheets;
            CountSheets(o, out sheetTotal, out sheetDone, out failSheets, out skipSheets);

            int inner = pbOrderProgress.Width;
            // The division is done in double and guarded for sheetTotal <= 0, so an empty order
            // gives width 0 instead of dividing by zero. For example, inner 300 with 3 of 5 sheets
            // done gives 180. The clamp on the next line keeps the width within 0..inner even if
            // done exceeds total.
            int targetW = sheetTotal <= 0 ? 0 : (int)((double)inner * sheetDone / sheetTotal);
            barOrderFill.Width = Math.Max(0, Math.Min(inner, targetW));
            lblOrderProgress.Text = "完成 " + sheetDone + " / " + sheetTotal + (ppsheet > 1 ? " 张相纸" : " 页");
            LayoutOrderProgress(pbOrderProgress.Top);

            int photoCount = o.Pages.Count;
            string sheetInfo = ppsheet > 1
                ? "  ·  " + o.Size + " 拼版：" + ppsheet + " 张上下拼 1 张 " + SizeProfiles.GetPaperKey(o.Size) + " 相纸，共 " + sheetTotal + " 张纸"
                : "  ·  单张单纸（" + SizeProfiles.GetPaperKey(o.Size) + "）";
            string portrait = SizeProfiles.PhotoIsLandscape(o.Size) ? "照片横向" : "照片纵向";

            // 拼版边距
            MarginSettings mg = _cfg.Margins ?? new MarginSettings();
            // Margin settings fall back to a default object when the config has none. Margins are
            // only described for multi-photo sheets; single sheets are described as borderless.
            string marginHint = ppsheet > 1 ? "  ·  拼版留白 " + mg.ToString() : "  ·  无边距满幅（不留白）";
            // The hint is assembled from optional parts. The load-more prompt appears only while
            // fewer sheets are shown (_photoLoaded) than exist. The failure and skip notes appear
            // only when their counts are non-zero, and their units switch between sheets and
            // single photos by ppsheet.
            lblPhotoHint.Text = "已显示 " + _photoLoaded + " / " + sheetTotal + (ppsheet > 1 ? " 张相纸" : " 张")
                + (ppsheet > 1 ? "（" + photoCount + " 张照片）" : "")
                + (sheetTotal > _photoLoaded ? " · 点击右上角「继续加载」逐批查看剩余" : "")
                + sheetInfo + "  ·  " + portrait + " / 相纸纵向(窄边进纸)" + marginHint
                + (failSheets > 0 ? "  ·  打印失败 " + failSheets + (ppsheet > 1 ? " 张纸" : " 张") + "（蒙层标「照片异常」= WebP 照片没打出来 /「打印失败」= 其他出片失败；可点「重打」或「跳过」）" : "")
                + (skipSheets > 0 ? "  ·  已跳过 " + skipSheets + (ppsheet > 1 ? " 张纸" : " 张") + "（灰色蒙层，不再打印；点「还原订单」可恢复）" : "");
        }

        // ====================================================================
        // 每台机器的内部进度（已打完 / 任务总数）
        // ====================================================================
        private void SetPrinterProgress(string printerName, int done, int total)
        {
            // Stores the latest done/total pair for the named printer, then updates the bar on the
            // first card whose printer name matches case-insensitively. An empty name is ignored.
            // A name with no card is still recorded in _printerProgress and included in the text
            // refresh.
            if (string.IsNullOrEmpty(printerName)) return;
            _printerProgress[printerName] = new int[] { done, total };
            foreach (KeyValuePair<PrinterConfig, Panel> kv in _printerCards)
            {
                if (string.Equals(kv.Key.Name, printerName, StringComparison.OrdinalIgnoreCase))
                {
                    SetBar(kv.Value, "bar", done, total);
                    break;
                }
            }
            RefreshPrinterProgressText();
        }

        // ====================================================================
        // 逐张照片状态刷新
        // ====================================================================
        private void UpdatePhotoCards()
        {
            // Repaints each existing photo card in place from the SheetUnit in its Tag, without
            // rebuilding controls. Controls with no SheetUnit tag, or whose unit has no photos,
            // are left as they are.
            foreach (Control ctrl in flpPhotos.Controls)
            {
                SheetUnit u = ctrl.Tag as SheetUnit;
                if (u == null || u.Photos.Count == 0) continue;
                bool allDone    = u.AllDone;
                bool anyFailed  = u.AnyFailed;
                bool anyPrint   = u.AnyPrinting;
                bool skipUnit   = u.ShowSkipped;

                // 有照片异常 → 与「打印失败」颜色区分
                bool abnormal   = anyFailed && u.AnyPhotoAbnormal;
                // Status precedence is: printing, then all done, then abnormal photo, then generic
                // failure, then skipped, with gray as the idle default. The overlay text below
                // follows the same order, so the color and the label always agree.
                Color statusClr = anyPrint ? Blue : allDone ? Green
                                : (abnormal ? PhotoAbnormalColor : (anyFailed ? Red : (skipUnit ? SkipColor : Gray)));
                ctrl.BackColor  = CardColorOf(u);

                // Child controls are looked up by name ("idx", "done", "thumb", "skip"). A missing
                // one is simply skipped, so cards lacking some children still refresh.
                Label idx = ctrl.Controls["idx"] as Label;
                if (idx != null) idx.BackColor = statusClr;

                Control done = ctrl.Controls["done"];
                if (done != null) { done.Text = u.StatusText; done.ForeColor = statusClr; }

                OverlayPictureBox box = ctrl.Controls["thumb"] as OverlayPictureBox;
                if (box != null)
                {
                    box.OverlayText     = anyPrint ? "正在打印"
                        : (allDone ? "已打印"
                        : (abnormal ? "照片异常"
                        : (anyFailed ? "打印失败"
                        : (skipUnit ? StatusSkipped : ""))));
                    box.OverlayPrinting = anyPrint;
                    box.OverlaySkipped  = skipUnit;
                    box.OverlayAbnormal = abnormal;
                    // OverlayOk is true whenever nothing on the sheet failed and it is not
                    // skipped. That includes sheets still pending or printing.
                    box.OverlayOk       = !anyFailed && !skipUnit;
                    box.Invalidate();
                }

                Button skip = ctrl.Controls["skip"] as Button;
                // The per-card skip button is shown only while some photo on that sheet has
                // failed.
                if (skip != null) skip.Visible = anyFailed;

                ApplyPhotoSelection(ctrl, u);
            }
            // The failed and jump buttons depend on the state of all cards together, so they are
            // recomputed once after the loop.
            RefreshFailedButton();
            RefreshJumpButton();
        }

        // ====================================================================
        // 打印机实时状态轮询（每 2s）
        // ====================================================================
        private void StartPrinterStatusPolling()
        {
            // This is a Windows Forms timer, so Tick runs on the UI thread. The actual query is
            // moved to the thread pool inside QueryPrinterStatus, which also drops a tick while
            // the previous query is still outstanding.
            _printerStatusTimer = new System.Windows.Forms.Timer();
            _printerStatusTimer.Interval = 2000;
            _printerStatusTimer.Tick += (s, e) =>
            {
                // 每 2s 发一次查询请求（实际查询在后台，不阻塞 UI）
                QueryPrinterStatus();

                // 手动打印进行中、且没被取消 → 每 2s 叫醒一次打印线程。
                if (_manualRunning && !_manualCancelled) WakeWorkers();
            };
            _printerStatusTimer.Start();
        }

        // 句柄 / GDI 对象数周期上报
        private void StartHandleTelemetry()
        {
            // Every 60 s the USER and GDI handle counts are read. A log line is written on every
            // fifth tick (about every 5 minutes), or on any tick where the larger count reaches
            // 6000. The status-line warning is shown once per run, guarded by _handleWarned.
            _handleTimer = new System.Windows.Forms.Timer();
            _handleTimer.Interval = 60000;
            _handleTimer.Tick += (s, e) =>
            {
                try
                {
                    int us = ProcessHandles.UserCount, gd = ProcessHandles.GdiCount;
                    // A negative count means the read failed. If both fail, the tick is skipped
                    // without counting a beat. If only one fails, Math.Max simply uses the other.
                    if (us < 0 && gd < 0) return;
                    _handleBeats++;
                    int worst = Math.Max(us, gd);
                    bool high = worst >= 6000;
                    if (((_handleBeats % 5) == 0) || high)
                        PrintEngine.LogLine("运行状态：句柄 GDI " + gd + " / USER " + us +
                            "（单进程上限各 " + ProcessHandles.Limit + "）" + (high ? "  ← 偏高，建议这一单打完后重启程序释放句柄" : ""));
                    if (high && !_handleWarned)
                    {
                        _handleWarned = true;
                        // 提醒只在第一次写到状态行
                        lblStatus.Text = "句柄占用偏高（USER " + us + " / GDI " + gd + "，上限 " + ProcessHandles.Limit + "）：打完手上这一单请重启程序，否则后期会闪退。";
                    }

                    // 超过上限 85% 时主动回收一次，看看到底是真泄漏还是句柄堆积。
                    if (worst >= 8500)
                    {
                        // Collect, wait for finalizers, then collect again, so that objects freed
                        // by finalizers are also reclaimed before recounting. If the new maximum
                        // stays at 95% or more of the old one (e.g. 9000 before, 8550 or more
                        // after), the log calls it a real leak.
                        System.GC.Collect();
                        System.GC.WaitForPendingFinalizers();
                        System.GC.Collect();
                        int us2 = ProcessHandles.UserCount, gd2 = ProcessHandles.GdiCount;
                        int after = Math.Max(us2, gd2);
                        PrintEngine.LogLine("句柄告警：已超过上限 85%（USER " + us + " / GDI " + gd +
                            "），强制回收后 " + after + "。" +
                            (after >= worst * 0.95 ? "回收无效，基本可判定为真泄漏，请尽快重启程序。" : "已回收一部分，仍建议尽快重启。"));
                    }
                }
                catch
                {
                }
            };
            _handleTimer.Start();
        }

        /// <summary>
        /// The order is: confirm, save, stop work, release resources. Only a user-initiated close
        /// that is not yet confirmed shows the prompt, and cancelling returns before anything is
        /// saved or stopped, so the app keeps running untouched. Other close reasons skip the
        /// prompt.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 用户关闭且尚未确认退出时先询问
            if (!_exitConfirmed && e.CloseReason == CloseReason.UserClosing)
            {
                if (!ConfirmExit()) { e.Cancel = true; return; }
            }
            // 退出前把还没写盘的「已打印张数」落一次盘。
            try
            {
                // Only orders in the printing state record their page counts, iterating over an
                // array copy of _orders. All order states are then written with IsPending as the
                // predicate. Any failure here is swallowed so closing continues.
                foreach (OrderInfo q in _orders.ToArray())
                    if (q != null && q.Status == "打印中") PrintRecordStore.RecordPages(q, _cfg.ListeningFolder);
                // 落一次全订单状态
                OrderStateStore.RecordAll(_orders, _cfg.ListeningFolder, IsPending);
            }
            catch { }
            // The flags _manualCancelled and _watchdogStop let background threads see the exit.
            // Each timer is then stopped, disposed and set to null, so a late Tick has nothing to
            // run and a repeated close skips what is already gone.
            StopAutoPrint();
            _manualRunning = false;
            _manualCancelled = true;   // 退出：把仍在跑 / 排队的批次作废
            _watchdogStop = true;   // 让看门狗线程收尾退出
            if (_monitor != null) { _monitor.Dispose(); _monitor = null; }
            if (_printerStatusTimer != null) { _printerStatusTimer.Stop(); _printerStatusTimer.Dispose(); _printerStatusTimer = null; }
            if (_statusRefreshTimer != null) { _statusRefreshTimer.Stop(); _statusRefreshTimer.Dispose(); _statusRefreshTimer = null; }
            if (_cardReflowTimer != null) { _cardReflowTimer.Stop(); _cardReflowTimer.Dispose(); _cardReflowTimer = null; }
            if (_layoutMergeTimer != null) { _layoutMergeTimer.Stop(); _layoutMergeTimer.Dispose(); _layoutMergeTimer = null; }
            if (_handleTimer != null) { _handleTimer.Stop(); _handleTimer.Dispose(); _handleTimer = null; }
            if (_reportSyncTimer != null) { _reportSyncTimer.Stop(); _reportSyncTimer.Dispose(); _reportSyncTimer = null; }
            // Each service shutdown has its own try so that one failure does not stop the others
            // or the base close.
            try { ReportStore.FlushNow(); } catch { }   // 退出前把未保存的修改落盘
            Shade.CloseShade();                    // 关掉遮罩面板
            try { SpeechAlerts.Shutdown(); } catch { }   // 结束语音播报
            try { FaultPopup.Shutdown(); } catch { }     // 关掉打印机异常窗口
            try { ReportServer.Stop(); } catch { }
            try { PresenceReporter.Stop("exit"); } catch { }
            base.OnFormClosing(e);
        }

        // ====================================================================
        // 打印机队列状态查询：
        //   1) 异步查询，不阻塞 UI 线程
        //   2) 上一轮还在查询时不重复发起（最长等 60 秒）
        // ====================================================================
        private void QueryPrinterStatus()
        {
            // Returns early when the form has no live handle, because the result must come back
            // through BeginInvoke. A query already in flight blocks a new one unless it started 60
            // s or more ago; then it is treated as hung and a new query is issued anyway.
            if (this.IsDisposed || !this.IsHandleCreated) return;
            if (_queryingStatus && (DateTime.Now - _statusQueryStartedAt) < TimeSpan.FromSeconds(60)) return;

            // Printer names are copied on the UI thread before queuing, so the worker never reads
            // _cfg.Printers. Null entries and empty names are left out.
            List<string> names = new List<string>();
            foreach (PrinterConfig pc in (_cfg.Printers ?? new List<PrinterConfig>()))
                if (pc != null && !string.IsNullOrEmpty(pc.Name)) names.Add(pc.Name);

            _queryingStatus = true;
            _statusQueryStartedAt = DateTime.Now;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Dictionary<string, PrinterLiveState> result =
                        PrinterDiscovery.GetLiveStates(names);
                    // Disposal is checked again on the worker because the form may close while
                    // GetLiveStates runs. The finally clears _queryingStatus even when the query
                    // throws, so polling resumes on the next tick.
                    if (this.IsDisposed || !this.IsHandleCreated) return;
                    this.BeginInvoke((Action)(() => ApplyPrinterStatus(result)));
                }
                catch { }
                finally { _queryingStatus = false; }
            });
        }

        /// <summary>
        /// Runs on the UI thread with one complete status round. Each printer is compared against
        /// the previous _live snapshot, so all transition checks must run before _live is replaced
        /// near the end.
        /// </summary>
        private void ApplyPrinterStatus(Dictionary<string, PrinterLiveState> now)
        {
            if (this.IsDisposed || now == null) return;
            List<string> cleared = new List<string>();
            List<string> errCleared = new List<string>();
            // The work map is rebuilt before the loop because the pop-up decision inside it reads
            // _printWorkMap.
            _printWorkMap = BuildPrintWorkMap(now);
            Dictionary<string, PrinterLiveState> nextLive;
            foreach (KeyValuePair<string, PrinterLiveState> kv in now)
            {
                // 脱机 / 报错 / 队列有作业 → 消失时记下；脱机 → 在线单独记下
                bool hadOld = _live.TryGetValue(kv.Key, out PrinterLiveState oldInfo);
                // A printer counts as unavailable when it is offline, has an error, or holds
                // queued jobs. Going from unavailable to available adds it to cleared, and going
                // from offline to online adds it to errCleared. Either list being non-empty wakes
                // the workers at the end.
                bool wasOff = hadOld && (oldInfo.Offline
                    || !string.IsNullOrEmpty(oldInfo.Error)
                    || oldInfo.JobCount > 0);
                bool isOff = kv.Value.Offline
                    || !string.IsNullOrEmpty(kv.Value.Error)
                    || kv.Value.JobCount > 0;
                if (wasOff && !isOff) cleared.Add(kv.Key);
                if (hadOld && oldInfo.Offline && !kv.Value.Offline) errCleared.Add(kv.Key);

                // 故障自动上报（同一内容只上报一次，内容一变会重报一次）
                string faultText = kv.Value.Offline
                    ? ((string.IsNullOrEmpty(kv.Value.Error) ? "脱机" : "脱机 / " + kv.Value.Error))
                    : kv.Value.Error;
                bool hadReported = _reportedFault.TryGetValue(kv.Key, out string oldReported);
                if (!string.IsNullOrEmpty(faultText))
                {
                    // _reportedFault keeps the last text reported for each printer, and a report
                    // is sent only when the text is new or has changed. The entry is removed once
                    // the fault clears, so the same fault returning later is reported again.
                    if (!hadReported || !string.Equals(oldReported, faultText, StringComparison.Ordinal))
                    {
                        _reportedFault[kv.Key] = faultText;
                        OrderInfo owner = PrinterOwner(kv.Key, null);
                        PrinterConfig pcFault = FindPrinterConfig(kv.Key);
                        PrintReporter.Fault(kv.Key, pcFault == null ? null : pcFault.Alias,
                            faultText, owner == null ? null : owner.Id);
                    }
                }
                else if (hadReported)
                    _reportedFault.Remove(kv.Key);

                // 打印异常报警：语音 + 逐台窗口
                if (!string.IsNullOrEmpty(faultText))
                {
                    // While a fault persists on an ignored printer, its speech and pop-up entries
                    // are cleared every round. Otherwise speech is reported every round. A pop-up
                    // appears only when the work map marks the printer as having work and pop-ups
                    // are enabled in the config.
                    if (_ignoreHwError.Contains(kv.Key))
                    {
                        // 这台机器的报警已被忽略 → 不进语音队列、不弹窗口
                        SpeechAlerts.Clear(kv.Key);
                        FaultPopup.Remove(kv.Key);
                    }
                    else
                    {
                        string alertName = PrinterAlertName(kv.Key, FindPrinterConfig(kv.Key));
                        SpeechAlerts.Report(kv.Key, alertName, faultText);
                        // 这台机器当前有活要干时才弹逐台窗口
                        bool onWork = _printWorkMap.TryGetValue(kv.Key, out bool w) && w;
                        if (onWork && _cfg.Alerts != null && _cfg.Alerts.PopupEnabled)
                            FaultPopup.Update(kv.Key, alertName + " " + SpeechAlerts.ToChineseText(faultText));
                    }
                }
                else
                {
                    SpeechAlerts.Clear(kv.Key);
                    FaultPopup.Remove(kv.Key);
                }

                // 队列里出现了非本软件的作业 → 作废队列缓存
                PrinterLiveState prevLive;
                bool had = _live.TryGetValue(kv.Key, out prevLive);
                // A job count rising from zero while this program is not busy on that printer is
                // logged as foreign jobs. Any non-zero job count invalidates the engine's queue
                // cache. On a printer's first round (no previous entry) nothing is logged; the
                // cache is only invalidated.
                if (had && prevLive.JobCount <= 0 && kv.Value.JobCount > 0 && !IsBusy(kv.Key))
                {
                    PrintEngine.InvalidateQueueCache(kv.Key);
                    PrintEngine.LogLine("打印机 [" + kv.Key + "] 队列出现 " + kv.Value.JobCount + " 个作业（非本软件当前订单），暂停向它派新单。");
                }
                else if (kv.Value.JobCount > 0)
                    PrintEngine.InvalidateQueueCache(kv.Key);
            }

            // 把本轮结果整体换进 _live
            nextLive = new Dictionary<string, PrinterLiveState>(StringComparer.OrdinalIgnoreCase);
            // A new case-insensitive dictionary is filled and then assigned in one step, instead
            // of editing _live in place. Readers such as LiveState therefore see one whole round,
            // and printers missing from this round drop out. Each job count is also published to
            // the engine.
            foreach (KeyValuePair<string, PrinterLiveState> kv in now)
            {
                nextLive[kv.Key] = kv.Value;
                PrintEngine.PublishLiveJobCount(kv.Key, kv.Value.JobCount);
            }
            _live = nextLive;

            // Alert services and the ignore list are pruned to the printers in this round. An
            // ignored printer leaves the list once it is absent or its Error is empty, so its next
            // fault will alert again.
            SpeechAlerts.KeepOnly(nextLive.Keys);     // 只保留本轮仍在的机器的语音记录 / 逐台窗口
            FaultPopup.KeepOnly(nextLive.Keys);
            if (_ignoreHwError.Count > 0)             // 机器故障消除 → 从忽略名单里去掉这台
            {
                foreach (string igKey in _ignoreHwError.ToArray())
                {
                    if (!nextLive.TryGetValue(igKey, out PrinterLiveState igLive) || string.IsNullOrEmpty(igLive.Error))
                        _ignoreHwError.Remove(igKey);
                }
            }

            // _offline is rebuilt from scratch each round. The stall check and the card refresh
            // run afterwards so they see the new snapshot.
            _offline.Clear();
            foreach (KeyValuePair<string, PrinterLiveState> kv in now)
            if (kv.Value.Offline)
                    _offline.Add(kv.Key);
            CheckStalledWorkers();
            RefreshPrinterCards();

            // Workers are woken after a recovery unless printing is paused or everything is
            // stopped.
            if (cleared.Count > 0 || errCleared.Count > 0)
            {
                // 可用打印机出现（脱机清除 / 出错消失）：不弹窗，后台自动继续
                if (!_paused && !_stoppedAll) WakeWorkers();
            }
        }

        private bool IsOffline(string name)
        {
            return !string.IsNullOrEmpty(name) && _offline.Contains(name);
        }

        // 探测每台机器「有活要干却没动静」的时间：机器忙 + 长时间没有进展 = 多半卡住。
        private void CheckStalledWorkers()
        {
            // A printer that is not busy loses its stall entry and every stall-log key that starts
            // with its name. A busy printer whose engine phase is empty, or whose time without
            // progress is below StallWarnSeconds, is not considered stalled. Otherwise its phase
            // is stored for StalledPhase and a warning may be logged.
            foreach (KeyValuePair<PrinterConfig, Panel> kv in _printerCards)
            {
                string name = kv.Key == null ? null : kv.Key.Name;
                if (string.IsNullOrEmpty(name)) continue;
                if (!IsBusy(name))
                { _stalledWorkers.Remove(name); if (_stallLogged.Count > 0) _stallLogged.RemoveWhere(k => k.StartsWith(name + "|", StringComparison.OrdinalIgnoreCase)); continue; }
                int inPhase, sec;
                string phase = PrintEngine.PhaseOf(name, out inPhase, out sec);
                if (phase.Length == 0 || sec < StallWarnSeconds) { _stalledWorkers.Remove(name); continue; }
                _stalledWorkers[name] = phase;
                // The log key includes sec / 300, so one stall logs once per 5-minute bucket. At
                // 310 s the bucket is 1 and at 610 s it is 2, which logs again; a change of phase
                // also logs anew.
                string stall = name + "|" + phase + "|" + (sec / 300);   // 每 5 分钟提醒一次
                if (_stallLogged.Add(stall))
                    PrintEngine.LogLine("打印线程告警：打印机 [" + name + "] 已 " + sec + " 秒没有任何进展（停在「" + phase
                        + "」，该阶段已持续 " + inPhase + " 秒）。这多半是驱动 / spooler 卡住了：可先看机器是否还在出纸，出完纸仍不动请重启打印机或重启软件（已打印张数不会丢，可继续打印）。");
            }
        }

        // 卡住的机器当前停在哪个阶段（每轮 ApplyPrinterStatus 重算）。
        private string StalledPhase(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return _stalledWorkers.TryGetValue(name, out string ph) ? ph : null;
        }

        // 返回最近一次快照的队列作业数；没有快照时返回 -1。
        private int SnapshotJobCount(string name)
        {
            var live = LiveState(name);
            return live == null ? -1 : live.JobCount;
        }

        // _live 是整表整体换掉的字典（见 ApplyPrinterStatus 里 nextLive 重建那段）。
        private PrinterLiveState LiveState(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return _live.TryGetValue(name, out var ls) ? ls : null;
        }

        private string LiveError(string name)
        {
            var l = LiveState(name);
            return l == null ? null : l.Error;
        }

        // 只认 15 秒内的报错状态：过期的快照当作没有报错。
        private string LiveErrorFresh(string name)
        {
            // Freshness is judged from the snapshot's At timestamp. An error captured 20 s ago
            // returns null, as if there were none.
            var l = LiveState(name);
            if (l == null) return null;
            if ((DateTime.Now - l.At).TotalSeconds > 15) return null;
            return l.Error;
        }

        // 打印机的警示文本
        private string LiveWarning(string name)
        {
            var l = LiveState(name);
            return l == null ? null : l.Warning;
        }

        // 发单判定：机器没脱机 / 没出错 + 打印队列没有残留作业 + 没被其他订单占用。
        private bool PrinterFree(string name, OrderInfo requester = null)
        {
            // Checks run cheapest and most decisive first. Jump-busy printers are refused
            // outright. Test mode checks only busy, owner, problem hold and reservation. Normal
            // mode adds offline, unignored fresh errors and the queue state. A snapshot with an
            // empty queue that is no older than 6 s returns true at once.
            if (string.IsNullOrEmpty(name)) return false;
            if (_jumpBusy.Contains(name)) return false;
            if (PrintEngine.TestMode)    // 测试模式：机器没真实状态（脱机/队列）→ 只看打印机是否被占
                return !IsBusy(name) && PrinterOwner(name, requester) == null
                    && !IsPrinterHeldByProblem(name, requester)
                    && !IsPrinterReserved(name, requester);
            if (IsOffline(name) || IsBusy(name) || IsPrinterReserved(name, requester)) return false;
            if (PrinterOwner(name, requester) != null) return false;
            // 被问题占住的机器也不派单
            if (IsPrinterHeldByProblem(name, requester)) return false;

            // 有新鲜的报错且未被忽略 → 不派单
            if (!string.IsNullOrEmpty(LiveErrorFresh(name)) && !_ignoreHwError.Contains(name)) return false;

            var live = LiveState(name);
            if (live != null)
            {
                if (live.JobCount > 0) return false; // 队列非空 → 不派单
                if (live.JobCount == 0 && (DateTime.Now - live.At).TotalSeconds <= 6) return true;
            }
            // _live 还没给出快照（启动后首次查询）时，从第一次问到这台机器开始计时。
            double ageSec;
            // Otherwise age is measured from the snapshot's At time, or, with no snapshot, from
            // the first time this printer was asked about (_noSnapSince). Example with an empty
            // queue: a 10 s-old snapshot returns false and starts a refresh, while a 20 s-old one
            // returns true. The stale log fires once per "stale|" key, and that key is removed
            // once a snapshot exists, so a later stall logs again.
            if (live == null)
            {
                DateTime since;
                if (!_noSnapSince.TryGetValue(name, out since))
                {
                    _noSnapSince[name] = DateTime.Now;
                    since = DateTime.Now;
                }
                ageSec = (DateTime.Now - since).TotalSeconds;
            }
            else
            {
                _noSnapSince.Remove(name);
                _stallLogged.Remove("stale|" + name);
                ageSec = (DateTime.Now - live.At).TotalSeconds;
            }
            if (ageSec > 15)
            {
                // 采集线程卡住了：别把这台机器永远排除在派单之外，记一条告警后照常派。
                string stale = "stale|" + name;
                if (_stallLogged.Add(stale))
                    PrintEngine.LogLine("打印机 [" + name + "] 状态快照已 " + (int)ageSec + " 秒没更新（采集线程卡住），为避免「永远不派单」暂时按空闲处理；新任务会先排在 Windows 队列里，出纸不受影响。");
                return true;
            }

            // 快照还不够新 → 当场发起一次刷新
            QueryPrinterStatus();
            // QueryPrinterStatus ignores this call if a query is already running, so repeated
            // PrinterFree calls do not pile up queries.
            return false;
        }

        // ---- 打印机卡片：可拖动改顺序 -----------------------------------
        private void BuildPrinterCards()
        {
            // A rebuild resets drag state and clears _printerCards, _busy and _printerProgress, so
            // every printer starts idle with 0/0 progress. Cards are created in _cfg.Printers
            // order, and _printerCards is keyed by the config object while other lookups go by
            // name.
            _dragCard = null; _dragArmed = false; _dragging = false;
            ClearAndDispose(flpPrinters);
            _printerCards.Clear(); _busy.Clear(); _printerProgress.Clear();
            foreach (PrinterConfig pc in _cfg.Printers)
            {
                _busy[pc.Name] = false;
                _printerProgress[pc.Name] = new int[] { 0, 0 };
                Panel card = new Panel { Width = MaxPrinterCardWidth, Height = PrinterCardHeight,
                    BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                    Margin = new Padding(4, 2, 8, 2), Tag = pc.Name };
                Label name = new Label { Name = "name", Text = pc.Name, Location = new Point(8, 6),
                    Size = new Size(148, 18), AutoSize = false, AutoEllipsis = true, ForeColor = Dark, Font = CardFont9B };
                if (_statusTip != null) _statusTip.SetToolTip(name, pc.Name);
                Label tag = new Label { Name = "tag", Text = "空闲中", Location = new Point(8, 24),
                    Size = new Size(150, 20), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(234, 247, 238),
                    ForeColor = Green, Font = CardFont8B, Cursor = Cursors.Hand };
                tag.Click += PrinterTag_Click;
                Label who = new Label { Name = "who", Text = "空闲", Location = new Point(8, 46),
                    Size = new Size(150, 17), AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Gray, Font = CardFont75 };
                // 兼任的订单尺寸：卡片写「支持：相纸尺寸 / 兼任尺寸」
                string extraSize = SizeProfiles.GetExtraOrderSize(pc.SupportedSize);
                Label size = new Label { Name = "size", Text = "支持：" + (string.IsNullOrEmpty(pc.SupportedSize) ? "未设置" : pc.SupportedSize)
                        + (extraSize == null ? "" : " / " + extraSize), Location = new Point(8, 66),
                    Size = new Size(148, 16), AutoSize = false, AutoEllipsis = true, ForeColor = Gray, Font = CardFont75 };
                if (_statusTip != null && extraSize != null) _statusTip.SetToolTip(size,
                    pc.SupportedSize + " 相纸打印机，同时承接 " + extraSize + " 订单（每 2 张 " + extraSize + " 照片拼 1 张 " + pc.SupportedSize + " 相纸）。");
                else if (_statusTip != null) _statusTip.SetToolTip(size, size.Text);
                Label prog = new Label { Name = "prog", Text = "队列 0  |  完成 0 / 0", Location = new Point(8, 84),
                    Size = new Size(148, 17), AutoSize = false, AutoEllipsis = true, ForeColor = Gray, Font = CardFont8 };
                Panel bar = MakeBar("bar", 148, 5); bar.Location = new Point(8, 104);
                // 暂停 / 启用：临时把一台机器从派单里拿掉
                Button tgl = new Button { Name = "toggle", Location = new Point(8, 112), Size = new Size(148, 26), FlatStyle = FlatStyle.Flat,
                    Font = CardFont8B, Cursor = Cursors.Hand, Tag = pc };
                tgl.FlatAppearance.BorderSize = 1;
                tgl.Click += PrinterToggle_Click;
                ApplyPrinterToggle(tgl, pc);
                card.Controls.AddRange(new Control[] { name, tag, who, size, prog, bar, tgl });
                // 拖动：按住卡片上任意位置即可拖（子控件也转发到卡片）
                card.Cursor = Cursors.SizeAll;
                // Both hooks walk the control tree recursively, so they are attached only after
                // all child controls have been added to the card.
                HookPrinterCardDrag(card);
                HookPrinterCardMenu(card, pc);
                if (_statusTip != null) _statusTip.SetToolTip(card,
                    "按住卡片拖动可调整打印机顺序。\n顺序 = 同尺寸多台机器时的优先顺序：手动确认弹窗的先后、确认框里的可换机列表、重打/插队找空闲机，都按这个顺序挑。\n松手后自动保存（config.xml）。");
                flpPrinters.Controls.Add(card);
                _printerCards[pc] = card;
            }
            LayoutPrinterCards();
            RefreshPrinterCards();
        }

        private void HookPrinterCardDrag(Panel card)
        {
            HookPrinterDragRecursive(card, card);
        }

        /// <summary>
        /// Buttons and checkboxes keep their own mouse handling. Every other control forwards down,
        /// move and up to the card handlers, with the card captured explicitly so the drag acts on
        /// the card whichever child was hit. The recursion still descends into every child.
        /// </summary>
        private void HookPrinterDragRecursive(Control root, Panel card)
        {
            if (root == null) return;
            if (!(root is Button || root is CheckBox))
            {
                // 按钮 / 复选框保留自己的点击，其余控件的鼠标事件都转发到卡片
                root.MouseDown += (s, e) => OnPrinterCardMouseDown(card, e);
                root.MouseMove += (s, e) => OnPrinterCardMouseMove(card, e);
                root.MouseUp   += (s, e) => OnPrinterCardMouseUp(card);
            }
            foreach (Control child in root.Controls)
                HookPrinterDragRecursive(child, card);
        }

        // 打印机卡片右键菜单：喷嘴检查页 + 打印首选项 + 废墨垫说明。
        // 菜单挂在卡片自己和卡片里所有控件上。
        private void HookPrinterCardMenu(Panel card, PrinterConfig pc)
        {
            // One menu is shared by the card and all its children. It is disposed through the
            // card's Disposed event, so ClearAndDispose during a rebuild releases it as well.
            if (card == null || pc == null) return;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.ShowImageMargin = false;
            menu.Tag = pc;
            menu.Items.Add("打印喷嘴检查页（看断线 / 缺色）", null, (a, b) => PrintPrinterCheckPage(pc));
            menu.Items.Add("打开打印首选项（清洗 / 深度清洗 / 墨量）", null, (a, b) => OpenPrinterPreferences(pc));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("废墨垫（清零）说明…", null, (a, b) => ShowWastePadHelp(pc));
            HookMenuRecursive(card, menu);
            card.Disposed += (a, b) => { try { menu.Dispose(); } catch { } };
        }

        private static void HookMenuRecursive(Control root, ContextMenuStrip menu)
        {
            if (root == null || menu == null) return;
            root.ContextMenuStrip = menu;
            foreach (Control child in root.Controls) HookMenuRecursive(child, menu);
        }

        // 喷嘴检查页：送到指定打印机出纸，看有没有断线 / 缺色。
        private void PrintPrinterCheckPage(PrinterConfig pc)
        {
            if (pc == null || string.IsNullOrEmpty(pc.Name)) return;
            // A busy printer needs confirmation, defaulting to No, because the check page queues
            // behind the current order.
            if (IsBusy(pc.Name))
            {
                var go = UiMsg.Show("打印机 [" + pc.Name + "] 正在打印订单，检测页会排在它后面出纸。\r\n\r\n仍要现在发送吗？",
                    "打印喷嘴检查页", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (go != DialogResult.Yes) return;
            }
            PrintEngine.LogLine("打印喷嘴检查页 -> [" + pc.Name + "]");
            lblStatus.Text = "正在向 [" + pc.Name + "] 发送喷嘴检查页…";
            PrinterMaintenance.PrintNozzleCheck(pc.Name, delegate(Exception err)
            {
                // The completion callback is marshalled through PostOnUi and re-checks IsDisposed,
                // since the form may close while the page is sent. A null err means the send
                // succeeded.
                PostOnUi(delegate
                {
                    if (this.IsDisposed) return;
                    if (err == null)
                    {
                        lblStatus.Text = "喷嘴检查页已发送到 [" + pc.Name + "]，出纸后看有没有断线 / 缺色。";
                        UiMsg.Show("喷嘴检查页已发送到 [" + pc.Name + "]。\r\n\r\n" +
                            "· 某个色块整块没印出来 → 那一色不出墨；\r\n" +
                            "· 细线断断续续、整条缺失 → 喷头堵了或断线。\r\n\r\n" +
                            "先在这台机器的「打印首选项 → 维护」里做 1~2 次「清洗」，仍不行再做「深度清洗」，每次洗完重打本页对比。",
                            "已发送", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        lblStatus.Text = "喷嘴检查页发送失败：" + err.Message;
                        PrintEngine.LogLine("喷嘴检查页发送失败 [" + pc.Name + "]：" + err.Message);
                        UiMsg.Show("喷嘴检查页没能发出去：\r\n\r\n" + err.Message + "\r\n\r\n可先在「设备和打印机」里确认这台机器状态正常，或换一台机器试。",
                            "发送失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
            });
        }

        // 打开 Windows 打印首选项：喷嘴清洗 / 深度清洗 / 墨量。
        private void OpenPrinterPreferences(PrinterConfig pc)
        {
            if (pc == null || string.IsNullOrEmpty(pc.Name)) return;
            // OpenPreferences returns null on success and an error message on failure. On failure
            // the error is logged and a manual route to the same dialog is shown.
            string err = PrinterMaintenance.OpenPreferences(pc.Name);
            if (err == null)
            {
                PrintEngine.LogLine("打开打印首选项 -> [" + pc.Name + "]");
                lblStatus.Text = "已打开 [" + pc.Name + "] 的打印首选项：在「维护 / 实用程序」页做清洗、看墨量。";
                return;
            }
            PrintEngine.LogLine("打开打印首选项失败 [" + pc.Name + "]：" + err);
            UiMsg.Show("没能打开 [" + pc.Name + "] 的打印首选项：\r\n\r\n" + err + "\r\n\r\n" +
                "可以这样手动打开：\r\n「设备和打印机」→ 右键这台打印机 →「打印首选项」→「维护 / 实用程序」页。",
                "打不开打印首选项", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
