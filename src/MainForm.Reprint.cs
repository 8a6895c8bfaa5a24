/*
 * Handles urgent "jump" reprints, reprinting of failed pages, archiving of finished orders, and
 * the folder, printer and margin settings dialogs. A jump reprint starts when
 * ShowJumpPrinterPicker returns a machine and a JumpJob for it sits in _jumpQueue while that
 * printer's name is in _jumpGate. Before each sheet, a printer's worker thread calls
 * JumpGateHolds; while the gate is held the worker waits and posts ProcessJumpQueue to the UI
 * thread. That method then runs the job through RunJumpJob, which releases the gate and wakes the
 * workers once no jobs remain for that printer. _jumpGate and _gateWaiting are shared with the
 * workers, so they are only touched under _jumpGateLock. ArchiveOrderCore moves an order's files
 * into a dated folder, and any order it cannot fully move is kept in _archivePending for
 * RetryPendingArchives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Printer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// 订单插队打印专用的选机对话框：列出可插队的机器（空闲的排在前面）。
        /// 选中的机器正在打别的订单时，当前这张相纸出完后立刻插这批，随后自动续原订单。
        /// </summary>
        private PrinterConfig ShowJumpPrinterPicker(OrderInfo o, string verb, int count)
        {
            // A null return means no jump: this happens for a null order, when no machine fits,
            // and when the dialog is cancelled.
            if (o == null)
            {
                return null;
            }

            // 尺寸兼容只看机型（尺寸族）
            string need = SizeProfiles.GetPrinterSizeKey(o.Size);
            // OrderByDescending on a bool puts machines where MachineIdleForReprint is true first,
            // and LINQ ordering is stable, so each group keeps its config order. Example: config
            // [A busy, B idle, C idle] becomes [B, C, A].
            List<PrinterConfig> choices = (_cfg.Printers ?? new List<PrinterConfig>())
                .Where(pc => pc != null && !string.IsNullOrEmpty(pc.Name) && JumpMachineUsable(pc, need))
                .OrderByDescending(pc => MachineIdleForReprint(pc, o))
                .ToList();
            // With an empty list there is nothing to choose, so the operator is told why
            // (NoPrinterReason) instead of seeing an empty dialog.
            if (choices.Count == 0)
            {
                UiMsg.Show(NoPrinterReason(o), "无法打印", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            // The order's bound printer is preselected when it survived the filter. Example:
            // choices [B, C, A] with A bound gives boundIndex = 2. If it is absent or filtered out,
            // boundIndex falls back to 0, the first idle machine. boundName is only used to tag the
            // original printer in the list.
            PrinterConfig bound = BoundPrinter(o);
            string boundName = BoundPrinterName(o);
            int boundIndex = bound != null ? choices.FindIndex(x => string.Equals(x.Name, bound.Name, StringComparison.OrdinalIgnoreCase)) : -1;
            if (boundIndex < 0)
            {
                boundIndex = 0;
            }

            // The dialog is built in code and disposed by the using block; the combo is still read
            // before disposal, after ShowDialog returns.
            using (Form dlg = new Form())
            {
                dlg.Text = string.IsNullOrEmpty(verb) ? "选择插队打印机" : (verb + "：选择插队打印机");
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(566, 218);
                dlg.BackColor = Color.White;
                dlg.Font = CardFont9;

                Label head = new Label();
                // An empty verb falls back to the default reprint wording, here and in the title.
                head.Text = "订单 " + o.Id + " 的" + (string.IsNullOrEmpty(verb) ? "重打" : verb) + "（" + count + " 张）要插队到哪台打印机？";
                head.Location = new Point(18, 16);
                head.Size = new Size(530, 26);
                head.Font = CardFont10B;
                head.ForeColor = Color.FromArgb(40, 44, 52);

                Label hint = new Label();
                hint.Text = "当前没有空闲打印机。选中的机器如果在打别的订单，会在当前这张相纸出完后立刻先出这批照片，随后自动继续原订单。";
                hint.Location = new Point(18, 46);
                hint.Size = new Size(530, 40);
                hint.ForeColor = Color.FromArgb(110, 116, 130);

                Label lblP = new Label();
                lblP.Text = "打印机";
                lblP.Location = new Point(18, 98);
                lblP.Size = new Size(52, 26);
                lblP.Font = CardFont9B;
                lblP.ForeColor = Color.FromArgb(90, 96, 108);
                lblP.TextAlign = ContentAlignment.MiddleLeft;

                ComboBox combo = new ComboBox();
                combo.Location = new Point(74, 96);
                combo.Size = new Size(300, 26);
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                combo.Font = CardFont9;
                // Combo items are added in the same order as choices, so a combo index is also a
                // choices index; refreshState and the final return depend on this.
                foreach (PrinterConfig pc in choices)
                {
                    string label = MachineLabel(pc);
                    // The printer name is added in brackets only when MachineLabel differs from
                    // it, and the bound printer gets an extra "original printer" tag.
                    combo.Items.Add(label + (string.Equals(label, pc.Name, StringComparison.Ordinal) ? "" : "（" + pc.Name + "）") +
                        (string.Equals(pc.Name, boundName, StringComparison.OrdinalIgnoreCase) ? "  · 原打印机" : ""));
                }
                // boundIndex is always a valid index here, because choices holds at least one
                // machine.
                combo.SelectedIndex = boundIndex;

                Label state = new Label();
                state.Location = new Point(18, 132);
                state.Size = new Size(530, 24);
                state.ForeColor = ColorTranslator.FromHtml("#d9480f");
                state.TextAlign = ContentAlignment.MiddleLeft;

                // Recomputes the orange status line for the currently selected machine. It is
                // called once right away so the label already has text when the dialog opens.
                Action refreshState = delegate
                {
                    PrinterConfig sel = combo.SelectedIndex >= 0 && combo.SelectedIndex < choices.Count ? choices[combo.SelectedIndex] : null;
                    state.Text = sel == null ? "" : ("这台机器当前：" + JumpPrinterStateText(sel, o) + "\u3000（会插在它当前这张相纸之后出片）");
                };
                combo.SelectedIndexChanged += delegate { refreshState(); };
                refreshState();

                Button ok = new Button();
                ok.Text = "确认插队";
                ok.DialogResult = DialogResult.OK;
                ok.Location = new Point(336, 172);
                ok.Size = new Size(96, 30);
                ok.BackColor = Blue;
                ok.ForeColor = Color.White;
                ok.FlatStyle = FlatStyle.Flat;
                ok.FlatAppearance.BorderSize = 0;

                Button cancel = new Button();
                cancel.Text = "取消";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Location = new Point(440, 172);
                cancel.Size = new Size(96, 30);
                cancel.BackColor = Color.FromArgb(240, 242, 246);
                cancel.ForeColor = Color.FromArgb(90, 96, 108);
                cancel.FlatStyle = FlatStyle.Flat;
                cancel.FlatAppearance.BorderSize = 0;

                dlg.Controls.AddRange(new Control[] { head, hint, lblP, combo, state, ok, cancel });
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                // Any result other than OK, including closing the window, abandons the jump.
                if (Shade.ShowDialog(dlg, this) != DialogResult.OK)
                {
                    return null;
                }

                // The bounds check returns null instead of throwing if no item is selected.
                return combo.SelectedIndex >= 0 && combo.SelectedIndex < choices.Count ? choices[combo.SelectedIndex] : null;
            }
        }

        // 插队选机列表里的机器名：有别名报别名，和故障提醒同一个叫法
        private string MachineLabel(PrinterConfig pc)
        {
            return PrinterAlertName(pc.Name, pc);
        }

        // 这台机器此刻能否直接接这批照片：与派单同一判定
        private bool MachineIdleForReprint(PrinterConfig pc, OrderInfo o)
        {
            return pc != null && pc.Enabled && PrinterFree(pc.Name, o);
        }

        // 选机对话框里这台机器当前的状态
        private string JumpPrinterStateText(PrinterConfig pc, OrderInfo o)
        {
            if (MachineIdleForReprint(pc, o))
            {
                return "空闲";
            }

            // 正在打的就是本订单（插到自己前面）
            if (IsBusy(pc.Name) && ReferenceEquals(PrinterOwner(pc.Name, null), o))
            {
                return "正在打印本订单";
            }

            return BoundBusyReason(pc, o);
        }

        // 可插队的机器：已启用且相纸尺寸与订单一致（同「手动打印确认」的筛选）
        private bool JumpMachineUsable(PrinterConfig pc, string sizeKey)
        {
            return pc != null && pc.Enabled && string.Equals(pc.SupportedSize, sizeKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// 有空闲机器能直接出片时返回 false，由调用方自己打。否则弹插队选机：选中的机器记一笔插队任务
        /// （占住它的门闸，当前这张相纸出完就先出这批），返回 true；取消或没有可插队的机器也返回 true，调用方不再打印。
        /// </summary>
        private bool TryEnqueueJump(OrderInfo o, List<PhotoPage> batch, bool failedMode, bool multiSelect, string verb)
        {
            if (o == null || batch == null || batch.Count == 0 || PickPrinter(o) != null)
            {
                return false;
            }

            PrinterConfig pc = ShowJumpPrinterPicker(o, verb, batch.Count);
            if (pc == null)
            {
                return true; // 取消，或没有可插队的机器（原因已提示）
            }

            _jumpQueue.Add(new JumpJob { Order = o, Batch = batch, FailedMode = failedMode, MultiSelect = multiSelect, PrinterName = pc.Name, Verb = verb });
            _jumpBusy.Add(pc.Name);
            lock (_jumpGateLock)
            {
                _jumpGate.Add(pc.Name);
            }

            PrintEngine.LogLine("插队打印：订单 [" + o.Id + "] 的" + verb + "（" + batch.Count + " 张）排到 [" + pc.Name + "]，当前这张相纸出完后先出这批。");
            lblStatus.Text = "订单 [" + o.Id + "] 的" + verb + "（" + batch.Count + " 张）已插队到 [" + MachineLabel(pc) + "]：当前这张相纸出完就先出这批。";
            RefreshPrinterCards();
            // 机器空闲时立即开打；正忙时等它的打印线程停到门闸前
            ProcessJumpQueue();
            return true;
        }

        private void ProcessJumpQueue()
        {
            // _jumpProcessing blocks re-entry while the loop below is running, and nothing is done
            // during a dispatch. The queue is kept as is, so a later call picks the jobs up.
            if (_jumpProcessing || _dispatching)
            {
                return;
            }

            if (_jumpQueue.Count == 0)
            {
                return;
            }

            // Pause and stop-all leave the jobs queued; the loop condition checks both again after
            // every job.
            if (_paused || _stoppedAll)
            {
                return;
            }

            // Calls from worker threads are sent to the UI thread, because the queue, labels and
            // cards are changed there.
            if (InvokeRequired)
            {
                PostOnUi(ProcessJumpQueue);
                return;
            }

            _jumpProcessing = true;
            try
            {
                // Each pass runs at most one job, then scans the queue again from the start.
                // Runnable jobs therefore run in queue order, and a job waiting on a busy printer
                // does not block jobs for other printers queued behind it.
                while (_jumpQueue.Count > 0 && !IsDisposed && !_stoppedAll && !_paused)
                {
                    JumpJob job = null;
                    PrinterConfig pc = null;

                    // It iterates over a snapshot because jobs are removed from _jumpQueue inside
                    // the loop.
                    foreach (JumpJob j in _jumpQueue.ToArray())
                    {
                        // 选中的机器在期间被删除或停用：取消该任务并释放门闸
                        PrinterConfig selected = PrinterByName(j.PrinterName);
                        if (selected == null || !selected.Enabled)
                        {
                            _jumpQueue.Remove(j);
                            // The gate sets are cleared under the lock because worker threads read
                            // them in JumpGateHolds.
                            lock (_jumpGateLock)
                            {
                                _jumpGate.Remove(j.PrinterName);
                                _gateWaiting.Remove(j.PrinterName);
                            }
                            // _jumpBusy for this printer is kept while another job still targets
                            // it.
                            if (!_jumpQueue.Any(x => string.Equals(x.PrinterName, j.PrinterName, StringComparison.OrdinalIgnoreCase)))
                            {
                                _jumpBusy.Remove(j.PrinterName);
                            }
                            PrintEngine.LogLine("插队打印：打印机 [" + j.PrinterName + "] 已被删除或停用，取消订单 [" + j.Order.Id + "] 的插队任务。");
                            continue;
                        }

                        // 机器正忙且工作线程还没停在门闸前：等下一轮
                        if (IsBusy(selected.Name) && !IsGateWaiting(selected.Name))
                        {
                            continue;
                        }

                        // The first job whose printer is idle, or whose worker has already stopped
                        // at the gate, is taken.
                        job = j;
                        pc = selected;
                        break;
                    }

                    // Returning here still runs the finally block, so _jumpProcessing is reset.
                    // The next attempt comes from JumpGateHolds posting this method once a worker
                    // reaches its gate.
                    if (job == null)
                    {
                        // 本轮没有可插队的机器：等下一轮再处理
                        return;
                    }

                    // The job leaves the queue before it runs, so RunJumpJob's check for more
                    // pending jobs sees only the remaining ones.
                    _jumpQueue.Remove(job);
                    RunJumpJob(job, pc);
                }
            }
            finally
            {
                _jumpProcessing = false;
            }
        }

        /// <summary>
        /// Runs one jump job on the UI thread. Its exceptions are logged and not rethrown, so
        /// ProcessJumpQueue goes on to the next job. The finally block always settles the printer's
        /// gate, whether the job printed, was cancelled or failed.
        /// </summary>
        private void RunJumpJob(JumpJob job, PrinterConfig pc)
        {
            OrderInfo o = job.Order;
            try
            {
                // 打印期间该订单可能被删除/归档：仅打印仍存在的照片，全部不存在则取消
                if (o == null || !_orders.Contains(o))
                {
                    return;
                }

                // Only pages whose file still exists are kept. Example: a batch of 5 with 2 files
                // deleted logs 2 skipped and prints the other 3.
                List<PhotoPage> alive = job.Batch.Where(p => p != null && !string.IsNullOrEmpty(p.FilePath) && File.Exists(p.FilePath)).ToList();
                if (alive.Count == 0)
                {
                    lblStatus.Text = "订单 [" + o.Id + "] 的插队任务已取消：照片文件已被删除或归档。";
                    PrintEngine.LogLine("插队打印：订单 [" + o.Id + "] 的照片文件已不存在，取消插队任务。");
                    return;
                }

                if (alive.Count != job.Batch.Count)
                {
                    PrintEngine.LogLine("插队打印：订单 [" + o.Id + "] 有 " + (job.Batch.Count - alive.Count) + " 张照片文件已不存在，本次跳过。");
                    job.Batch = alive;
                }

                // An alias, when set, is preferred over the system printer name in the status
                // text.
                string label = string.IsNullOrWhiteSpace(pc.Alias) ? pc.Name : pc.Alias;
                lblStatus.Text = "插队打印：[" + label + "] 正在出订单 [" + o.Id + "] 的" + job.Verb + "（" + job.Batch.Count + " 张）…";

                // 本订单可能就是正在这台机器上打印的那个（插到自己前面是允许的）
                bool selfJump = IsBusy(pc.Name) && ReferenceEquals(PrinterOwner(pc.Name, null), o);
                if (selfJump)
                {
                    PrintEngine.LogLine("插队打印：订单 [" + o.Id + "] 插到它自己正在打印的 [" + pc.Name + "]，当前这张相纸出完即出这批，随后原订单继续。");
                }
                // SuppressJumpGate is raised only while ExecuteReprint runs, and the finally block
                // lowers it so an exception cannot leave it raised.
                PrintEngine.SuppressJumpGate = true;
                try
                {
                    ExecuteReprint(o, job.Batch, pc, job.FailedMode, job.MultiSelect, selfJump);
                }
                finally
                {
                    PrintEngine.SuppressJumpGate = false;
                }
            }
            catch (Exception ex)
            {
                PrintEngine.LogLine("插队打印异常：订单 [" + (o == null ? "?" : o.Id) + "] " + ex.Message);
            }
            finally
            {
                // If another job targets this printer, the gate stays held so the original order's
                // worker keeps waiting and the next job can run first.
                bool morePending = _jumpQueue.Any(x => string.Equals(x.PrinterName, pc.Name, StringComparison.OrdinalIgnoreCase));
                if (!morePending)
                {
                    _jumpBusy.Remove(pc.Name);
                    lock (_jumpGateLock)
                    {
                        _jumpGate.Remove(pc.Name);
                        _gateWaiting.Remove(pc.Name);
                    }
                }

                // 刷新打印机卡片；这台机器没有待插队任务了就唤醒工作线程继续原订单
                if (!IsDisposed)
                {
                    RefreshPrinterCards();
                    // Workers are only woken when the gate has actually been released and printing
                    // is neither paused nor stopped.
                    if (!morePending && !_paused && !_stoppedAll)
                    {
                        WakeWorkers();
                    }
                }
            }
        }

        /// <summary>
        /// 在 UI 线程把这批照片立刻打到 pc 上（补打失败 / 重打 / 打印选中，插队也走这里）：只打这批，
        /// 不打分拣标签；打完记重打记录，再像 PrintOrderCore 打完一单那样收尾订单、刷新卡片。
        /// 原订单正在打印时（selfJump 或在别的机器上打），订单状态与那台机器的忙碌标记仍归它的打印线程。
        /// </summary>
        private void ExecuteReprint(OrderInfo o, List<PhotoPage> batch, PrinterConfig pc, bool failedMode, bool multiSelect, bool selfJump)
        {
            if (o == null || pc == null || batch == null || batch.Count == 0)
            {
                return;
            }

            string verb = failedMode ? "补打失败" : multiSelect ? "打印选中" : "重打";
            string label = MachineLabel(pc);
            string before = selfJump || o.Status == "打印中" ? null : o.Status;
            bool markBusy = !IsBusy(pc.Name); // 插队时机器还忙着原订单，不动它的标记
            Dictionary<PhotoPage, string> was = batch.Distinct().ToDictionary(p => p, p => p.Status);
            bool wasReprinting = _reprinting;
            _reprinting = true;
            RefreshMultiBar();
            try
            {
                if (markBusy)
                {
                    SetBusy(pc.Name, true);
                    SetPrinterProgress(pc.Name, 0, batch.Count);
                }

                if (before != null)
                {
                    o.Status = "打印中";
                }

                UpdateOrderCard(o);
                RefreshPrinterCards();
                lblStatus.Text = "[" + label + "] 正在" + verb + "：订单 [" + o.Id + "] " + batch.Count + " 张照片…";
                PrintEngine.LogLine("订单 [" + o.Id + "] " + verb + " " + batch.Count + " 张 -> [" + pc.Name + "]：" + string.Join("、", batch.Select(p => "第 " + p.Index + " 页").ToArray()));
                bool ok = PrintEngine.PrintOrder(o, pc.Name, false,
                    (done, total) =>
                    {
                        UpdateOrderCard(o);
                        UpdateOrderProgress(o);
                        if (markBusy) SetPrinterProgress(pc.Name, done, total);
                        if (_selected == o) UpdatePhotoCards();
                        Application.DoEvents();
                    },
                    _cfg.Margins,
                    st => lblStatus.Text = st,
                    () =>
                    {
                        if (_selected == o)
                        {
                            UpdatePhotoCards();
                            Application.DoEvents();
                        }
                    },
                    batch,
                    printerAlias: label,
                    autoMode: false);

                // 没出完的照片回到补打前的状态
                foreach (PhotoPage p in batch)
                {
                    if (p.Status == "正在打印") p.Status = was[p];
                }

                ReprintLogStore.Add(o, batch, label, _cfg.ListeningFolder);
                int failed = batch.Count(p => p.Status == "打印失败");
                string result = PrintEngine.NothingSent
                    ? "订单 [" + o.Id + "] 未发送：" + (string.IsNullOrWhiteSpace(PrintEngine.LastError) ? "打印机当前不可用" : PrintEngine.LastError)
                    : "[" + label + "] 订单 [" + o.Id + "] " + verb + " " + batch.Count + " 张" + (failed > 0 ? "，仍有 " + failed + " 张失败。" : "已出片。");
                PrintEngine.LogLine(result);
                if (before != null) PrintHistoryStore.AbortIfOpen(o.FolderPath, "打印异常中断");

                SettleAfterReprint(o, before, ok ? null : PrintEngine.LastError);
                lblStatus.Text = result;
            }
            finally
            {
                if (markBusy)
                {
                    SetBusy(pc.Name, false);
                    RefreshPrinterCards();
                }

                _reprinting = wasReprinting;
                RefreshMultiBar();
                if (!_dispatching && _jumpQueue.Count > 0) PostOnUi(ProcessJumpQueue);
            }
        }

        /// <summary>
        /// 补打 / 跳过之后收尾，同 PrintOrderCore 打完一单：全部打完或跳过 → 已完成并归档；暂停的仍暂停；
        /// 还有失败页 → 异常处理；异常单已没有失败页 → 回到等待，剩下没打的照片照常排队。
        /// before 为 null = 订单正由打印线程在打，状态归它管，只刷新界面。
        /// </summary>
        private void SettleAfterReprint(OrderInfo o, string before, string problem)
        {
            if (before != null)
            {
                bool cancelled = PrintEngine.IsOrderCancelled(o);
                if (AllPagesDone(o))
                {
                    o.Status = "已完成";
                    o.Problem = null;
                }
                else if (before == "已暂停" || cancelled)
                {
                    o.Status = "已暂停";
                }
                else if (o.Pages.Any(p => p.Status == "打印失败"))
                {
                    o.Status = "失败";
                    if (!string.IsNullOrWhiteSpace(problem)) o.Problem = problem;
                    else if (string.IsNullOrEmpty(o.Problem)) o.Problem = "打印失败（部分照片未成功出片）";
                }
                else if (before == "失败")
                {
                    o.Status = "就绪";
                    o.Problem = null;
                    o.LastChangedAt = DateTime.Now.AddSeconds(-31); // 立刻就能被派出去
                }
                else
                {
                    o.Status = before;
                }

                if (cancelled) PrintEngine.ClearCancelOrder(o);
                if (_orders.Contains(o))
                {
                    PrintRecordStore.RecordPages(o, _cfg.ListeningFolder);
                    if (o.Status == "已完成" && before != "已完成") ArchiveOrder(o);
                }

                if (o.Status != "已暂停") ClearPrinterReservation(o);
            }

            UpdateOrderCard(o);
            RefreshPrinterCards();
            if (_selected == o)
            {
                SelectOrder(o, false);
                UpdatePhotoCards();
            }

            RefreshReprintLogs();
            if (!_paused && !_stoppedAll) WakeWorkers();
        }

        /// <summary>
        /// 打印机工作线程每打一张前调用：这台机器的门闸被插队任务占着时返回 true，工作线程原地等待。
        /// </summary>
        private bool JumpGateHolds(string printer)
        {
            // An empty printer name never holds a worker.
            if (string.IsNullOrEmpty(printer))
            {
                return false;
            }

            // HashSet.Add returns true only the first time, so newlyWaiting is set once per stop
            // at the gate. Example: a worker polling three times while the gate is held posts
            // ProcessJumpQueue only on the first poll. Once the gate opens, the waiting mark is
            // cleared so the next stop counts as new.
            bool wait;
            bool newlyWaiting = false;
            lock (_jumpGateLock)
            {
                wait = _jumpGate.Contains(printer);
                if (wait && _gateWaiting.Add(printer))
                {
                    newlyWaiting = true;
                }
                else if (!wait)
                {
                    _gateWaiting.Remove(printer);
                }
            }

            // 工作线程刚停到门闸前：通知 UI 线程处理插队队列
            if (wait && newlyWaiting)
            {
                // The post happens outside the lock, so the UI thread is never called while
                // _jumpGateLock is held.
                PostOnUi(ProcessJumpQueue);
            }

            return wait; // 门闸仍被占着 → 工作线程不抢下一张、原地等
        }

        // 工作线程是否已停在这台机器的门闸前等待
        private bool IsGateWaiting(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // The lock is needed because _gateWaiting is written by worker threads.
            lock (_jumpGateLock)
            {
                return _gateWaiting.Contains(name);
            }
        }

        /// <summary>
        /// Returns the first configured printer whose name matches, ignoring case, or null when the
        /// name is empty or no printer list is loaded.
        /// </summary>
        private PrinterConfig PrinterByName(string name)
        {
            if (string.IsNullOrEmpty(name) || _cfg == null || _cfg.Printers == null)
            {
                return null;
            }

            return _cfg.Printers.FirstOrDefault(x => x != null && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Matching is by reference: only the same OrderInfo instance counts, not another order
        /// with the same Id.
        /// </summary>
        private bool IsJumpQueued(OrderInfo o)
        {
            if (o == null || _jumpQueue.Count == 0)
            {
                return false;
            }

            return _jumpQueue.Any(j => ReferenceEquals(j.Order, o));
        }

        /// <summary>
        /// Removes every queued jump job for this order. A printer's gate and busy mark are
        /// released only after its last remaining job is removed, so jobs from other orders still
        /// hold the gate.
        /// </summary>
        private void DropJumpJobs(OrderInfo o)
        {
            if (o == null || _jumpQueue.Count == 0)
            {
                return;
            }

            // The matches are copied to an array first because _jumpQueue is changed inside the
            // loop.
            JumpJob[] hits = _jumpQueue.Where(j => ReferenceEquals(j.Order, o)).ToArray();
            foreach (JumpJob j in hits)
            {
                _jumpQueue.Remove(j);
                if (!_jumpQueue.Any(x => string.Equals(x.PrinterName, j.PrinterName, StringComparison.OrdinalIgnoreCase)))
                {
                    lock (_jumpGateLock)
                    {
                        _jumpGate.Remove(j.PrinterName);
                        _gateWaiting.Remove(j.PrinterName);
                    }

                    _jumpBusy.Remove(j.PrinterName);
                }
            }
        }

        private void btnReprintFailed_Click(object sender, EventArgs e)
        {
            // The guards run in this order: the app lock, a reprint already running, a pending
            // dispatch, then the selection. Any of them ends the click without changes.
            if (!EnsureUnlocked())
            {
                return;
            }

            if (_reprinting)
            {
                return;
            }

            if (GuardPendingDispatch(_selected))
            {
                return;
            }

            if (_selected == null)
            {
                UiMsg.Show("请先在左侧订单列表里选择一个订单。", "补打失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The failed page with the lowest Index is passed to ReprintFailed as the starting
            // page.
            PhotoPage first = _selected.Pages
                .Where(p => p.Status == "打印失败")
                .OrderBy(p => p.Index)
                .FirstOrDefault();
            if (first == null)
            {
                UiMsg.Show("该订单没有打印失败的照片。", "补打失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ReprintFailed(_selected, first);
        }

        private void RefreshFailedButton()
        {
            if (btnReprintFailed == null)
            {
                return;
            }

            // Example: 3 failed pages give an enabled button with " 3" appended to its text; none
            // (or no selection) gives a disabled button with the plain text.
            int count = _selected == null ? 0 : _selected.Pages.Count(p => p.Status == "打印失败");
            btnReprintFailed.Enabled = count > 0;
            btnReprintFailed.Text = count > 0 ? "补打失败 " + count : "补打失败";
        }

        /// <summary>
        /// 补打失败：这单全部「打印失败」的照片按页序两两配对补打，已打印的不重打；
        /// 单张卡片上对已打印的那张点「重打」时，连同它一起重打。
        /// </summary>
        private void ReprintFailed(OrderInfo o, PhotoPage start)
        {
            if (o == null)
            {
                return;
            }

            List<PhotoPage> batch = o.Pages
                .Where(p => p.Status == "打印失败" || (ReferenceEquals(p, start) && p.Status == "打印完成"))
                .OrderBy(p => p.Index)
                .ToList();
            if (batch.Count == 0)
            {
                UiMsg.Show("该订单没有打印失败的照片。", "补打失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ReprintBatch(o, batch, true, "补打失败");
        }

        // 重打这张相纸：相纸上的照片整张重新出片
        private void ReprintSheet(OrderInfo o, List<PhotoPage> photos)
        {
            if (o == null || photos == null || photos.Count == 0)
            {
                return;
            }

            ReprintBatch(o, photos.ToList(), false, "重打");
        }

        // 补打 / 重打的共同流程（同「打印选中」）：账号检查 → 插队或直接找机器 → ExecuteReprint
        private void ReprintBatch(OrderInfo o, List<PhotoPage> batch, bool failedMode, string verb)
        {
            if (!EnsureUnlocked())
            {
                return;
            }

            if (_reprinting)
            {
                UiMsg.Show("上一笔补打还在出片，请等它打完后再点「" + verb + "」。", verb, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int printed = batch.Count(p => p.Status == "打印完成");
            if (printed > 0 && UiMsg.Show("订单 [" + o.Id + "] 将" + verb + " " + batch.Count + " 张照片，其中 " + printed + " 张已打印过，本次会重新出片。",
                    verb, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }

            if (TryEnqueueJump(o, batch, failedMode, false, verb))
            {
                return; // 已记入插队
            }

            PrinterConfig printer = PickPrinter(o);
            if (printer == null)
            {
                UiMsg.Show(NoPrinterReason(o), "无法打印", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ExecuteReprint(o, batch, printer, failedMode, false, false);
        }

        /// <summary>
        /// 跳过：这张（这张相纸上）没打成的照片标成「已跳过」，之后派单、补打失败都不再打它们；
        /// 订单没有失败页了就能收尾。点「还原订单」可撤销。
        /// </summary>
        private void SkipPhotos(OrderInfo o, SheetUnit unit)
        {
            if (o == null || unit == null)
            {
                return;
            }

            List<PhotoPage> skip = unit.Photos.Where(p => p.Status != "打印完成" && p.Status != "正在打印" && p.Status != StatusSkipped).ToList();
            if (skip.Count == 0)
            {
                return;
            }

            foreach (PhotoPage p in skip)
            {
                p.Status = StatusSkipped;
            }

            PrintEngine.LogLine("订单 [" + o.Id + "] 跳过 " + skip.Count + " 张照片：" + string.Join("、", skip.Select(p => "第 " + p.Index + " 页").ToArray()));
            // 正在打印的订单状态归打印线程，只记下页面状态
            string before = o.Status == "打印中" ? null : o.Status;
            if (before == null && _orders.Contains(o)) PrintRecordStore.RecordPages(o, _cfg.ListeningFolder);
            SettleAfterReprint(o, before, null);
            lblStatus.Text = "订单 [" + o.Id + "] 已跳过 " + skip.Count + " 张照片（" + DisplayStatus(o) + "）；点「还原订单」可恢复。";
        }

        /// <summary>
        /// 把订单照片搬进按日期分的归档目录，页面记录改指向归档位置；
        /// 原订单目录只在照片全部搬走且目录已空时才删除，有文件搬不动则保留目录与打印进度并稍后重试。
        /// </summary>
        private void ArchiveOrder(OrderInfo o)
        {
            // A first-time archive passes retry = false, which allows short waits for locked
            // files.
            ArchiveOrderCore(o, false);
        }

        /// <summary>
        /// Returns true only when every recorded and stray image was moved and the order's stored
        /// records were cleared. It returns false for a null order, when any file failed to move (a
        /// retry is then scheduled), and when an exception escapes.
        /// </summary>
        private bool ArchiveOrderCore(OrderInfo o, bool retry)
        {
            if (o == null)
            {
                return false;
            }

            try
            {
                string sourceName = null;
                if (!string.IsNullOrEmpty(o.FolderPath))
                {
                    // Trailing separators are trimmed so a path ending in a slash still yields its
                    // last folder name instead of an empty string.
                    sourceName = Path.GetFileName(o.FolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                }

                // Without a usable folder name, the order Id names the archive folder.
                if (string.IsNullOrWhiteSpace(sourceName))
                {
                    sourceName = o.Id;
                }
                else
                {
                    // 归档目录名与订单列表里显示的名字一致
                    sourceName = OrderFolders.DisplayName(o.FolderPath, o.Size, o.Id);
                }

                string root = _cfg.ResolveArchiveRoot();
                // 归档按日期分目录
                string dest = Path.Combine(Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd")), sourceName);
                Directory.CreateDirectory(dest);

                int moved = 0;
                int failed = 0;
                List<string> sample = new List<string>();
                // The budget is one total wait time shared by every file of this order through
                // ref. Each locked file can take 120 then 250 ms. Example: five locked files spend
                // 1850 ms, leaving 150; the sixth still waits both times (budget goes to -220);
                // after that, a locked file fails on its first error. Retries start at 0 and never
                // wait.
                int budget = retry ? 0 : 2000; // 首发归档允许的额外等待预算；补归档不再等待
                // Holds the page paths already handled here, so the stray-file sweep below does
                // not try them again.
                HashSet<string> recordedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (PhotoPage p in o.Pages)
                {
                    if (p == null || string.IsNullOrEmpty(p.FilePath))
                    {
                        continue;
                    }

                    string src = p.FilePath;
                    // Missing or already archived files are skipped. This makes a retry resume
                    // where the last attempt stopped, because moved pages already point into the
                    // archive.
                    if (!File.Exists(src) || IsArchivedFile(src))
                    {
                        continue;
                    }

                    recordedPaths.Add(src);
                    string target;
                    if (TryMoveToArchive(src, dest, ref budget, out target))
                    {
                        p.FilePath = target; // 页面记录指向归档位置（重名自动改尾巴）
                        moved++;
                    }
                    else
                    {
                        failed++; // 文件还留在原订单目录：页面记录不改
                        // Up to three failed file names are kept as examples for the retry log.
                        if (sample.Count < 3)
                        {
                            sample.Add(Path.GetFileName(src));
                        }
                    }
                }

                // 兜底搬走目录里页面记录之外的图片
                try
                {
                    // If the folder cannot be enumerated (for example, it no longer exists), the
                    // error is logged and archiving continues with what the page loop moved.
                    foreach (string f in Directory.GetFiles(o.FolderPath))
                    {
                        // Only images with no page record are swept; moving them updates no page.
                        if (!IsImage(f) || recordedPaths.Contains(f))
                        {
                            continue;
                        }

                        string target;
                        if (TryMoveToArchive(f, dest, ref budget, out target))
                        {
                            moved++;
                        }
                        else
                        {
                            failed++;
                            if (sample.Count < 3)
                            {
                                sample.Add(Path.GetFileName(f));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PrintEngine.LogLine("归档：枚举订单目录失败 " + o.FolderPath + " -> " + ex.Message);
                }

                // 方向纠正留下的文件：没转完的临时文件（.orient.tmp）直接删除，其余一并搬进归档
                try
                {
                    foreach (string f in Directory.GetFiles(o.FolderPath, "*.orient.*"))
                    {
                        if (f.EndsWith(".orient.tmp", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                File.Delete(f);
                                PrintEngine.LogLine("归档：清理方向纠正临时文件 " + f);
                            }
                            catch (Exception ex)
                            {
                                PrintEngine.LogLine("归档：清理临时文件失败 " + f + " -> " + ex.Message);
                            }

                            continue;
                        }

                        string target;
                        // Orientation files that fail to move do not count as failures, so they
                        // never block completion. Any that remain keep DeleteOrderFolderIfEmpty
                        // from removing the folder.
                        if (TryMoveToArchive(f, dest, ref budget, out target))
                        {
                            moved++;
                        }
                    }
                }
                catch
                {
                    // 方向纠正临时文件清理失败不影响归档结果
                }

                // On any failure the folder, print progress and stored records stay untouched, so
                // the order can still be retried or printed.
                if (failed > 0)
                {
                    ScheduleArchiveRetry(o, failed, sample, retry);
                    return false; // 没归净：不删目录
                }

                // 删除原订单目录只在目录已空时进行，绝不整目录递归删除
                DeleteOrderFolderIfEmpty(o);

                // 清理本订单在三处持久化记录里的条目，防止记录文件随订单积累膨胀
                PrintRecordStore.Remove(o, _cfg.ListeningFolder);
                ReprintLogStore.Remove(o, _cfg.ListeningFolder);
                OrderStateStore.Remove(o, _cfg.ListeningFolder);
                // Leaving _archivePending ends the retries for this order.
                _archivePending.Remove(o);
                PrintEngine.LogLine("订单 [" + o.Id + "] 已归档 " + moved + " 个文件 -> " + dest + (retry ? "（补归档）" : ""));
                return true;
            }
            catch (Exception ex)
            {
                // An exception caught here only returns false; it does not add the order to
                // _archivePending.
                PrintEngine.LogLine("归档失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 把一个文件搬进归档目录（同名则改尾巴另存）。文件被占用时在预算内短暂等待重试；
        /// 源文件或目录不存在、或重试用尽时返回 false。
        /// </summary>
        private static bool TryMoveToArchive(string src, string dest, ref int budgetMs, out string target)
        {
            // Makes at most three attempts, two of them after a wait. target is always null when
            // false is returned.
            target = null;
            int[] waits = new int[] { 120, 250 }; // 文件被占用时重试前的等待（毫秒），受 budgetMs 限制
            int attempt = 0;
            while (true)
            {
                try
                {
                    // The unique name is computed again on every attempt, because another file may
                    // take the name during a wait.
                    target = MakeUniquePath(Path.Combine(dest, Path.GetFileName(src)));
                    File.Move(src, target);
                    return true;
                }
                catch (FileNotFoundException)
                {
                    target = null;
                    return false;
                }
                catch (DirectoryNotFoundException)
                {
                    target = null;
                    return false;
                }
                catch (Exception ex)
                {
                    // Other errors, such as a file locked by another program, are retried while
                    // attempts and budget remain. Only the final error is logged.
                    if (attempt >= waits.Length || budgetMs <= 0)
                    {
                        PrintEngine.LogLine("归档文件失败: " + src + " -> " + ex.Message);
                        target = null;
                        return false;
                    }

                    Thread.Sleep(waits[attempt]);
                    budgetMs -= waits[attempt];
                }

                attempt++;
            }
        }

        /// <summary>
        /// 标记待归档并记一笔日志；RetryPendingArchives 会补归档
        /// </summary>
        private void ScheduleArchiveRetry(OrderInfo o, int failed, List<string> sample, bool retry)
        {
            // TryGetValue leaves tries at 0 for an order not yet pending, so the first failure
            // records 1.
            int tries;
            _archivePending.TryGetValue(o, out tries);
            tries++;
            _archivePending[o] = tries;
            // From 30 tries on, the log asks the operator to check for programs holding the files,
            // instead of announcing another retry.
            PrintEngine.LogLine("订单 [" + o.Id + "] 有 " + failed + " 个文件归档失败，已保留原目录与打印进度（" + (retry ? "补归档第 " : "第 ") + tries + " 次尝试" +
                (sample != null && sample.Count > 0 ? "，例：" + string.Join("、", sample.ToArray()) : "") + "）" +
                (tries >= MaxArchiveRetry ? "：已达重试上限，请检查这些文件是否被其它程序长期占用。" : "，1 秒后自动重试。"));
        }

        /// <summary>
        /// 只在目录里确实空了时才删目录；有残留就保留目录并记一笔日志。
        /// </summary>
        private void DeleteOrderFolderIfEmpty(OrderInfo o)
        {
            try
            {
                // A null order, an empty path or a folder that is already gone is a no-op.
                if (o == null || string.IsNullOrEmpty(o.FolderPath) || !Directory.Exists(o.FolderPath))
                {
                    return;
                }

                string[] entries = Directory.GetFileSystemEntries(o.FolderPath);
                if (entries.Length == 0)
                {
                    // The non-recursive delete throws if something appeared since the check; the
                    // catch below logs it and the folder stays.
                    Directory.Delete(o.FolderPath, false);
                    // The flag is set only after a successful delete.
                    o.FolderRemovedByArchive = true;
                    return;
                }

                // Up to five leftover names are listed, with a trailing marker when there are
                // more.
                PrintEngine.LogLine("订单 [" + o.Id + "] 照片已归档，但原目录里还有 " + entries.Length + " 项没搬走，目录已保留：" + string.Join("、", entries.Take(5).Select(Path.GetFileName).ToArray()) + (entries.Length > 5 ? " 等" : ""));
            }
            catch (Exception ex)
            {
                PrintEngine.LogLine("删除空订单目录失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 对待归档且已完成的订单重新执行 ArchiveOrderCore；订单已不在列表、未完成或超过重试上限时放弃。
        /// </summary>
        private void RetryPendingArchives()
        {
            // Re-runs archiving for pending orders. An order is dropped when it has left the list,
            // has gone past 30 tries, or is no longer completed.
            if (_archivePending.Count == 0)
            {
                return;
            }

            // Iterates over a copy of the keys because the loop removes entries and
            // ArchiveOrderCore can change the dictionary.
            foreach (OrderInfo o in _archivePending.Keys.ToArray())
            {
                if (o == null || !_orders.Contains(o))
                {
                    _archivePending.Remove(o);
                    continue;
                }

                int tries;
                _archivePending.TryGetValue(o, out tries);
                // Each failed attempt adds one in ScheduleArchiveRetry. The first archive plus
                // retries at tries 1 to 30 can run; once the count reaches 31 the order is
                // dropped. That is 31 attempts in all.
                if (tries > MaxArchiveRetry)
                {
                    _archivePending.Remove(o);
                    continue;
                }

                // 整单已完成才补归档
                if (o.Status != "已完成")
                {
                    _archivePending.Remove(o);
                    continue;
                }

                if (ArchiveOrderCore(o, true))
                {
                    // The logged count is the value before this successful attempt.
                    PrintEngine.LogLine("订单 [" + o.Id + "] 补归档成功（第 " + tries + " 次重试）。");
                    UpdateOrderCard(o);
                }
            }
        }

        /// <summary>
        /// Returns the path unchanged when it is free; otherwise it appends "_2", "_3" and so on.
        /// Example: photo.jpg taken gives photo_2.jpg, then photo_3.jpg. If suffixes up to 9999 are
        /// all taken, eight hex characters from a new GUID are used instead.
        /// </summary>
        private static string MakeUniquePath(string path)
        {
            if (!File.Exists(path))
            {
                return path;
            }

            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int i = 2; i < 10000; i++)
            {
                string candidate = Path.Combine(dir, name + "_" + i + ext);
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return Path.Combine(dir, name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext);
        }

        /// <summary>
        /// 重新选择监听目录：保存配置并按新目录重建订单列表与监听。
        /// </summary>
        private void btnSelectDir_Click(object sender, EventArgs e)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.Description = "选择监听目录";
                // Cancelling leaves the configuration and the current order list unchanged.
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    _cfg.ListeningFolder = fbd.SelectedPath;
                    // The config is saved before the rebuild, so the new folder is kept even if
                    // rescanning fails.
                    AppConfig.Save(_cfg);
                    ApplyListeningFolder(fbd.SelectedPath);
                }
            }
        }

        /// <summary>
        /// 把一个新的监听目录落实到整个程序：写回界面、清掉旧目录的状态（已处理目录记录 / 扫描根目录 /
        /// 订单列表与卡片 / 状态缓存 / 选中态 / 订单数），再从新目录重建监听与扫描。供「选择目录」和「存储路径」共用。
        /// </summary>
        private void ApplyListeningFolder(string path)
        {
            // Everything held for the old folder is cleared before monitoring restarts. This way
            // ScanExisting fills an empty list and no card or cached status from the old folder
            // survives.
            txtDir.Text = path ?? "";

            // 旧目录里的订单接入标记一并作废，
            // 否则改存储路径后新目录的订单可能被误判成已处理而不接入
            _processed.Clear();
            _scanRoot = null;
            // _lastDirInfo is reset to DateTime.MinValue together with the scan root.
            _lastDirInfo = DateTime.MinValue;
            // The panel's cards are disposed; the no-result label reference is dropped with them.
            ClearAndDispose(flpOrders);
            _noResultLabel = null;
            _orders.Clear();
            _orderByFolder.Clear();
            _lastDisplayStatus.Clear();
            _checkedOrders.Clear();
            _selCard = null;
            // The queue count is updated after the lists are emptied, so it reads zero until the
            // scan adds orders.
            SetQueueCount();

            // 重建监听
            StartMonitoring();

            // 新目录里已存在的订单重新扫描接入
            ScanExisting();
        }

        /// <summary>
        /// 「存储路径」设置弹窗（监听/归档/原图备份目录、历史记录、故障提醒、订单目录结构）。
        /// 监听目录或目录结构改变时与「选择目录」走同一条流程（ApplyListeningFolder）重建订单列表。
        /// </summary>
        private void btnStorage_Click(object sender, EventArgs e)
        {
            // 正在自动/手动打印或有订单处于打印中时告知弹窗
            bool changingActive = (_autoRunning || _manualRunning || _orders.Any(o => o != null && o.Status == "打印中"));
            // The dialog is told whether printing is active, so it can warn before folders change
            // under running jobs.
            using (PathSettingsForm dlg = new PathSettingsForm(_cfg, changingActive))
            {
                if (Shade.ShowDialog(dlg, this) != DialogResult.OK)
                {
                    return;
                }

                // The old root is read before _cfg is overwritten; it is needed below to tell
                // whether the listening folder changed.
                string oldRoot = AppConfig.NormalizeRoot(_cfg.ListeningFolder) ?? "";
                string oldHistory = PrintHistoryStore.CurrentFolder;
                _cfg.ListeningFolder = dlg.ListeningFolder;
                _cfg.ArchiveFolder = dlg.ArchiveFolder;
                _cfg.OriginalBackupFolder = dlg.OriginalBackupFolder;
                _cfg.HistoryFolder = dlg.HistoryFolder;
                _cfg.HistoryKeepDays = dlg.HistoryKeepDays;

                // KeepDays is set before Configure and PruneNow, so pruning uses the new retention
                // period.
                PrintHistoryStore.KeepDays = _cfg.HistoryKeepDays;
                PrintHistoryStore.Configure(_cfg.HistoryFolder, true);
                PrintHistoryStore.PruneNow(); // 按当前保留期限清理按天文件
                if (!string.IsNullOrEmpty(PrintHistoryStore.LastConfigureWarning))
                {
                    PrintEngine.LogLine("历史记录：" + PrintHistoryStore.LastConfigureWarning);
                }

                // 故障提醒（语音播报/弹窗）
                if (_cfg.Alerts == null)
                {
                    _cfg.Alerts = new AlertSettings();
                }

                _cfg.Alerts.VoiceEnabled = dlg.VoiceEnabled;
                _cfg.Alerts.PopupEnabled = dlg.PopupEnabled;

                // Whether grouping changed must be worked out before the new value is assigned.
                bool sizeFolderChanged = (_cfg.FolderGroupedBySize != dlg.GroupedBySize);
                _cfg.FolderGroupedBySize = dlg.GroupedBySize;

                // Saved once, after all dialog values, including alerts and grouping, are in _cfg.
                AppConfig.Save(_cfg);

                // 按新设置重新配置语音提醒
                SpeechAlerts.Configure(_cfg);

                if (!_cfg.Alerts.PopupEnabled)
                {
                    // 关掉弹窗提示时收起已弹出的故障弹窗
                    FaultPopup.Clear();
                }

                // 监听目录变了（或「按尺寸分组」开关被改过）就从新结构重建订单列表
                bool rootChanged = (!string.Equals(oldRoot, dlg.ListeningFolder ?? "", StringComparison.OrdinalIgnoreCase));
                if (rootChanged || sizeFolderChanged)
                {
                    ApplyListeningFolder(dlg.ListeningFolder);
                }

                // The roots are resolved after saving, so the log and status line show the paths
                // now in effect.
                string archiveRoot = _cfg.ResolveArchiveRoot();
                string originalRoot = _cfg.ResolveOriginalBackupRoot();
                string folderMode = _cfg.FolderGroupedBySize ? "按尺寸分组（监听目录\\4寸\\111111）" : "平铺（监听目录\\5寸=123456）";
                PrintEngine.LogLine("存储路径已保存：监听[" + _cfg.ListeningFolder + "] 归档[" + archiveRoot + "] 原图备份[" + originalRoot + "] 订单结构[" + folderMode + "]" + (rootChanged || sizeFolderChanged ? "（订单列表已重新扫描）" : ""));
                // The history move is reported only when the store's folder actually changed after
                // Configure.
                if (!string.Equals(oldHistory, PrintHistoryStore.CurrentFolder, StringComparison.OrdinalIgnoreCase))
                {
                    PrintEngine.LogLine("历史记录目录已改为：" + PrintHistoryStore.CurrentFolder + "（按天文件已整批复制过去，旧位置的文件不再更新）");
                }

                // A value of 0 or less is reported as keeping history forever.
                PrintEngine.LogLine("历史记录保留：" + (_cfg.HistoryKeepDays > 0 ? _cfg.HistoryKeepDays + " 天" : "永久") + "（按天分文件 printhistory-yyyy-MM-dd.xml）");
                PrintEngine.LogLine("故障提醒已保存：语音播报 " + (_cfg.Alerts.VoiceEnabled ? "开" : "关") + "，弹窗提示 " + (_cfg.Alerts.PopupEnabled ? "开" : "关") + (SpeechAlerts.NoChineseVoice ? "（系统未装中文语音包，语音实际不会出声）" : ""));

                lblStatus.Text = "设置已保存｜归档：" + archiveRoot + "｜原图备份：" + originalRoot + "｜订单结构：" + (_cfg.FolderGroupedBySize ? "按尺寸分组" : "平铺") + "｜提醒：" + (_cfg.Alerts.VoiceEnabled ? "语音开" : "语音关") + "/" + (_cfg.Alerts.PopupEnabled ? "弹窗开" : "弹窗关") + (rootChanged || sizeFolderChanged ? "｜已重新扫描" : "");
            }
        }

        private void btnConfig_Click(object sender, EventArgs e)
        {
            using (SetupForm dlg = new SetupForm())
            {
                // After OK, _cfg is saved as is; no values are read back from the dialog.
                dlg.LoadConfig(_cfg, true);
                if (Shade.ShowDialog(dlg, this) == DialogResult.OK)
                {
                    AppConfig.Save(_cfg);

                    // 按新配置重建打印机卡片并重启监听
                    BuildPrinterCards();
                    StartMonitoring();

                    // 清掉每台打印机的失联计时、卡住日志防抖与过期忙碌标记，按新配置重新判定
                    PrinterConfig[] configs = (_cfg.Printers ?? new List<PrinterConfig>()).ToArray();
                    foreach (PrinterConfig pc in configs)
                    {
                        if (pc == null || string.IsNullOrEmpty(pc.Name))
                        {
                            continue;
                        }

                        _noSnapSince.Remove(pc.Name);
                        // Stall-log entries are keyed with a "stale|" prefix plus the printer
                        // name.
                        _stallLogged.Remove("stale|" + pc.Name);
                        ClearStaleBusy(pc.Name);
                    }

                    // 立即查询一次打印机状态
                    QueryPrinterStatus();
                    // Workers are added only while auto printing runs; otherwise the existing ones
                    // are only woken.
                    if (_autoRunning)
                    {
                        // 自动打印开着时，为新启用的机器补上工作线程
                        EnsureWorkers();
                    }

                    WakeWorkers();

                    // 把各打印机最终生效的状态记入运行日志
                    foreach (PrinterConfig pc in configs)
                    {
                        if (pc != null && !string.IsNullOrEmpty(pc.Name))
                        {
                            // Each printer's enabled state, supported size (or a not-set note) and
                            // PrinterBlockReason are logged as they stand after the save.
                            PrintEngine.LogLine("设置保存后打印机 [" + pc.Name + "]：" + (pc.Enabled ? "正常" : "停用") +
                                "｜尺寸 " + (string.IsNullOrEmpty(pc.SupportedSize) ? "未设置" : pc.SupportedSize) + "｜" + PrinterBlockReason(pc.Name));
                        }
                    }
                }
            }
        }

        private void btnMargin_Click(object sender, EventArgs e)
        {
            // The dialog starts from the current margins; cancelling leaves them unchanged.
            using (MarginForm dlg = new MarginForm(_cfg.Margins))
            {
                if (Shade.ShowDialog(dlg, this) == DialogResult.OK)
                {
                    // The whole margin value is replaced with the edited copy and saved right
                    // away. The status line shows it in its text form.
                    _cfg.Margins = dlg.Edited;
                    AppConfig.Save(_cfg);
                    lblStatus.Text = "3/4寸拼版留白已保存（5/6/7/8/10寸与 A4 不留白）：" + _cfg.Margins;

                    // 刷新当前选中订单的进度显示
                    if (_selected != null)
                    {
                        UpdateOrderProgress(_selected);
                    }
                }
            }
        }
    }
}
