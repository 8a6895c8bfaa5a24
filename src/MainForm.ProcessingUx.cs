/*
 * Keeps the print shop's main window in step with the watched folder and handles the window's
 * on-screen behaviour. Alerts are held back while the window is minimized, hidden or printing. A
 * background watchdog logs when the UI thread stops pumping. Layout of the top bar, printer cards
 * and order header is debounced, and an online update check reports back to the user. Folder
 * monitor events go to SyncOrderAsync, which lists photos on a pool thread and then, on the UI
 * thread, either creates an order through CreateOrder or diffs its pages in RefreshOrderPhotos.
 * Layout requests pass through ScheduleRightAligned, whose 70 ms timer merges bursts into one
 * LayoutRightAligned pass coordinated by _inRightAligned and _layoutPending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Printer
{
    public partial class MainForm
    {
        /// <summary>
        /// Shows a message box on the UI thread, or defers it. Calls from other threads re-post
        /// themselves with BeginInvoke, and any exception from posting is swallowed, so a
        /// background caller never fails because of an alert.
        /// </summary>
        private void ShowAlert(string text, string caption, MessageBoxIcon icon = MessageBoxIcon.Information)
        {
            // Before the handle exists or after disposal, the alert is dropped entirely, neither
            // shown nor queued.
            if (!IsHandleCreated || IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => ShowAlert(text, caption, icon))); }
                catch (Exception) { }
                return;
            }
            bool busy = _uiSyncPrinting;
            if (WindowState == FormWindowState.Minimized || !Visible || busy)
            {
                // Each queued entry is a three-element array of body, caption and icon name.
                // FlushPendingAlerts reads index 2 to choose between the warning and information
                // icons. A null text becomes empty and a null caption gets the default caption
                // here.
                _pendingAlerts.Enqueue(new[] { text ?? "", caption ?? "提示", icon.ToString() });
                // Only the first line goes to the status bar and log, cut to 100 characters plus
                // an ellipsis. For example, a 150-character first line shows its first 100
                // characters followed by "…".
                string first = (text ?? "").Split('\n')[0].Trim();
                if (first.Length > 100) first = first.Substring(0, 100) + "…";
                lblStatus.Text = (caption ?? "提示") + "：" + first
                    + (busy ? "（当前有订单正在打印，提示已暂存，打印结束后弹出）" : "（窗口还原后显示完整内容）");
                PrintEngine.LogLine((busy ? "有订单正在打印，" : "窗口处于最小化，") + (caption ?? "提示") + " 暂存：" + first);
                return;
            }
            UiMsg.Show(this, text, caption, MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Starts a single background thread; repeated calls do nothing while _uiWatchdog is set.
        /// Every second it posts a lambda that stamps _uiPulseTicks. If the stamp has not moved
        /// since the last check, the UI thread has not run that post.
        /// </summary>
        private void StartUiWatchdog()
        {
            if (_uiWatchdog != null) return;
            _watchdogStop = false;
            // Seeding the pulse before the thread starts gives the loop a fresh baseline to
            // compare against.
            Interlocked.Exchange(ref _uiPulseTicks, DateTime.Now.Ticks);
            _uiWatchdog = new System.Threading.Thread(() =>
            {
                long lastSeen = Interlocked.Read(ref _uiPulseTicks);
                DateTime lastChange = DateTime.Now;
                DateTime lastWarn = DateTime.MinValue;
                while (!_watchdogStop)
                {
                    try
                    {
                        if (IsDisposed || !IsHandleCreated) break;
                        // If posting throws, for example because the handle is gone, the loop
                        // ends, just as it does when _watchdogStop is set.
                        BeginInvoke(new Action(() => Interlocked.Exchange(ref _uiPulseTicks, DateTime.Now.Ticks)));
                    }
                    catch { break; }
                    System.Threading.Thread.Sleep(1000);
                    long now = Interlocked.Read(ref _uiPulseTicks);
                    // Any change in the stamp resets the stuck timer. Only an unchanged stamp
                    // reaches the stuck check.
                    if (now != lastSeen) { lastSeen = now; lastChange = DateTime.Now; continue; }
                    double stuckSec = (DateTime.Now - lastChange).TotalSeconds;
                    // Logs once the UI thread has gone 5 seconds without a pulse, then at most
                    // once per 30 seconds. For example, a 40-second freeze logs at about 5 s and
                    // again at about 35 s. It only writes a log line and notes whether
                    // _activeConfirm is set.
                    if (stuckSec >= 5 && (DateTime.Now - lastWarn).TotalSeconds >= 30)
                    {
                        lastWarn = DateTime.Now;
                        PrintEngine.LogLine("界面线程已 " + stuckSec.ToString("0") + " 秒没有响应"
                            + (_activeConfirm != null ? "（有确认框在等用户点）" : "")
                            + "；打印线程照常运行，继续观察。");
                    }
                }
            }) { IsBackground = true, Name = "UiWatchdog" };
            _uiWatchdog.Start();
        }

        /// <summary>
        /// Shows every deferred alert in one box once the window is visible and not minimized.
        /// Unlike ShowAlert, it does not check _uiSyncPrinting, so the caller decides when printing
        /// has finished.
        /// </summary>
        private void FlushPendingAlerts()
        {
            if (_pendingAlerts.Count == 0 || IsDisposed) return;
            if (WindowState == FormWindowState.Minimized || !Visible) return;
            var titles = new List<string>();
            var bodies = new List<string>();
            bool bad = false;
            while (_pendingAlerts.Count > 0)
            {
                var alert = _pendingAlerts.Dequeue();
                // Any entry whose icon is not Information turns the combined box into a warning.
                if (alert.Length > 2 && alert[2] != MessageBoxIcon.Information.ToString()) bad = true;
                titles.Add(alert[1]); bodies.Add(alert[0]);
            }
            // A single alert keeps its own caption and body. Several alerts get a count title, and
            // their bodies are joined in queue order with a dashed separator.
            string title = titles.Count == 1 ? titles[0] : "有 " + titles.Count + " 条提示";
            string body = titles.Count == 1 ? bodies[0] : string.Join("\r\n\r\n----------------\r\n\r\n", bodies.ToArray());
            UiMsg.Show(this, body, title, MessageBoxButtons.OK, bad ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        private void LayoutRightAligned_Resize(object sender, EventArgs e)
        {
            ScheduleRightAligned();
        }

        /// <summary>
        /// Merges layout requests. During a LayoutRightAligned pass it only sets _layoutPending,
        /// which that pass reschedules from its finally block. Otherwise it starts a 70 ms one-shot
        /// timer, so a burst of Resize events yields one layout.
        /// </summary>
        private void ScheduleRightAligned()
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (_inRightAligned)
            {
                _layoutPending = true;
                return;
            }
            if (_layoutMergeTimer == null)
            {
                // The timer is created once and reused. Its Tick handler stops it first, so each
                // Start produces exactly one layout.
                _layoutMergeTimer = new System.Windows.Forms.Timer { Interval = 70 };
                _layoutMergeTimer.Tick += (s, e) =>
                {
                    if (_layoutMergeTimer != null) _layoutMergeTimer.Stop();
                    if (IsDisposed || Disposing) return;
                    LayoutRightAligned();
                };
            }
            // The timer is started only when it is not already running, so further requests inside
            // the 70 ms window do not push the layout back.
            if (!_layoutMergeTimer.Enabled) _layoutMergeTimer.Start();
        }

        /// <summary>
        /// Applies the saved splitter distance once the container is wide enough; until then
        /// split_Resize keeps retrying. SplitterMoved is hooked only after the distance has been
        /// set, so this programmatic move is not written back to the config.
        /// </summary>
        private void RestoreSplitter()
        {
            if (_splitterReady || split == null) return;
            int minLeft = split.Panel1MinSize;
            int minRight = Math.Max(split.Panel2MinSize, MinRightWidth);
            // The left minimum is raised to MinQueueWidth only if the container can hold it plus
            // the right minimum and the splitter bar.
            if (minLeft < MinQueueWidth)
            {
                if (split.ClientSize.Width > MinQueueWidth + minRight + split.SplitterWidth)
                {
                    split.Panel1MinSize = MinQueueWidth;
                    minLeft = MinQueueWidth;
                }
            }
            int maxDist = split.ClientSize.Width - minRight - split.SplitterWidth;
            // If the container cannot yet honour both minimums, the method returns without marking
            // itself ready, so a later resize tries again.
            if (maxDist < minLeft) return;
            // A saved distance below the left minimum falls back to DefaultSplitterDistance, and
            // the result is clamped into [MinQueueWidth, maxDist]. For example, a client width of
            // 1000, a right minimum of 400 and a 5-pixel splitter give maxDist 595, so a saved 700
            // becomes 595.
            int want = _cfg != null && _cfg.SplitterDistance >= minLeft
                ? _cfg.SplitterDistance : DefaultSplitterDistance;
            if (want < MinQueueWidth) want = MinQueueWidth;
            if (want > maxDist) want = maxDist;
            split.SplitterDistance = want;
            _splitterReady = true;
            split.SplitterMoved += split_SplitterMoved;
        }

        private void split_Resize(object sender, EventArgs e)
        {
            if (!_splitterReady) RestoreSplitter();
        }

        /// <summary>
        /// Saves every user move to the config immediately, then lays out again so the right-hand
        /// rows fit the new width.
        /// </summary>
        private void split_SplitterMoved(object sender, SplitterEventArgs e)
        {
            if (!_splitterReady || _cfg == null) return;
            _cfg.SplitterDistance = split.SplitterDistance;
            AppConfig.Save(_cfg);
            LayoutRightAligned();
        }

        /// <summary>
        /// The full right-side layout pass, in this order: top bar, printer strip, printer cards,
        /// order header, then the load-more button. Printer cards read the flpPrinters width that
        /// is set just before them. A call that arrives during the pass becomes a rescheduled pass
        /// through _layoutPending.
        /// </summary>
        private void LayoutRightAligned()
        {
            // Does nothing until these controls exist.
            if (btnDel == null || chkTestMode == null || topSep == null) return;
            if (IsDisposed || Disposing) return;
            if (_inRightAligned) { _layoutPending = true; return; }
            _inRightAligned = true;
            try
            {
                lblVersion.Left = 12;
                lblVersion.Top = 15;
                lblStatus.Left = lblVersion.Right + 12;
                lblStatus.Top = 15;
                if (btnAccount != null) btnAccount.Top = 10;

                // Places the top-bar controls right to left in argument order, so btnAccount ends
                // at the far right. lblStatus takes whatever width is left.
                LayoutRow(topBar, 12, 8, lblStatus,
                    btnAccount, btnExit, topSep,
                    btnStopAll, btnPause, btnHistory, btnReport, btnConfig, btnStorage, btnMargin, btnLabel);

                LayoutRow(printerStrip, 12, 8, null, chkTestMode, chkPrinterGrid);

                if (flpPrinters != null)
                    flpPrinters.Width = Math.Max(100, printerStrip.ClientSize.Width - 24);
                LayoutPrinterCards();

                LayoutOrderHeader();
                LayoutLoadMoreButton();
            }
            finally
            {
                // The flag is cleared before rescheduling. Otherwise ScheduleRightAligned would
                // only set _layoutPending again instead of starting the timer.
                _inRightAligned = false;
                if (_layoutPending)
                {
                    _layoutPending = false;
                    ScheduleRightAligned();
                }
            }
        }

        /// <summary>
        /// Captures the config values on the UI thread, runs the update check on a pool thread,
        /// then posts back to update the version label and report the result. Any exception leaves
        /// res null, which is reported as a failed check.
        /// </summary>
        private void CheckForUpdates()
        {
            if (_cfg == null) return;
            string baseUrl = _cfg.ApiBaseUrl, key = _cfg.ApiKey, cur = UpdateManager.CurrentVersion;
            string machine = Environment.MachineName;
            string phone = _cfg.Account != null ? _cfg.Account.Phone : "";
            Task.Run(() =>
            {
                AccountApi.UpdateCheckResult res = null;
                try { res = AccountApi.CheckLatestUpdate(baseUrl, key, cur, machine, phone); } catch {}
                BeginInvoke(new System.Action(() =>
                {
                    UpdateVersionLabel(cur, res);
                    // A failed or non-Ok result, "no update" and "update available" each produce a
                    // different message. Only the last asks Yes/No, and Yes passes the file name
                    // and download URL to DoUpdate.
                    if (res == null || res.Ok != true) ShowAlert("检测更新失败：请检查网络或稍后重试。", "检查更新", MessageBoxIcon.Warning);
                    else if (res.HasUpdate != true) ShowAlert("当前已是最新版本（V" + cur + "）。", "检查更新", MessageBoxIcon.Information);
                    else
                    {
                        string tip = string.IsNullOrEmpty(res.Notes) ? "" : ("\r\n更新内容：" + res.Notes);
                        string fn = string.IsNullOrEmpty(res.FileName) ? "" : ("\r\n文件名：" + res.FileName);
                        string msg = "发现新版本：V" + cur + " → V" + res.LatestVersion + fn + tip
                            + "\r\n\r\n点'是'开始下载并自动重启升级；'否'取消。";
                        // This prompt calls MessageBox directly rather than ShowAlert, so it is
                        // not deferred while minimized or printing.
                        if (MessageBox.Show(this, msg, "发现新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            DoUpdate(res.FileName, res.DownloadUrl);
                    }
                }));
            });
        }

        /// <summary>下载新版本安装文件，下载完启动它，然后直接关闭程序（不再弹退出确认），由安装文件完成升级并重启。</summary>
        private void DoUpdate(string fileName, string downloadUrl)
        {
            lblStatus.Text = "正在下载新版本 " + fileName + " …";
            Task.Run(() =>
            {
                string path = null, err = null;
                try { path = UpdateManager.Download(fileName, downloadUrl); System.Diagnostics.Process.Start(path); }
                catch (Exception ex) { err = ex.Message; }
                BeginInvoke(new System.Action(() =>
                {
                    if (err != null) { ShowAlert("升级失败：" + err, "检查更新", MessageBoxIcon.Warning); return; }
                    PrintEngine.LogLine("已下载并启动新版本：" + path);
                    _exitConfirmed = true;
                    Close();
                }));
            });
        }

        /// <summary>
        /// Shows "current → latest" in blue only for an Ok result that has an update and a
        /// non-empty latest version. Every other case, including a null result, resets the label to
        /// the grey current version.
        /// </summary>
        private void UpdateVersionLabel(string current, AccountApi.UpdateCheckResult res)
        {
            if (lblVersion == null || lblVersion.IsDisposed) return;
            if (res != null && res.Ok && res.HasUpdate && !string.IsNullOrEmpty(res.LatestVersion))
            {
                lblVersion.Text = "V" + current + " → V" + res.LatestVersion;
                lblVersion.ForeColor = System.Drawing.ColorTranslator.FromHtml("#2f80ed");
            }
            else
            {
                lblVersion.Text = "V" + current;
                lblVersion.ForeColor = System.Drawing.ColorTranslator.FromHtml("#8a94a6");
            }
        }

        private void lblVersion_Click(object sender, EventArgs e)
        {
            CheckForUpdates();
        }

        /// <summary>
        /// Lays out the order header in one of two modes: the buttons on the title row, or wrapped
        /// onto rows below it. The header height is then set to match. _layingOutHeader blocks
        /// re-entry while sizes change.
        /// </summary>
        private void LayoutOrderHeader()
        {
            if (_layingOutHeader) return;
            if (orderHeader == null || orderHeader.IsDisposed) return;
            if (lblOrderId == null || lblOrderDot == null || btnDel == null) return;
            int w = orderHeader.ClientSize.Width;
            // Headers narrower than 200 pixels are left untouched.
            if (w < 200) return;
            _layingOutHeader = true;

            try
            {

                // Buttons are placed from the right edge inward, so btnMultiSelect ends up
                // rightmost and chkHideOverlay leftmost.
                Control[] btns = { btnMultiSelect, btnReprintFailed, btnDel, btnPhotoPrint, btnRestore, btnChangePrinter, chkHideOverlay };
                int btnsTotal = 0, btnCount = 0;
                // Null entries add neither width nor a gap. For example, five 80-pixel buttons
                // give 400 plus four 6-pixel gaps, 424 in total.
                foreach (Control b in btns) { if (b != null) { btnsTotal += b.Width; btnCount++; } }
                int gapsTotal = Math.Max(0, btnCount - 1) * 6;
                int btnsWidth = btnsTotal + gapsTotal;

                // 宽度够：一行；不够：标题和按钮分行
                bool oneLine = 34 + 200 + btnsWidth + 12 <= w;
                // One line needs the 34-pixel left inset, 200 pixels for the title, the buttons
                // and a 12-pixel right pad. With 424 pixels of buttons, that means a width of at
                // least 670.
                if (oneLine)
                {
                    int right = w - 12;
                    foreach (Control b in btns)
                    {
                        if (b == null) continue;
                        right -= b.Width;
                        b.Left = right; b.Top = 10; right -= 6;
                    }
                    // After the loop, right sits 6 pixels left of the leftmost button, so adding 6
                    // back gives that button's left edge. The title gets the space between the
                    // 34-pixel inset and that edge, minus a further 10.
                    int firstBtnLeft = right + 6;
                    int avail = firstBtnLeft - 34 - 10;
                    LayoutOrderTitle(avail);
                    lblOrderStatus.Left = 16; lblOrderStatus.Top = 38;
                    lblOrderStatus.Width = Math.Max(120, firstBtnLeft - 16 - 8);
                    lblOrderStatus.Visible = lblOrderStatus.Width >= 80;
                    LayoutOrderProgress(76);
                    // One-line mode always uses a height of 112. The height is assigned only when
                    // it differs.
                    if (orderHeader.Height != 112) orderHeader.Height = 112;
                }
                else
                {
                    // Wrapped mode gives the title the full width and fills button rows from the
                    // right, starting at y 42, with each new row 32 pixels lower.
                    LayoutOrderTitle(w - 12 - 34);
                    int row = 42, colW = w - 12;
                    foreach (Control b in btns)
                    {
                        if (b == null) continue;
                        // A new row starts when the next button would leave under 12 pixels on the
                        // left. This never happens for the first button of a row, so an oversized
                        // button is still placed.
                        if (colW - b.Width < 12 && colW < w - 12) { row += 32; colW = w - 12; }
                        colW -= b.Width;
                        b.Left = colW; b.Top = row;
                        colW -= 6;
                    }
                    // Status goes 36 pixels below the last button row and progress 74 below it.
                    // For example, with two button rows (row 74), status sits at 110, progress at
                    // 148, and the height is 156 plus 10.
                    int statusTop = row + 28;
                    lblOrderStatus.Left = 16; lblOrderStatus.Top = statusTop + 8;
                    lblOrderStatus.Width = Math.Max(120, w - 16 - 8);
                    lblOrderStatus.Visible = true;
                    int progressTop = statusTop + 46;
                    LayoutOrderProgress(progressTop);
                    int wantH = progressTop + 8 + 10;
                    if (orderHeader.Height != wantH) orderHeader.Height = wantH;
                }
            }
            finally { _layingOutHeader = false; }
        }

        /// <summary>
        /// Sizes the order id label to its measured text plus 6 pixels, with avail floored at 48.
        /// It leaves room for the tag label after it when _orderTagWanted is set and both fit.
        /// Otherwise the tag is hidden and the id may use all of avail.
        /// </summary>
        private void LayoutOrderTitle(int avail)
        {
            if (lblOrderId == null) return;
            if (avail < 48) avail = 48;
            lblOrderId.AutoSize = false;
            lblOrderId.Top = 8;
            lblOrderId.Height = Math.Max(22, lblOrderId.PreferredHeight);
            var sz = TextRenderer.MeasureText(lblOrderId.Text ?? "", lblOrderId.Font);
            int tagW = _orderTagWanted && lblOrderTag != null ? lblOrderTag.Width + 8 : 0;
            if (_orderTagWanted && sz.Width + 6 + tagW > avail) tagW = 0;
            // Example: text 150 pixels wide, tag 60 plus 8, avail 200. Since 156 + 68 > 200, the
            // tag is dropped and the id width is min(156, 200) = 156.
            int idW = Math.Min(sz.Width + 6, Math.Max(48, avail - tagW));
            // The id follows the status dot when present, otherwise it starts at 34.
            lblOrderId.Left = lblOrderDot != null ? lblOrderDot.Right + 4 : 34;
            lblOrderId.Width = idW;
            if (lblOrderTag != null)
            {
                lblOrderTag.Left = lblOrderId.Right + 8;
                lblOrderTag.Top = 11;
                lblOrderTag.Visible = _orderTagWanted && tagW > 0;
            }
        }

        /// <summary>
        /// Sizes the progress bar to the space left of its text, between 100 and 360 pixels. The
        /// inner "barFill" child is rescaled so the shown fraction survives the width change.
        /// </summary>
        private void LayoutOrderProgress(int top)
        {
            if (pbOrderProgress == null || lblOrderProgress == null) return;
            var host = orderHeader;
            if (host == null) return;
            int w = host.ClientSize.Width;
            var szText = TextRenderer.MeasureText(lblOrderProgress.Text ?? "", lblOrderProgress.Font);
            int availW = w - pbOrderProgress.Left - 16 - szText.Width - 8;
            int barW = Math.Min(360, Math.Max(100, availW));
            var fill = pbOrderProgress.Controls["barFill"];
            // For example, a 200-pixel bar with a 50-pixel fill has ratio 0.25; resized to 300,
            // the fill becomes 75.
            double ratio = pbOrderProgress.Width > 0 && fill != null ? (double)fill.Width / pbOrderProgress.Width : 0;
            pbOrderProgress.Width = barW;
            pbOrderProgress.Top = top;
            if (fill != null) fill.Width = Math.Max(0, Math.Min(barW, (int)(barW * ratio)));
            lblOrderProgress.Left = pbOrderProgress.Right + 8;
            lblOrderProgress.Top = top - 5;
            if (_pnlPhotoButtons != null && !_pnlPhotoButtons.IsDisposed)
            {
                // The photo button panel is kept 20 pixels above the progress row, and never above
                // the top edge.
                int wantTop = Math.Max(0, top - 20);
                if (_pnlPhotoButtons.Top != wantTop) _pnlPhotoButtons.Top = wantTop;
            }
        }

        /// <summary>
        /// Sizes the printer cards either as one horizontally scrolling row or as a grid, then
        /// resizes flpPrinters and printerStrip to fit. _layingOutPrinters blocks re-entry.
        /// BeginBulkUpdate and SuspendLayout are paired with their ends in the finally block.
        /// </summary>
        private void LayoutPrinterCards()
        {
            if (_layingOutPrinters) return;
            if (flpPrinters == null || flpPrinters.IsDisposed) return;
            if (_printerCards.Count == 0) return;
            int avail = flpPrinters.ClientSize.Width;
            if (avail < 120) return;
            _layingOutPrinters = true;
            flpPrinters.BeginBulkUpdate();
            flpPrinters.SuspendLayout();
            try
            {
                int n = _printerCards.Count;
                int cardW;
                if (!_gridPrinters)
                {
                    // Row mode splits the width evenly, minus 13 pixels each, then clamps to the
                    // card minimum and maximum. For example, 1000 pixels and 4 cards give 250 - 13
                    // = 237 before clamping.
                    int each = Math.Max(1, avail / n);
                    cardW = Math.Max(MinPrinterCardWidth, Math.Min(MaxPrinterCardWidth, each - 13));
                    // If the clamped width is below 60, no card is resized. Because
                    // this return is inside try, the finally block still resumes layout.
                    if (cardW < 60) return;
                    flpPrinters.GridMode = false;
                    flpPrinters.CardWidth = cardW;
                    flpPrinters.CardHeight = PrinterCardHeight;
                    foreach (var kv in _printerCards) ApplyPrinterCardWidth(kv.Value, cardW);
                    int fixHeight = flpPrinters.ContentHeight(avail);
                    // A horizontal scrollbar is expected when n cards with 12-pixel gaps exceed
                    // the width, so its height is added. For example, 4 cards of 237 need 996
                    // pixels.
                    bool needsScroll = (n * (cardW + 12)) > avail;
                    int want = fixHeight + (needsScroll ? SystemInformation.HorizontalScrollBarHeight : 0);
                    if (flpPrinters.Height != want) flpPrinters.Height = want;
                }
                else
                {
                    cardW = GridCardWidth(avail, n);
                    flpPrinters.GridMode = true;
                    flpPrinters.CardWidth = cardW;
                    flpPrinters.CardHeight = PrinterCardHeight;
                    foreach (var kv in _printerCards) ApplyPrinterCardWidth(kv.Value, cardW);
                    int refHeight = flpPrinters.ContentHeight(avail);
                    // Grid height is capped by the window client height minus 300 (floored at
                    // 214), less the panel's top and 12 pixels, but never below 148. Content
                    // taller than the cap is cut to it.
                    int full = ClientSize.Height - 300;
                    int min = 214;
                    if (full < min) full = min;
                    int cap = Math.Max(148, full - flpPrinters.Top - 12);
                    int want = Math.Min(refHeight, cap);
                    if (flpPrinters.Height != want) flpPrinters.Height = want;
                }
                // The strip wraps the card panel plus 12 pixels below it.
                int stripH = flpPrinters.Top + flpPrinters.Height + 12;
                if (printerStrip != null && printerStrip.Height != stripH) printerStrip.Height = stripH;
            }
            finally
            {
                flpPrinters.ResumeLayout(false);
                flpPrinters.EndBulkUpdate();
                _layingOutPrinters = false;
            }
        }

        /// <summary>
        /// Finds the fewest lines r for which ceil(count / r) cards across, each at least
        /// PrinterCardHeight wide, fit in avail - 8. The width is then split among those cards with
        /// 12-pixel gaps and clamped. For example, with avail 1008 and 5 cards, if 3 across fit but
        /// 5 do not, each card gets (1000 - 24) / 3 = 325 before clamping. If nothing fits, the
        /// loop ends with one card across.
        /// </summary>
        private static int GridCardWidth(int avail, int count)
        {
            if (avail < 60) avail = 60;
            if (count < 1) count = 1;
            int cardH = PrinterCardHeight;
            int cap = Math.Max(avail - 8, cardH);
            int rows = count;
            for (int r = 1; r <= count; r++)
            {
                rows = (count + r - 1) / r;
                if (rows * cardH <= cap) break;
            }
            int w = (avail - 8 - 12 * (rows - 1)) / rows;
            if (w > GridMaxPrinterCardWidth) w = GridMaxPrinterCardWidth;
            if (w < MinPrinterCardWidth) w = MinPrinterCardWidth;
            return w;
        }

        /// <summary>
        /// Resizes the card, and each child named in PrinterCardInnerKeys to cardW - 18 (at least
        /// 60). It then redraws the "bar" from _printerProgress, keyed by the card's
        /// Tag string. An unknown name or an array shorter than 2 draws 0 of 1.
        /// </summary>
        private void ApplyPrinterCardWidth(Control card, int cardW)
        {
            if (card == null || card.IsDisposed) return;
            card.SuspendLayout();
            try
            {
                if (card.Width != cardW) card.Width = cardW;
                int innerW = Math.Max(60, cardW - 18);
                foreach (string key in PrinterCardInnerKeys)
                {
                    var c = card.Controls[key];
                    if (c != null && c.Width != innerW) c.Width = innerW;
                }
                if (card.Controls["bar"] != null)
                {
                    string name = card.Tag as string;
                    int[] p;
                    if (!string.IsNullOrEmpty(name) && _printerProgress.TryGetValue(name, out p) && p != null && p.Length >= 2)
                        SetBar(card, "bar", p[0], p[1]);
                    else
                        SetBar(card, "bar", 0, 1);
                }
            }
            finally { card.ResumeLayout(false); }
        }

        // 顶栏/打印机横条：从右往左等距排列，顶部左侧 Label 吃剩余宽度
        private static void LayoutRow(Control host, int rightPad, int gap, Label shrinkLabel, params Control[] fromRight)
        {
            // Places the controls right to left in argument order with gap pixels between them.
            // minLeft ends at the left edge of the leftmost placed control, and null entries are
            // skipped.
            int w = host.ClientSize.Width;
            if (w < 200 || fromRight == null || fromRight.Length == 0) return;
            int right = w - rightPad;
            int minLeft = w;
            foreach (Control b in fromRight)
            {
                if (b == null) continue;
                right -= b.Width;
                b.Left = right;
                if (right < minLeft) minLeft = right;
                right -= gap;
            }
            if (shrinkLabel != null)
            {
                // The label stretches from its own Left to 12 pixels before that edge and is
                // hidden below 80. Its width is still kept at least 60.
                int slW = minLeft - shrinkLabel.Left - 12;
                shrinkLabel.Visible = slW >= 80;
                shrinkLabel.Width = Math.Max(60, slW);
            }
        }

        /// <summary>
        /// Disposes any previous monitor, creates one for the configured folder and wires its two
        /// events. Exceptions are shown in an error box rather than thrown.
        /// </summary>
        private void StartMonitoring()
        {
            try
            {
                if (_monitor != null) _monitor.Dispose();
                _monitor = new FolderMonitor(_cfg.ListeningFolder, _cfg.FolderGroupedBySize);
                _monitor.ContentChanged += OnContentChanged;
                _monitor.OrderReady += OnOrderReady;
                lblStatus.Text = BaseStatusText;
            }
            catch (Exception ex) { UiMsg.Show("监听启动失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void OnContentChanged(string subfolder)
        {
            // A content change only resyncs the folder. OnOrderReady additionally backdates the
            // order and wakes the workers.
            SyncOrderAsync(subfolder, null);
            UpdateDirInfo();
        }

        private void OnOrderReady(string subfolder)
        {
            SyncOrderAsync(subfolder, o =>
            {
                UpdateDirInfo();
                if (o != null)
                {
                    // LastChangedAt is set to 31 seconds ago before DisplayStatus is recomputed,
                    // so the stored status, the card and the open detail view all reflect the
                    // backdated time before WakeWorkers runs.
                    o.LastChangedAt = DateTime.Now.AddSeconds(-31);
                    _lastDisplayStatus[o] = DisplayStatus(o);
                    UpdateOrderCard(o);
                    if (_selected == o) SelectOrder(o, false);
                }
                WakeWorkers();
            });
        }

        /// <summary>
        /// Runs on the UI thread and returns null for a missing folder or one being deleted. A
        /// known folder has its pages diffed. An unknown one becomes a new order, and the queue
        /// count is updated only if that order was created.
        /// </summary>
        private OrderInfo SyncOrder(string subfolder, string[] preListed = null)
        {
            if (string.IsNullOrEmpty(subfolder) || !System.IO.Directory.Exists(subfolder)) return null;
            if (_deletingFolders.Contains(subfolder)) return null;
            OrderInfo existing;
            _orderByFolder.TryGetValue(subfolder, out existing);
            if (existing != null) { RefreshOrderPhotos(existing, preListed); return existing; }
            var o = CreateOrder(subfolder, preListed);
            if (o != null) SetQueueCount();
            return o;
        }

        /// <summary>
        /// Each call bumps a per-folder generation in _syncGen. Only the newest call for a folder
        /// applies its listing. For example, if calls 1 and 2 arrive close together, call 1's
        /// result finds generation 2 stored and is dropped; if call 1 has a done callback, it lists
        /// the folder again instead, so that done still runs on the current contents.
        /// </summary>
        private void SyncOrderAsync(string subfolder, Action<OrderInfo> done)
        {
            // An empty path still calls done with null, so the caller's follow-up runs.
            if (string.IsNullOrEmpty(subfolder)) { if (done != null) done(null); return; }
            int gen;
            lock (_syncGen) { int g; _syncGen.TryGetValue(subfolder, out g); gen = g + 1; _syncGen[subfolder] = gen; }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // A failed listing gives null. With null, RefreshOrderPhotos lists the folder
                // again on the UI thread, and CreateOrder returns null.
                string[] files = ListPhotos(subfolder);
                PostOnUi(() =>
                {
                    bool superseded;
                    lock (_syncGen) { int g; superseded = _syncGen.TryGetValue(subfolder, out g) && g != gen; }
                    if (superseded && done == null) return;
                    if (superseded) files = ListPhotos(subfolder);
                    OrderInfo o = null;
                    try { o = SyncOrder(subfolder, files); }
                    catch (Exception ex) { PrintEngine.LogLine("同步订单目录失败：" + subfolder + " -> " + ex.Message); }
                    if (done != null) done(o);
                });
            });
        }

        private static string[] ListPhotos(string folder)
        {
            // Returns image files in natural name order, or null if the folder cannot be read;
            // callers treat null differently from an empty array.
            try { return NaturalNameComparer.SortFiles(Directory.GetFiles(folder).Where(IsImage)).ToArray(); }
            catch { return null; }
        }

        private OrderInfo CreateOrder(string subfolder) { return CreateOrder(subfolder, ListPhotos(subfolder)); }

        /// <summary>
        /// Builds an order from a non-empty file list and records the folder in _processed. The id
        /// comes from the folder name, size and laminate flag come from the folder, and pages are
        /// numbered from 1. Saved print records and order state are then restored onto it.
        /// </summary>
        private OrderInfo CreateOrder(string subfolder, string[] files)
        {
            if (files == null || files.Length == 0) return null;
            if (_deletingFolders.Contains(subfolder)) return null;
            _processed.Add(subfolder);
            DirectoryInfo di = new DirectoryInfo(subfolder);
            bool grouped = _cfg != null && _cfg.FolderGroupedBySize;
            var o = new OrderInfo()
            {
                Id = ExtractId(di.Name),
                Size = OrderFolders.ResolveSize(subfolder, grouped), FolderPath = subfolder,
                Laminate = OrderFolders.IsLaminate(subfolder, grouped),
                Status = "就绪", LastChangedAt = DateTime.Now
            };
            foreach (string file in files) o.Pages.Add(new PhotoPage { FilePath = file, Index = o.Pages.Count + 1, Status = "就绪" });
            EnqueueOrientationWork(o.Pages, SizeProfiles.PhotoIsLandscape(o.Size));
            PrintRecordStore.Restore(o, _cfg.ListeningFolder);
            OrderStateStore.Apply(o, _cfg.ListeningFolder);
            // An order restored in the failed state closes any history entry still open for its
            // folder.
            if (o.Status == "失败") PrintHistoryStore.AbortIfOpen(o.FolderPath, "软件异常关闭中断（重启恢复）");
            bool scanning = _scanning;
            if (scanning)
            {
                // 扫描期间不插顶（逐个 Insert(0) 会持续抢在最前）
                _orders.Add(o);
            }
            else _orders.Insert(0, o);
            _orderByFolder[subfolder] = o;
            // A priority order is only checked outside a scan. When one exists, the whole queue is
            // rebuilt after the card is added.
            bool hasPriority = !scanning && HasPriorityOrder();
            AddOrderCard(o, !scanning && !hasPriority, !scanning);
            if (hasPriority) RebuildOrderQueue();
            return o;
        }


        // 把照片逐张加入方向处理队列
        private void EnqueueOrientationWork(IEnumerable<PhotoPage> pages, bool wantLandscape)
        {
            // Null pages are skipped. The backup root is resolved once and used for every page.
            if (pages == null) return;
            string backupRoot = _cfg.ResolveOriginalBackupRoot();
            foreach (PhotoPage p in pages)
                if (p != null) OrientationService.Enqueue(p.FilePath, wantLandscape, backupRoot);
        }

        /// <summary>
        /// Leaves orders that are printing untouched. Otherwise it appends new files as pages and
        /// queues them for orientation, then removes pages whose files have gone. It renumbers and
        /// sorts, refreshes the card and, when this order is selected, reselects it.
        /// </summary>
        private void RefreshOrderPhotos(OrderInfo o, string[] preListed = null)
        {
            if (o.Status == "打印中") return; // 正在打印时不动，保护打印线程
            string[] files = preListed ?? ListPhotos(o.FolderPath);
            if (files == null) return;
            // Both sets compare paths case-insensitively.
            var fileSet = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
            var existing = new HashSet<string>(o.Pages.Select(p => p.FilePath), StringComparer.OrdinalIgnoreCase);
            var added = new List<PhotoPage>();
            int removed = 0;
            bool wantLand = SizeProfiles.PhotoIsLandscape(o.Size);
            foreach (string file in files)
            {
                if (!existing.Contains(file))
                {
                    var page = new PhotoPage { FilePath = file, Index = o.Pages.Count + 1, Status = "就绪" };
                    o.Pages.Add(page);
                    added.Add(page);
                    existing.Add(file);
                }
            }
            if (added.Count > 0) EnqueueOrientationWork(added, wantLand);
            // Removal runs only when every page still lives directly in the order folder and the
            // folder was not removed by archive. A single page elsewhere turns off deletion
            // detection for this pass. The page list is copied before the check.
            bool missingRealFile = new List<PhotoPage>(o.Pages).Any(p => p != null && !PageInOrderFolder(p, o.FolderPath));
            if (!o.FolderRemovedByArchive && !missingRealFile)
                for (int i = o.Pages.Count - 1; i >= 0; i--)
                {
                    PhotoPage p = o.Pages[i];
                    if (p != null && !fileSet.Contains(p.FilePath) && PageInOrderFolder(p, o.FolderPath))
                    {
                        o.Pages.RemoveAt(i);
                        _selectedPhotos.Remove(p);
                        removed++;
                    }
                }
            bool anyAdded = added.Count > 0;
            if (!anyAdded && removed == 0) return;
            if (removed > 0)
            {
                // Renumbering and saving page records happen only after a removal. SortPages
                // renumbers again after sorting.
                for (int i = 0; i < o.Pages.Count; i++) o.Pages[i].Index = i + 1;
                PrintRecordStore.RecordPages(o, _cfg.ListeningFolder);
                PrintEngine.LogLine("订单 [" + o.Id + "] 检测到 " + removed + " 张照片被删除，当前共 " + o.Pages.Count + " 张。");
            }
            bool orderChanged = SortPages(o);
            o.LastChangedAt = DateTime.Now;
            _lastDisplayStatus[o] = DisplayStatus(o);
            UpdateOrderCard(o);
            if (_selected != o) return;
            if (removed > 0 || orderChanged || anyAdded)
            {
                // When the open photo view shows this order, the loaded count is clamped to
                // SheetTotal. For example, 40 loaded with 30 sheets left becomes 30.
                if (_photoViewOrder == o)
                {
                    int total = SheetTotal(o);
                    if (_photoLoaded > total) _photoLoaded = total;
                    _photoLoadedMap[o] = _photoLoaded;
                }
                SelectOrder(o, true);
            }
            else SelectOrder(o, false);
        }

        /// <summary>
        /// Natural-sorts pages by file name, so "img2" comes before "img10", and reports whether
        /// the order changed. It returns false without sorting if any page or path is null or
        /// empty. When it does sort, pages are always renumbered 1..n.
        /// </summary>
        private static bool SortPages(OrderInfo o)
        {
            if (o == null || o.Pages == null || o.Pages.Count < 2) return false;

            var pages = o.Pages.Where(p => p != null && !string.IsNullOrEmpty(p.FilePath)).ToList();
            if (pages.Count != o.Pages.Count) return false;

            var sorted = pages
                .OrderBy(p => Path.GetFileName(p.FilePath), NaturalNameComparer.Instance)
                .ToList();

            bool changed = false;
            for (int i = 0; i < sorted.Count; i++)
            {
                // Reference comparison stops at the first position where the sorted list differs.
                if (!ReferenceEquals(sorted[i], o.Pages[i]))
                {
                    changed = true;
                    break;
                }
            }

            if (changed)
            {
                o.Pages.Clear();
                o.Pages.AddRange(sorted);
            }

            for (int i = 0; i < o.Pages.Count; i++)
            {
                if (o.Pages[i].Index != i + 1) o.Pages[i].Index = i + 1;
            }

            return changed;
        }

        /// <summary>
        /// True only when the file sits directly in folder. Directories are compared
        /// case-insensitively with trailing slashes trimmed, so subfolders do not count. Paths that
        /// throw give false.
        /// </summary>
        private static bool PageInOrderFolder(PhotoPage p, string folder)
        {
            if (p == null || string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(p.FilePath)) return false;
            try
            {
                string dir = Path.GetDirectoryName(p.FilePath) ?? "";
                return string.Equals(dir.TrimEnd('\\', '/'), folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private void UpdateDirInfo()
        {
            // Runs at most once every 900 ms. During a scan it shows scan progress; otherwise it
            // shows order and photo totals with the time.
            if ((DateTime.Now - _lastDirInfo).TotalMilliseconds < 900) return;
            _lastDirInfo = DateTime.Now;
            if (_scanning) { lblDirInfo.Text = "正在扫描 " + _scanDone + " / " + _scanTotal + " 个订单目录…"; return; }
            int photos = 0;
            foreach (var o in _orders) photos += o.Pages.Count;
            lblDirInfo.Text = "实时：" + _orders.Count + " 个目录 / " + photos + " 张照片  ·  " + DateTime.Now.ToString("HH:mm:ss");
        }

        /// <summary>
        /// The id is the text after the first '=', with "塑封" removed, so "A=123塑封" gives "123". A
        /// name without '=' is returned whole.
        /// </summary>
        private static string ExtractId(string folderName)
        {
            int i = folderName.IndexOf('=');
            if (i < 0) return folderName;
            return folderName.Substring(i + 1).Replace("塑封", "");
        }

        private static bool IsImage(string f)
        {
            // Lowercasing makes the extension check case-insensitive.
            string e = Path.GetExtension(f).ToLower();
            return e == ".jpg" || e == ".jpeg" || e == ".png" || e == ".bmp" || e == ".gif" || e == ".tif" || e == ".tiff" || e == ".webp";
        }
    }
}
