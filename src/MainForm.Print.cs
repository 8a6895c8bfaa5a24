/*
 * Sends ready photo orders to printers in two mutually exclusive modes: starting either mode stops
 * the other. In automatic mode, EnsureWorkers keeps one background STA thread per configured
 * printer running AutoWorkerLoop. Each loop asks the UI thread, through GetOnUi, for the next
 * fitting order from TakeNextOrderFor and prints it with RunOrderOnWorker; when there is nothing
 * to print it sleeps on _autoWake, which WakeWorkers sets. In confirm mode, idle printers go into
 * _manualWaitQueue through OfferManualNext and resumed orders go into _manualResumeQueue.
 * ProcessManualQueue then drains both queues on the UI thread, one modal dialog at a time, claims
 * the chosen printer and starts a job thread. RestoreArchivedFiles moves archived photo files back
 * into an order's folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Printer
{
    // 主界面：自动打印的并行调度（每台打印机一条 worker，某台空闲就补下一单）
    public partial class MainForm
    {
        // 还原订单：把已归档（或不在订单目录里）的照片文件搬回订单目录，返回搬回的张数
        private int RestoreArchivedFiles(OrderInfo o)
        {
            // With no order or no folder path, nothing is moved and 0 is returned.
            if (o == null || string.IsNullOrEmpty(o.FolderPath)) return 0;
            // Picks pages whose file still exists and either sits in the archive or lies outside
            // the order folder. Pages whose file is already gone are skipped silently and are not
            // counted.
            List<PhotoPage> toMove = o.Pages.Where(p => p != null && !string.IsNullOrEmpty(p.FilePath) && File.Exists(p.FilePath)
                && (IsArchivedFile(p.FilePath) || !PageInOrderFolder(p, o.FolderPath))).ToList();
            if (toMove.Count == 0) return 0;
            try
            {
                // Recreates the order folder, since archiving may have left it missing; this is a
                // no-op if it exists. If it cannot be created, the method returns 0 before any
                // file is touched.
                Directory.CreateDirectory(o.FolderPath);
            }
            catch (Exception ex)
            {
                PrintEngine.LogLine("还原订单：重建订单目录失败 " + o.FolderPath + " -> " + ex.Message);
                return 0;
            }
            int moved = 0;
            foreach (PhotoPage pg in toMove)
            {
                try
                {
                    string src = pg.FilePath;
                    // MakeUniquePath derives the target from the file's own name inside the order
                    // folder, so the move does not collide with a file already there.
                    string dst = MakeUniquePath(Path.Combine(o.FolderPath, Path.GetFileName(src)));
                    File.Move(src, dst);
                    // FilePath is updated only after the move succeeds, so the page always points
                    // at where the file really is.
                    pg.FilePath = dst;
                    moved++;
                    // Trimming uses the old path, after the file has left it. A failure on one
                    // page is logged and the loop goes on, so the count holds only real moves:
                    // three candidates with one locked file returns 2.
                    TrimEmptyArchiveDirs(src);
                }
                catch (Exception ex)
                {
                    PrintEngine.LogLine("还原订单：归档文件回迁失败 " + pg.FilePath + " -> " + ex.Message);
                }
            }
            return moved;
        }

        /// <summary>
        /// Runs the action synchronously on the UI thread and blocks a worker caller until it
        /// finishes. Disposed or invalid-operation errors, as raised while the form closes or has
        /// no handle, are swallowed; any other error is logged and ignored.
        /// </summary>
        private void RunOnUi(Action a)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired) Invoke(a);
                else a();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex)
            {
                try { PrintEngine.LogLine("界面更新异常（已忽略，不影响打印）：" + ex.GetType().Name + " - " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Returns f's value from the UI thread, or default(T) (null for orders) when the form is
        /// disposed or the call fails. AutoWorkerLoop reads that null as "no order".
        /// </summary>
        private T GetOnUi<T>(Func<T> f)
        {
            try
            {
                if (IsDisposed) return default(T);
                if (InvokeRequired) return (T)Invoke(f);
                return f();
            }
            catch (ObjectDisposedException) { return default(T); }
            catch (InvalidOperationException) { return default(T); }
            catch (Exception ex)
            {
                try { PrintEngine.LogLine("界面查询异常（已忽略）：" + ex.GetType().Name + " - " + ex.Message); } catch { }
                return default(T);
            }
        }

        /// <summary>
        /// Queues the action with BeginInvoke and returns at once. Only errors raised while posting
        /// are caught here, not errors thrown later by the action itself.
        /// </summary>
        private void PostOnUi(Action a)
        {
            try
            {
                if (!IsDisposed) BeginInvoke(a);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex)
            {
                try { PrintEngine.LogLine("界面投递异常（已忽略）：" + ex.GetType().Name + " - " + ex.Message); } catch { }
            }
        }

        // 自動打印：啟動(單單匹配) / 停止(在飛續打, 不再派新單)
        private void btnAutoPrint_Click(object sender, EventArgs e)
        {
            if (!EnsureUnlocked()) return;
            // The same button toggles: it stops a running automatic mode, otherwise it starts one.
            if (_autoRunning) { StopAutoPrint(); return; }
            StartAutoPrint();
        }

        // 按钮文字 + 颜色随状态切换
        private void SetAutoPrintButton(bool running)
        {
            try
            {
                if (IsDisposed || btnPrintAll == null || btnPrintAll.IsDisposed) return;
                btnPrintAll.Text = running ? "停止自动" : "自动打印";
                btnPrintAll.BackColor = running ? Red : Orange;
                btnPrintAll.ForeColor = Color.White;
            }
            catch (ObjectDisposedException) { }
        }

        // 互斥：手动/补打/异常重试/送监听目录 进任何流程前调用；自动或手动打印在跑时提示先关掉
        private bool GuardAutoRunning()
        {
            // False lets the caller go on. True means a notice was already shown and the caller
            // must abort; manual mode wins the wording when both flags are set.
            if (!_autoRunning && !_manualRunning) return false;
            string mode = _manualRunning ? "手动打印" : "自动打印";
            string stopBtn = _manualRunning ? "停止手动" : "停止自动";
            UiMsg.Show(mode + "正在运行，请先点「" + stopBtn + "」，再进行单独打印 / 补打操作。",
                mode + "运行中", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        private void StartAutoPrint()
        {
            if (!EnsureUnlocked()) return;
            if (_autoRunning) return;
            // Only one dispatch mode may run, so manual mode is stopped first.
            if (_manualRunning) StopManualPrint();
            if (_stoppedAll)
            {
                UiMsg.Show("当前处于「停止所有」状态，请先点「恢复全部」再启动自动打印。",
                    "无法打印", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Starting clears a global pause and puts the pause button back to its idle look.
            if (_paused)
            {
                _paused = false;
                btnPause.Text = "全局暂停";
                btnPause.BackColor = Orange;
            }
            _autoRunning = true;
            // The done and failed counters are per run.
            _autoDone = 0;
            _autoFailed = 0;
            // Engine-wide cancellation is cleared before any worker may print.
            PrintEngine.ResetCancel();
            // 自動打印只認「就緒」且非待處理的單子：清掉取消標記和預留，讓它們能立刻被派單
            foreach (OrderInfo jo in _orders.ToArray())
            {
                // Only ready, non-pending orders are touched; paused or problem orders keep their
                // cancel marks and reservations.
                if (jo.Status == "就绪" && !IsPendingOrder(jo))
                {
                    PrintEngine.ClearCancelOrder(jo);
                    ClearPrinterReservation(jo);   // 切到自动前，腾掉手动打印预留的打印机
                    // LastChangedAt is backdated by 31 seconds, the same step StartManualPrint
                    // applies.
                    jo.LastChangedAt = DateTime.Now.AddSeconds(-31);
                    UpdateOrderCard(jo);
                }
            }
            SetAutoPrintButton(true);
            lblStatus.Text = "自动打印已启动：只处理「等待中」的订单，按相纸尺寸并行分配，某台打完自动补下一单；「暂停打印」订单不会自动接单（需点卡片「开始」），「待处理」订单需点「照片打印」。";
            PrintEngine.LogLine("自动打印启动。");
            // EnsureWorkers must run first so that WakeWorkers' signal reaches existing threads.
            // Idle workers then poll at once instead of waiting out their 400 ms timeout.
            EnsureWorkers();
            WakeWorkers();
        }

        // 停止自动打印：在飛訂單繼續打完, 不再派發新單
        private void StopAutoPrint()
        {
            if (!_autoRunning) return;
            // Only the flag is cleared. A worker inside RunOrderOnWorker finishes that order and
            // leaves at its next loop check, so no new order is taken.
            _autoRunning = false;
            // 叫醒各打印机的 worker：让它们立刻察觉到运行标志变了并退出，
            // 不然得等到下一轮轮询超时才能走，结束打印的反应会很迟钝。
            try { _autoWake.Set(); } catch { }
            SetAutoPrintButton(false);
            lblStatus.Text = "自动打印已停止：正在打印的订单会照常打完，不再补派新订单。";
            PrintEngine.LogLine("自动打印停止（在飞订单继续打完）。");
        }

        // 投新訂單 / 訂單變就緒 / 某台機號空閒：叫醒各機 worker 重新聽派單貨架
        // （手動打印在跑時走手動流程）
        private void WakeWorkers()
        {
            // A locked account wakes nothing in either mode.
            if (IsAccountLocked()) return;
            if (_manualRunning)
            {
                // 通知同样投 UI。手动打印把「判断 → 唤醒 worker 开打」全放在一个
                // 投到 UI 的闭包里串行做完。若这里在监听 / 后台线程上「先排查询、再
                // 跑 ProcessManualQueue」，OfferManualNext 入队的 OfferManualNext(pc,false)
                // 会先投一次排查；随后我们的 ProcessManualQueue 再投一次，取队列时读到的
                // 仍是「待确认」状态，于是同一批弹窗连弹两次。把两步合成同一次投递即可。
                try
                {
                    RunOnUi(() =>
                    {
                        // The flags are read again because they may change between queuing this
                        // closure and running it.
                        if (!_manualRunning || _manualCancelled) return;
                        foreach (PrinterConfig pc in (_cfg.Printers ?? new List<PrinterConfig>()).ToArray())
                        {
                            if (pc != null && !string.IsNullOrEmpty(pc.Name) && PrinterOfferable(pc))
                                OfferManualNext(pc, false);
                        }
                        ProcessManualQueue();
                    });
                }
                catch (Exception ex) { PrintEngine.LogLine("手动打印唤醒异常：" + ex.Message); }
                return;
            }
            // Outside both modes there is nothing to wake.
            if (!_autoRunning) return;
            // Dead workers are replaced only when called on the UI thread. From a background
            // thread only the event is set.
            if (!InvokeRequired) EnsureWorkers();
            try { _autoWake.Set(); } catch { }
        }

        // 手动打印：确认式派单（和自动一样并行多机、换机恢复），只是首批先弹窗确认、
        // 确认后才派出去打，同样可以在弹窗里改派到上面配置过的任意打印机。
        private void btnManualPrint_Click(object sender, EventArgs e)
        {
            if (!EnsureUnlocked()) return;
            if (_manualRunning)
            {
                // Stopping here leaves orders that are already printing running.
                StopManualPrint();
                lblStatus.Text = "手动打印已停止：正在打印的订单照常打完，不再弹窗确认新订单。";
                PrintEngine.LogLine("手动打印停止。");
                return;
            }
            StartManualPrint();
        }

        // 手动按钮的显示文字 + 颜色随状态切换（仅改「手动打印 / 停止手动」主按钮）
        private void SetManualButton(bool running)
        {
            try
            {
                if (IsDisposed || btnManualPrint == null || btnManualPrint.IsDisposed) return;
                btnManualPrint.Text = running ? "停止手动" : "手动打印";
                btnManualPrint.BackColor = running ? Gray : ManualBlue;
                btnManualPrint.ForeColor = Color.White;
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Resets every manual queue and flag. It offers each offerable printer without processing,
        /// then runs ProcessManualQueue once, so dialogs appear one after another instead of
        /// re-entering per printer.
        /// </summary>
        private void StartManualPrint()
        {
            if (!EnsureUnlocked()) return;
            if (_manualRunning) return;
            if (_stoppedAll) { UiMsg.Show("当前处于「停止所有」状态，请先点「恢复全部」再启动手动打印。", "无法打印", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (_autoRunning) StopAutoPrint();
            if (_paused) { _paused = false; btnPause.Text = "全局暂停"; btnPause.BackColor = Orange; }
            _manualRunning = true;
            _manualCancelled = false;
            // A leftover open-dialog flag would make ProcessManualQueue return at once, so it is
            // cleared here.
            _manualDialogOpen = false;
            _manualWaitQueue.Clear();
            _manualOffered.Clear();
            _manualResumeQueue.Clear();
            _manualResumePrinters.Clear();
            // Clears engine cancellation before any confirmed job starts, as in automatic mode.
            PrintEngine.ResetCancel();
            // 手动只动「就绪」且非待处理的单：清掉取消标记和预留，首批弹窗才会把它们列出来
            foreach (OrderInfo jo in _orders.ToArray())
            {
                if (jo.Status == "就绪" && !IsPendingOrder(jo))
                {
                    PrintEngine.ClearCancelOrder(jo);
                    ClearPrinterReservation(jo);   // 切到手动前，腾掉自动打印预留的打印机
                    jo.LastChangedAt = DateTime.Now.AddSeconds(-31);
                    UpdateOrderCard(jo);
                }
            }
            SetManualButton(true);
            lblStatus.Text = "手动打印已启动（询问模式）：只为「等待中」的订单逐单弹窗，点「确认」才派送，弹窗里可改派到其他打印机；点「取消」则本轮不再弹窗（再点「手动打印」可继续）。「暂停打印 / 异常处理」订单点卡片 ▶ 同样先弹窗确认，「待处理」订单需点「照片打印」。";
            PrintEngine.LogLine("手动打印启动（询问模式）：首批改为弹窗确认，不再自动派单。");
            foreach (PrinterConfig pc in (_cfg.Printers ?? new List<PrinterConfig>()).ToArray())
            {
                if (pc == null || string.IsNullOrEmpty(pc.Name)) continue;
                // process=false only enqueues. On the UI thread RunOnUi runs inline, so every idle
                // printer is queued before the single processing pass below.
                if (PrinterOfferable(pc)) OfferManualNext(pc, false);
            }
            ProcessManualQueue();
        }

        /// <summary>
        /// Drops all waiting offers and resume requests, but in-flight jobs keep running.
        /// _manualCancelled is left as it is; StartManualPrint clears it.
        /// </summary>
        private void StopManualPrint()
        {
            _manualRunning = false;
            _manualWaitQueue.Clear();
            _manualOffered.Clear();
            _manualResumeQueue.Clear();
            _manualResumePrinters.Clear();
            SetManualButton(false);
        }

        /// <summary>
        /// Each confirmed job gets its own STA background thread. It is not tracked in
        /// _autoWorkers, so EnsureWorkers never counts or replaces it.
        /// </summary>
        private void LaunchManualJob(OrderInfo o, PrinterConfig pc)
        {
            Thread t = new Thread(() => RunOrderOnWorker(o, pc)) { IsBackground = true, Name = "ManualPrint:" + pc.Name };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        // 手动询问模式：把一台空闲打印机排进「询问队列」，弹窗由主线程顺序处理
        private void OfferManualNext(PrinterConfig pc, bool process = true)
        {
            // Cheap early exit; the same checks run again inside the UI closure.
            if (!_manualRunning || _manualCancelled || pc == null || string.IsNullOrEmpty(pc.Name)) return;
            try
            {
                RunOnUi(() =>
                {
                    if (!_manualRunning || _manualCancelled) return;
                    // 这台机在等「恢复确认」时，别用新订单的弹窗去抢它的位置
                    if (_manualResumePrinters.Contains(pc.Name)) return;
                    if (!_manualOffered.Add(pc.Name)) return;   // 已经排队/弹着，不重复
                    // _manualOffered and _manualWaitQueue change together, so a printer is queued
                    // at most once until ProcessManualQueue removes it from _manualOffered.
                    _manualWaitQueue.Enqueue(pc);
                    if (process) ProcessManualQueue();
                });
            }
            catch (Exception ex) { PrintEngine.LogLine("手动打印确认调度异常：" + ex.Message); }
        }

        // 手动询问模式：换机恢复的订单不直接派，改排「恢复确认」弹窗 ——
        // 用户在弹窗里点「取消」，订单就保持原状态不派送
        private void OfferManualResume(OrderInfo o, PrinterConfig pc)
        {
            // It touches lblStatus and the queues directly, so it expects to run on the UI thread.
            // It does nothing outside manual mode.
            if (!_manualRunning || o == null || pc == null) return;
            // Resumes jump ahead of earlier resumes and are never queued twice for the same order.
            if (!_manualResumeQueue.Contains(o)) _manualResumeQueue.Insert(0, o);  // 优先弹
            _manualResumePrinters.Add(pc.Name);       // 这台机留给它，新订单投不过来
            lblStatus.Text = "订单 [" + o.Id + "] 已排队，马上弹窗确认是否回到原打印机 [" + pc.Name + "] 继续打印…";
            ProcessManualQueue();
        }

        // 用户在弹窗里选了别的打印机：把订单改派过去（按弹窗里确认的那台打印机开始打印）
        private void RetargetPrinter(OrderInfo o, PrinterConfig pc)
        {
            // This only drops a different forced binding; the chosen printer is taken by the
            // ClaimOrder call that follows. Names are compared case-insensitively, and a null
            // current binding counts as different and is logged as none.
            if (o == null || pc == null) return;
            string cur = BoundPrinterName(o);
            if (!string.Equals(cur, pc.Name, StringComparison.OrdinalIgnoreCase))
            {
                o.ForcedPrinterName = null;        // 解掉原绑定，按用户选的机子重新绑定
                PrintEngine.LogLine("派送确认：订单 [" + o.Id + "] 改派到 [" + pc.Name + "]（原绑定 [" + (cur ?? "无") + "]）。");
            }
        }

        private void ProcessManualQueue()
        {
            // ShowDialog pumps messages, so OfferManualNext calls can reach here while a dialog is
            // open. These guards make such calls only enqueue, and the running loop picks up the
            // new entries once the dialog closes.
            if (_manualDialogOpen || _manualQueueBusy) return;
            // While minimized or hidden, the queues are left untouched until a later call.
            if (WindowState == FormWindowState.Minimized || !Visible) return;   // 最小化或隐藏时暂缓确认框
            _manualQueueBusy = true;
            try
            {
                // Each pass serves the resume queue first and turns to the wait queue only when no
                // resume is left.
                while (_manualRunning && !_manualCancelled)
                {
                    if (_manualResumeQueue.Count > 0)
                    {
                        // 换机恢复的订单优先确认
                        OrderInfo resumed = _manualResumeQueue[0];
                        _manualResumeQueue.RemoveAt(0);
                        // The printer reservation is dropped before the readiness check. A
                        // not-ready printer therefore loses the order from the queue, and the user
                        // must press ▶ again.
                        PrinterConfig bound = BoundPrinter(resumed);
                        string boundName = bound != null ? bound.Name : BoundPrinterName(resumed);
                        if (!string.IsNullOrEmpty(boundName)) _manualResumePrinters.Remove(boundName);
                        if (bound == null)
                        {
                            ResumeOrder(resumed);                                  // 绑定机子找不到了，交还自动重派
                        }
                        else if (!BoundPrinterReady(bound, resumed))
                        {
                            lblStatus.Text = "订单 [" + resumed.Id + "] 的原打印机 [" + bound.Name + "] 当前" + BoundBusyReason(bound, resumed) + "，暂不派送；等它恢复后再点 ▶。";
                        }
                        else
                        {
                            _manualDialogOpen = true;
                            PrinterConfig chosen;
                            try
                            {
                                chosen = ShowManualConfirm(resumed, bound, true);
                            }
                            finally { _manualDialogOpen = false; }
                            // Manual mode may be stopped while the dialog is open; then nothing is
                            // launched.
                            if (!_manualRunning) return;
                            // A collapsed dialog puts the order back at the head, reserves its
                            // printer again and leaves the loop. The queues stay as they are until
                            // the window is restored.
                            if (chosen == null && _confirmDeferred)
                            {
                                // 确认框因窗口最小化被收起：挂起这单，等窗口还原后再弹
                                _confirmDeferred = false;
                                _manualResumeQueue.Insert(0, resumed);
                                _manualResumePrinters.Add(bound.Name);
                                break;
                            }
                            // Cancelling a resume affects only this order; the loop goes on to
                            // other entries.
                            if (chosen == null)
                            {
                                // 用户点「取消」：订单保持暂停/异常，其余单和打印机继续
                                lblStatus.Text = "已取消：订单 [" + resumed.Id + "] 保持「" + DisplayStatus(resumed) + "」不派送，打印机 [" + bound.Name + "] 继续为它保留；需要时再点卡片 ▶。";
                                PrintEngine.LogLine("手动打印：用户取消了订单 [" + resumed.Id + "] 的恢复派送。");
                            }
                            else
                            {
                                RetargetPrinter(resumed, chosen);
                                // Cancellation is cleared before claiming so the resumed job is
                                // not stopped at once.
                                PrintEngine.ResetCancel();
                                // If the claim fails, nothing is launched and the order keeps its
                                // current state.
                                if (ClaimOrder(resumed, chosen))
                                {
                                    resumed.Problem = null;
                                    UpdateOrderCard(resumed);
                                    lblStatus.Text = "订单 [" + resumed.Id + "] 已确认，回到打印机 [" + chosen.Name + "] 继续打印剩余照片…";
                                    LaunchManualJob(resumed, chosen);
                                }
                            }
                        }
                        continue;
                    }

                    // The loop ends once both queues are empty.
                    if (_manualWaitQueue.Count == 0) break;
                    PrinterConfig pc = _manualWaitQueue.Dequeue();
                    try
                    {
                        // FindOrderFor runs at dialog time, so an order taken meanwhile elsewhere
                        // gives null and the printer is skipped.
                        OrderInfo head = FindOrderFor(pc);
                        if (head == null) continue;   // 后台抢走了，这台机仍空闲 — 下次来了订单再询问
                        _manualDialogOpen = true;
                        PrinterConfig started;
                        try
                        {
                            started = ShowManualConfirm(head, pc, false);
                        }
                        finally { _manualDialogOpen = false; }
                        // A stop during the dialog ends processing without launching.
                        if (!_manualRunning || _manualCancelled) return;
                        if (started == null && _confirmDeferred)
                        {
                            // 窗口最小化被收起：这台机重新排队，等窗口还原后再弹
                            _confirmDeferred = false;
                            _manualWaitQueue.Enqueue(pc);
                            break;
                        }
                        // Unlike a resume, cancelling a fresh offer ends the whole manual run.
                        // Only jobs already confirmed keep printing.
                        if (started == null)
                        {
                            // 用户取消确认：本次手动打印停止再弹窗，已确认的订单继续打
                            _manualCancelled = true;
                            StopManualPrint();
                            lblStatus.Text = "已取消本次手动打印：本轮不再弹窗、不再派单，订单保持原状态。";
                            PrintEngine.LogLine("手动打印：用户取消确认，本轮不再弹窗。");
                            return;
                        }
                        // 用户在弹窗里选的是「started」这台机（可能改派了）；它得在，
                        // 且能接下手里那张单；不能了就换它试别的打印机
                        OrderInfo order = PrinterOfferable(started) && OrderFits(head, started) ? head : FindOrderFor(started);
                        if (order == null)
                        {
                            lblStatus.Text = "打印机 [" + started.Name + "] 在确认期间变成不可用（脱机 / 有作业 / 已停用 / 被别的订单占用），订单 [" + head.Id + "] 保持等待。";
                            continue;
                        }
                        RetargetPrinter(order, started);   // 用户在弹窗里改派了打印机：按当前选的机子开打
                        // A failed claim leaves the order waiting, and the printer is removed from
                        // _manualOffered by the finally block.
                        if (!ClaimOrder(order, started))
                        {
                            lblStatus.Text = "打印机 [" + started.Name + "] 已被别的订单绑定，订单 [" + order.Id + "] 保持等待。";
                            continue;
                        }
                        LaunchManualJob(order, started);
                    }
                    finally { if (!_manualWaitQueue.Contains(pc)) _manualOffered.Remove(pc.Name); }
                }
            }
            finally { _manualQueueBusy = false; }
        }

        // 手动确认弹窗：列出本单（含剩余未打印张数）与可用打印机（同纸型），
        // 默认选中发起询问的那台（订单已绑定的那台会标出「原打印机」）。
        // resume=true 是换机恢复的确认：已出片的照片不会重打。
        private PrinterConfig ShowManualConfirm(OrderInfo o, PrinterConfig pc, bool resume, string title = null)
        {
            // Returns the printer the user confirmed, or null on cancel or when the dialog is
            // collapsed. Remaining counts pages that are neither printed nor skipped: 10 pages
            // with 6 printed and 1 skipped shows 3.
            string sizeKey = SizeProfiles.GetPrinterSizeKey(o.Size);
            int remaining = o.Pages.Count(p => p.Status != "打印完成" && p.Status != StatusSkipped);
            string boundName = BoundPrinterName(o);
            List<PrinterConfig> choices = new List<PrinterConfig>();
            // Choices are enabled printers with the exact size key. Busy printers are excluded,
            // except the one that raised the offer.
            foreach (PrinterConfig p in _cfg.Printers ?? new List<PrinterConfig>())
            {
                if (p == null || string.IsNullOrEmpty(p.Name)) continue;
                if (!string.Equals(p.SupportedSize, sizeKey, StringComparison.Ordinal) || !p.Enabled) continue;
                if (!string.Equals(p.Name, pc.Name, StringComparison.OrdinalIgnoreCase) && !PrinterAvailable(p)) continue;
                choices.Add(p);
            }
            // 兜底：发起询问的那台不在列表里时也放进去，保证用户至少有一台可选
            if (!choices.Any(x => string.Equals(x.Name, pc.Name, StringComparison.OrdinalIgnoreCase)))
                choices.Insert(0, pc);

            // The using block disposes the dialog and its controls after the result is read.
            using (Form f = new Form())
            {
                f.Text = string.IsNullOrEmpty(title) ? (resume ? "恢复打印确认" : "手动打印确认") : title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false; f.MaximizeBox = false; f.ShowInTaskbar = false;
                f.ClientSize = new Size(560, 212);
                f.BackColor = Color.White;
                f.Font = new Font("Microsoft YaHei", 9f);

                Label head = new Label { Location = new Point(18, 16), Size = new Size(524, 44), Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(40, 44, 52) };
                Label info = new Label
                {
                    Text = "相纸：" + sizeKey + "　　共 " + o.Pages.Count + " 张　　剩余 " + remaining + " 张未打印" + (resume ? "　　（已出片的不重打）" : ""),
                    Location = new Point(18, 64),
                    Size = new Size(524, 24),
                    ForeColor = Color.FromArgb(110, 116, 130)
                };

                Label lblPc = new Label { Text = "打印机", Location = new Point(18, 98), Size = new Size(52, 26), Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(90, 96, 108), TextAlign = ContentAlignment.MiddleLeft };
                ComboBox combo = new ComboBox { Location = new Point(74, 96), Size = new Size(300, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei", 9f) };
                foreach (PrinterConfig p in choices)
                {
                    string shown = string.IsNullOrWhiteSpace(p.Alias) ? p.Name : p.Alias;
                    combo.Items.Add(shown + "（" + p.Name + "）" + (string.Equals(p.Name, boundName, StringComparison.OrdinalIgnoreCase) ? "  · 原打印机" : ""));
                }
                int idx = choices.FindIndex(x => string.Equals(x.Name, pc.Name, StringComparison.OrdinalIgnoreCase));
                // Preselects the printer that raised the offer; index 0 is used only if it is
                // somehow missing.
                combo.SelectedIndex = idx < 0 ? 0 : idx;

                Label pcState = new Label { Location = new Point(384, 98), Size = new Size(158, 24), ForeColor = Color.FromArgb(150, 156, 168), TextAlign = ContentAlignment.MiddleLeft };
                // Rebuilds the heading and the binding note for the current selection. Unbound
                // orders always read as available; bound ones show either the original printer or
                // a reassignment.
                Action refreshHead = () =>
                {
                    PrinterConfig sel = combo.SelectedIndex >= 0 && combo.SelectedIndex < choices.Count ? choices[combo.SelectedIndex] : pc;
                    string shown = string.IsNullOrWhiteSpace(sel.Alias) ? sel.Name : sel.Alias;
                    head.Text = resume
                        ? "订单：" + o.Id + " 是否继续使用 " + shown + " 打印机打印剩余照片？"
                        : "订单：" + o.Id + " 是否开始使用 " + shown + " 打印机开始打印？";
                    // 未绑定时报「可用」；有绑定时区分原打印机和改派目标
                    pcState.Text = string.IsNullOrEmpty(boundName)
                        ? "可用"
                        : (string.Equals(sel.Name, boundName, StringComparison.OrdinalIgnoreCase) ? "原打印机（已绑定本单）" : "改派到这台机器");
                };
                combo.SelectedIndexChanged += (s, e) => refreshHead();
                refreshHead();

                Label lblRemark = new Label { Text = "备注", Location = new Point(18, 136), Size = new Size(52, 28), Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(200, 40, 40), TextAlign = ContentAlignment.MiddleLeft };
                // Prefilled with the order's current remark and limited to 60 characters.
                TextBox txtRemark = new TextBox { Text = o.Remark ?? "", Location = new Point(74, 136), Size = new Size(218, 28), Font = new Font("Microsoft YaHei", 10f), BorderStyle = BorderStyle.FixedSingle, MaxLength = 60 };

                Button ok = new Button { Text = "确认", DialogResult = DialogResult.OK, Location = new Point(330, 134), Size = new Size(78, 30), BackColor = ManualBlue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                ok.FlatAppearance.BorderSize = 0;
                Button no = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(416, 134), Size = new Size(78, 30), BackColor = Color.FromArgb(240, 242, 246), ForeColor = Color.FromArgb(90, 96, 108), FlatStyle = FlatStyle.Flat };
                no.FlatAppearance.BorderSize = 0;
                Label hint = new Label { Text = "备注会打印在该订单的分拣标签上（可留空）；换一台机器即派送到所选打印机。", Location = new Point(18, 180), Size = new Size(524, 22), ForeColor = Color.FromArgb(150, 156, 168) };
                f.Controls.AddRange(new Control[] { head, info, lblPc, combo, pcState, lblRemark, txtRemark, ok, no, hint });
                // Enter confirms and Esc cancels.
                f.AcceptButton = ok; f.CancelButton = no;

                // 确认框可能因窗口最小化被收起：收起时返回 null，由调用方留待窗口还原后重新询问
                _confirmDeferred = false;
                _activeConfirm = f;
                DialogResult r;
                // _activeConfirm points at this dialog only while it is shown; finally clears it
                // even if ShowDialog throws.
                try { r = Shade.ShowDialog(f, this); } finally { _activeConfirm = null; }
                // The collapsed case wins over the dialog result, so the remark is not saved and
                // the caller re-queues.
                if (_confirmDeferred)
                {
                    PrintEngine.LogLine("派送确认框因窗口最小化被收起，等窗口还原后重新询问。");
                    return null;
                }
                if (r != DialogResult.OK) return null;
                string remark = (txtRemark.Text ?? "").Trim();
                // The remark is saved only on OK. A blank or whitespace entry clears it to null
                // before the order state is recorded.
                o.Remark = remark.Length == 0 ? null : remark;
                OrderStateStore.Record(o, _cfg.ListeningFolder, IsPending(o));
                return combo.SelectedIndex >= 0 && combo.SelectedIndex < choices.Count ? choices[combo.SelectedIndex] : pc;
            }
        }

        // 自动打印：清掉已退出的 worker，给每台尚无 worker 的打印机起一条
        private void EnsureWorkers()
        {
            // Holding _autoLock, it removes entries whose thread has exited, then starts a thread
            // for every named printer that has none. Printers added to the config after start get
            // a worker on the next call.
            if (!_autoRunning) return;
            PrinterConfig[] printers = (_cfg.Printers ?? new List<PrinterConfig>()).ToArray();
            lock (_autoLock)
            {
                foreach (string dead in _autoWorkers.Where(kv => kv.Value == null || !kv.Value.IsAlive).Select(kv => kv.Key).ToArray())
                    _autoWorkers.Remove(dead);
                foreach (PrinterConfig p in printers)
                {
                    if (p == null || string.IsNullOrEmpty(p.Name) || _autoWorkers.ContainsKey(p.Name)) continue;
                    Thread t = new Thread(() => AutoWorkerLoop(p)) { IsBackground = true, Name = "AutoPrint:" + p.Name };
                    t.SetApartmentState(ApartmentState.STA);
                    _autoWorkers[p.Name] = t;
                    t.Start();
                }
            }
        }

        // 每台打印机一条 worker：自动打印运行期间不断取下一单来打，没单就等唤醒
        private void AutoWorkerLoop(PrinterConfig pc)
        {
            // A null config or empty name ends the worker at once.
            string printerName = pc == null ? null : pc.Name;
            if (string.IsNullOrEmpty(printerName)) return;
            PrintEngine.LogLine("自动打印 worker 启动 -> [" + printerName + "]（" + pc.SupportedSize + "）");
            while (_autoRunning)
            {
                try
                {
                    if (IsDisposed) break;
                    PrinterConfig cur = null;
                    bool removed = false;
                    // The printer is looked up by name each round on the UI thread, so config
                    // edits are seen. If the name is no longer configured, the worker ends for
                    // good.
                    OrderInfo next = GetOnUi(() =>
                    {
                        cur = FindPrinterConfig(printerName);
                        if (cur == null)
                        {
                            removed = true;
                            return null;
                        }
                        return TakeNextOrderFor(cur);
                    });
                    if (removed)
                    {
                        PrintEngine.LogLine("自动打印 worker 退出 -> [" + printerName + "]（该打印机已从配置里移除）");
                        return;
                    }
                    if (next == null)
                    {
                        // With no order, it waits up to 400 ms for a wake signal. It then resets
                        // the event, so the next wait blocks again until another Set.
                        _autoWake.WaitOne(400);
                        try { _autoWake.Reset(); } catch { }
                        continue;
                    }
                    // Printing blocks this thread, so each printer's worker handles one order at a
                    // time. The fresh config is preferred over the one captured at start.
                    RunOrderOnWorker(next, cur ?? pc);
                }
                catch (Exception ex)
                {
                    // An error does not end the worker; it backs off up to 400 ms and tries again
                    // while the mode is running.
                    PrintEngine.LogLine("自动打印 worker [" + printerName + "] 异常：" + ex.Message);
                    _autoWake.WaitOne(400);
                    try { _autoWake.Reset(); } catch { }
                }
            }
            // Reached only after _autoRunning turns false and the current order, if any, has
            // finished.
            PrintEngine.LogLine("自动打印 worker 退出 -> [" + printerName + "]");
        }

        private PrinterConfig FindPrinterConfig(string name)
        {
            if (string.IsNullOrEmpty(name) || _cfg == null || _cfg.Printers == null) return null;
            // Names are compared case-insensitively and the first match wins.
            return _cfg.Printers.FirstOrDefault(x => x != null && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private bool PrinterAvailable(PrinterConfig pc)
        {
            // Requires an enabled printer with a name and a paper size that PrinterFree reports
            // free of any order.
            return pc != null && pc.Enabled && !string.IsNullOrEmpty(pc.SupportedSize) && !string.IsNullOrEmpty(pc.Name) && PrinterFree(pc.Name, null);
        }

        // 可以向这台机发起询问：空闲，或占着它的那单已就绪且正好能在它上面打
        private bool PrinterOfferable(PrinterConfig pc)
        {
            if (pc == null || !pc.Enabled || string.IsNullOrEmpty(pc.Name)) return false;
            // A printer held by an order can still be offered if that owner is ready, fits it and
            // BoundPrinterReady accepts it.
            if (PrinterAvailable(pc)) return true;
            OrderInfo owner = PrinterOwner(pc.Name, null);
            return owner != null && owner.Status == "就绪" && OrderFits(owner, pc) && BoundPrinterReady(pc, owner);
        }

        private bool OrderFits(OrderInfo x, PrinterConfig pc)
        {
            // The order must be ready, have pages, match the printer's size key exactly, and be
            // neither pending nor jump-queued.
            if (x != null && pc != null && x.Status == "就绪" && x.Pages != null && x.Pages.Count > 0
                && string.Equals(SizeProfiles.GetPrinterSizeKey(x.Size), pc.SupportedSize, StringComparison.Ordinal)
                && !IsPendingOrder(x) && !IsJumpQueued(x))
            {
                // An order forced onto another printer never fits. With no forced printer, or the
                // same one compared case-insensitively, BindAllows decides.
                if (string.IsNullOrEmpty(x.ForcedPrinterName) || string.Equals(x.ForcedPrinterName, pc.Name, StringComparison.OrdinalIgnoreCase))
                    return BindAllows(x, pc);
            }
            return false;
        }
    }
}
