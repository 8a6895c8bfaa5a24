/*
 * Sends photo orders to printers matched by paper size. It runs the order either synchronously on
 * the UI thread, on a background STA thread, or through worker threads when auto or manual mode is
 * on. Paused or failed orders return to their bound printer: ForcedPrinterName, else PrinterName.
 * An order with no binding gets a free printer of its size, chosen in turn from a shared
 * round-robin cursor. DispatchOrders, PrintOrder and ResumeOrder coordinate through the flags
 * _dispatching, _uiSyncPrinting, _autoRunning and _manualRunning. Requests that arrive while a
 * dispatch pass runs are parked in _resumeOrders and replayed when the pass ends. NoPrinterReason
 * and BoundBusyReason turn each refusal into a message for staff.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Speech.Synthesis;
using System.Speech.AudioFormat;
using System.Management;
using System.Media;

namespace Printer
{
public partial class MainForm : Form
{

    // ===== 绑定打印机 / 换机（软件内换机，只动 UI 管理的活动订单） =====

    /// <summary>把一个之前停下来的订单（暂停/失败）挂回打印队列。
    /// - 绑定了原打印机的订单回原打印机继续；
    /// - 没绑定的订单直接回「就绪」，由派单路径分配空闲机器。</summary>
    private void ResumeOrder(OrderInfo o)
    {
        // Any one of these guards silently leaves the order as it is: a null order, a locked UI,
        // an order still waiting on another dispatch, or an order that is already printing or
        // finished.
        if (o == null) return;
        if (!EnsureUnlocked()) return;
        if (GuardPendingDispatch(o)) return;
        if (o.Status == "打印中" || o.Status == "已完成") return;

        // Only a paused or failed order whose binding is still valid takes the bound-printer path.
        // A bound order in any other status, such as 就绪, falls through and is reset to 就绪 like an
        // unbound one.
        bool wasPausedOrFailed = o.Status == "已暂停" || o.Status == "失败";
        PrinterConfig boundPc = BoundPrinter(o);
        if (boundPc != null && wasPausedOrFailed)
        {
            // 绑了打印机就回原机
            if (_paused || _stoppedAll)
            {
                // Under a global pause this branch only updates the status text and returns; the
                // order's status and reservation are not touched here.
                lblStatus.Text = "订单 [" + o.Id + "] 已排队，将回到原打印机 [" + boundPc.Name + "] 继续；请先点顶部「继续打印」解除全局暂停。";
                return;
            }
            if (!BoundPrinterReady(boundPc, o))
            {
                string why = BoundBusyReason(boundPc, o);
                lblStatus.Text = "订单 [" + o.Id + "] 的原打印机 [" + boundPc.Name + "] 当前" + why + "，暂不派送，等它恢复 / 空出来后点 ▶ 继续；如需换机请点「更换打印机」。";
                return;
            }
            // Inside a DispatchOrders pass the order is parked in _resumeOrders. The pass's
            // finally block calls ResumeOrder again for it once _dispatching is false.
            if (_dispatching)
            {
                _resumeOrders.Add(o);
                return;
            }
            // Removing it here keeps a later replay of _resumeOrders from resuming the same order
            // a second time.
            _resumeOrders.Remove(o);
            if (IsDisposed) return;                    // 主窗口正在/已经关闭 → 不再挂队列
            // The order's own printer reservation and its per-order cancel mark are dropped before
            // restarting. Otherwise the previous pause would still be attached to the new run.
            ClearPrinterReservation(o);
            PrintEngine.ClearCancelOrder(o);
            // In manual mode nothing is started directly; staff are offered the resume on the
            // bound printer and must confirm it.
            if (_manualRunning)
            {
                OfferManualResume(o, boundPc);
                return;
            }
            else if (!TryResumeOnBoundPrinter(o, boundPc))
            {
                // 绑定打印机暂时没空出来 → 继续保留队列中，绝不换别的机器顶上
                string why = BoundBusyReason(boundPc, o);
                lblStatus.Text = "订单 [" + o.Id + "] 的原打印机 [" + boundPc.Name + "] 当前" + why + "，等它恢复 / 空出来后自动继续；如需换机请点详情区「更换打印机」。";
                return;
            }
            // The problem text is cleared only after the bound printer really took the order. On
            // the busy path above it is kept so the card still shows why it stopped, and so is the
            // reason a synchronous reprint that failed again has just set.
            if (o.Status != "失败") o.Problem = null;
            return;
        }

        // ---- 没绑定打印机的订单：直接当成就绪，让派单路径分配空闲机 ----
        o.Problem = null;
        o.Status = "就绪";
        o.LastChangedAt = DateTime.Now.AddSeconds(-31);   // 立刻就能被派出去（不必等满 30 秒）
        ClearPrinterReservation(o);
        PrintEngine.ClearCancelOrder(o);
        UpdateOrderCard(o);
        // In auto mode the worker threads pick the order from the queue; waking them avoids
        // waiting for their next poll.
        if (_autoRunning)
        {
            WakeWorkers();
            lblStatus.Text = "订单 [" + o.Id + "] 已放回自动打印队列，等待同尺寸的空闲打印机。";
            return;
        }
        if (_manualRunning)
        {
            lblStatus.Text = "订单 [" + o.Id + "] 已放回队列；手动打印模式下，有打印机空闲时会弹窗确认。";
            WakeWorkers();                             // 顺手唤醒一下，有空闲同尺寸机就即刻出弹窗
            return;
        }
        // Same deferral as the bound path: a running dispatch pass replays this call from its
        // finally block.
        if (_dispatching)
        {
            _resumeOrders.Add(o);
            return;
        }
        _resumeOrders.Remove(o);
        if (IsDisposed) return;
        try
        {
            // The print is posted rather than run inline, so it starts after the current UI
            // handler returns. The status and pause flags are checked again because they may
            // change before the posted action runs. If the form's handle is gone, BeginInvoke
            // throws and the order simply stays 就绪.
            BeginInvoke(new Action(() =>
            {
                if (o.Status != "就绪" || _paused || _stoppedAll) return;
                PrintEngine.ResetCancel();
                PrintOrder(o, false);
            }));
        }
        catch { }
    }

    /// <summary>绑定打印机当前不可用的原因（脱机 / 报错 / 忙碌 / 绑定给别的订单 / 异常订单占用 / 保留给暂停订单）。</summary>
    private string BoundBusyReason(PrinterConfig pc, OrderInfo o)
    {
        if (pc == null) return "不可用";
        // Offline and hardware-error states are not consulted in test mode. A hardware error is
        // also ignored for printers listed in _ignoreHwError, matching BoundPrinterReady.
        if (!PrintEngine.TestMode)
        {
            if (IsOffline(pc.Name)) return "脱机";
            if (!string.IsNullOrEmpty(LiveError(pc.Name)) && !_ignoreHwError.Contains(pc.Name))
                return "报「" + LiveError(pc.Name) + "」";
        }
        if (IsBusy(pc.Name)) return "正在打印其他订单";
        OrderInfo owner = PrinterOwner(pc.Name, o);
        if (owner != null) return "已被订单 [" + owner.Id + "] 绑定（" + DisplayStatus(owner) + "）";
        if (IsPrinterHeldByProblem(pc.Name, o)) return "被其他异常订单占用";
        // This is the fallback once every other cause is ruled out, so it assumes
        // IsPrinterReserved is what failed BoundPrinterReady.
        return "被其他暂停订单保留";
    }

    private bool TryResumeOnBoundPrinter(OrderInfo o, PrinterConfig pc)
    {
        // Returns false without touching the order when the printer is not ready. ResumeOrder then
        // leaves the order queued rather than moving it to another machine.
        if (pc == null || !BoundPrinterReady(pc, o)) return false;
        PrintEngine.ResetCancel();
        PrintEngine.ClearCancelOrder(o);
        // With worker modes active, the order is claimed first and then run on its own STA
        // background thread. If ClaimOrder fails, nothing is started and the caller reports the
        // printer as busy.
        if (_autoRunning || _manualRunning)
        {
            if (!ClaimOrder(o, pc)) return false;
            lblStatus.Text = "订单 [" + o.Id + "] 已回到原打印机 [" + pc.Name + "] 继续打印剩余照片…";
            PrintEngine.LogLine("订单 [" + o.Id + "] 恢复：直接回到原打印机 [" + pc.Name + "] 续打（不重新分配、不等队列清空）。");
            Thread worker = new Thread(() => RunOrderOnWorker(o, pc))
            {
                IsBackground = true,
                Name = "ResumePrint:" + pc.Name
            };
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            return true;
        }
        lblStatus.Text = "订单 [" + o.Id + "] 已回到原打印机 [" + pc.Name + "] 继续打印剩余照片…";
        PrintEngine.LogLine("订单 [" + o.Id + "] 恢复：直接回到原打印机 [" + pc.Name + "] 续打。");
        // Without worker modes, the order is printed through PrintOrder with the printer passed
        // explicitly, so PrintOrderCore will not re-pick it.
        PrintOrder(o, false, pc);
        return true;
    }

    // ===== 队列调度（自动打印） =====
    //
    // 原则：全局暂停/个别暂停期间不往打印机派任何作业；同尺寸负载均衡（不是一台恒定 10 台打一）；
    // 每台打印机同一时刻只跑 1 个订单（IsBusy/SetBusy 兜底，订单卡片已显示「打印中」的不重复派单）。

    private void DispatchOrders(bool manual)
    {
        // Worker modes schedule on their own, and only one pass may run at a time. A manual pass
        // (manual == true) still runs during a global pause.
        if (_autoRunning || _manualRunning) return;
        if (_dispatching) return;
        if (!manual && (_paused || _stoppedAll)) return;

        _dispatching = true;
        PrintEngine.ResetCancel();
        // The label-failure count is reset only for manual passes, because only they show the
        // end-of-pass summary; PrintOrderCore increments it while _dispatching is set.
        if (manual) _labelFailures = 0;

        int notPrinted = 0;
        int failed = 0;
        try
        {
            // The ready list is rebuilt on every iteration because each PrintOrder call changes
            // order statuses.
            while (true)
            {
                if (!manual && (_paused || _stoppedAll)) break;
                if (PrintEngine.IsCancelRequested()) break;

                List<OrderInfo> ready = _orders
                    .Where(x => x.Status == "就绪" && !IsPendingOrder(x) && !IsJumpQueued(x))
                    .ToList();
                if (ready.Count == 0) break;

                OrderInfo next = null;
                PrinterConfig nextPrinter = null;
                // The first ready order that can get a printer wins. An order of a size with no
                // free printer therefore does not block orders of other sizes behind it.
                foreach (OrderInfo candidate in ready)
                {
                    PrinterConfig pc = PickPrinter(candidate);
                    if (pc != null)
                    {
                        next = candidate;
                        nextPrinter = pc;
                        break;
                    }
                }
                if (next == null)
                {
                    // No ready order could be placed, so all of them are reported as not printed.
                    notPrinted = ready.Count;
                    break;
                }

                string before = next.Status;
                PrintOrder(next, false, nextPrinter);
                if (next.Status == "失败") failed++;
                // An unchanged status means PrintOrder did not act on the order. Looping again
                // would pick the same pair forever, so the pass stops and counts what is still
                // ready.
                if (next.Status == before)
                {
                    notPrinted = _orders.Count(x => x.Status == "就绪" && !IsPendingOrder(x));
                    break;
                }
            }
        }
        finally
        {
            // The flag must be cleared before the replay below. Otherwise ResumeOrder would see a
            // pass still running and park each order in _resumeOrders again.
            _dispatching = false;
            if (_resumeOrders.Count > 0)
            {
                // A snapshot is iterated because ResumeOrder adds to and removes from
                // _resumeOrders while it runs.
                List<OrderInfo> pending = _resumeOrders.ToList();
                _resumeOrders.Clear();
                foreach (OrderInfo r in pending) ResumeOrder(r);
            }
            if (_jumpQueue.Count > 0) PostOnUi(ProcessJumpQueue);
        }

        // Automatic passes end silently; only a manual pass summarises unprinted orders, failed
        // orders and label failures in one alert.
        if (!manual) return;
        if (notPrinted > 0 || failed > 0 || _labelFailures > 0)
        {
            string msg = "";
            if (notPrinted > 0)
            {
                msg += "还有 " + notPrinted + " 个订单未打印：没有对应尺寸的空闲打印机。\n脱机、已停用、缺纸/卡纸、正在打印、队列里还有任务（含外部程序派送的），以及被「单独暂停」订单保留的打印机都不会被分配；请在「设置打印机」中检查尺寸与接单状态，或点暂停订单卡片上的「开始」恢复并释放打印机。";
            }
            if (failed > 0)
            {
                if (msg.Length > 0) msg += "\n\n";
                msg += "本轮有 " + failed + " 个订单存在打印失败的照片（重试 3 次后仍失败，已跳过继续打后面的）。\n点击订单详情里的「重打」或「补打失败」可把全部失败页自动配对补打；失败照片不归档，已成功照片不会重复打印。";
            }
            if (_labelFailures > 0)
            {
                if (msg.Length > 0) msg += "\n\n";
                msg += "本轮有 " + _labelFailures + " 个订单的分拣标签打印失败（照片仍已打印），请按订单号人工分拣，避免混单。";
            }
            ShowAlert(msg, "打印结果汇总", MessageBoxIcon.Information);
        }
    }

    /// <summary>订单绑定的打印机名（换机后以 ForcedPrinterName 为准；没换机时就是订单本来的 PrinterName）。</summary>
    private string BoundPrinterName(OrderInfo o)
    {
        if (o == null) return null;
        // A printer chosen through the change-printer action overrides the printer the order last
        // ran on.
        if (!string.IsNullOrEmpty(o.ForcedPrinterName)) return o.ForcedPrinterName;
        return o.PrinterName;
    }

    /// <summary>订单绑定的打印机配置（按当前订单尺寸找；没绑 / 找不到 / 停用 / 尺寸不符返回 null，这种订单就走自动分配）。</summary>
    private PrinterConfig BoundPrinter(OrderInfo o)
    {
        string name = BoundPrinterName(o);
        if (string.IsNullOrEmpty(name) || _cfg == null || _cfg.Printers == null) return null;
        // The printer name is matched case-insensitively, but the paper size key must match
        // exactly. For example, a bound printer whose SupportedSize differs from the key for
        // o.Size yields null, and the order is then treated as unbound.
        string sizeKey = SizeProfiles.GetPrinterSizeKey(o.Size);
        PrinterConfig pc = _cfg.Printers.FirstOrDefault(x => x != null && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (pc == null || !pc.Enabled || !string.Equals(pc.SupportedSize, sizeKey, StringComparison.Ordinal)) return null;
        return pc;
    }

    /// <summary>该候选打印机是否被这张订单绑定允许接手：
    /// 1) 没绑定，或绑定的机器已不存在 / 停用 / 尺寸变了 → 谁都能接；
    /// 2) 绑定的就是它 → 允许；
    /// 3) 绑定了别的机器 → 不允许（绝不偷走）。</summary>
    private bool BindAllows(OrderInfo o, PrinterConfig pc)
    {
        if (o == null || pc == null) return false;
        string bound = BoundPrinterName(o);
        if (string.IsNullOrEmpty(bound)) return true;
        if (string.Equals(bound, pc.Name, StringComparison.OrdinalIgnoreCase)) return true;
        // A binding to a different printer that no longer qualifies (missing, disabled or wrong
        // size) no longer holds the order back.
        return BoundPrinter(o) == null;
    }

    /// <summary>绑定打印机是否可以接手这张订单：
    /// 脱机 / 忙碌 / 硬件异常 / 被别的暂停订单保留 / 被异常处理订单占用 / 绑给别的订单 都算不可用。</summary>
    private bool BoundPrinterReady(PrinterConfig pc, OrderInfo o)
    {
        if (pc == null || o == null) return false;
        // Test mode checks only the scheduling state: busy, reserved, owned and held by a problem
        // order. It skips the offline and hardware-error checks.
        if (PrintEngine.TestMode)
        {
            return !IsBusy(pc.Name) && !IsPrinterReserved(pc.Name, o) && PrinterOwner(pc.Name, o) == null && !IsPrinterHeldByProblem(pc.Name, o);
        }
        if (IsOffline(pc.Name) || IsBusy(pc.Name) || IsPrinterReserved(pc.Name, o)) return false;
        if (PrinterOwner(pc.Name, o) != null) return false;
        if (IsPrinterHeldByProblem(pc.Name, o)) return false;
        // A live hardware error blocks the printer unless staff chose to ignore errors for it
        // through _ignoreHwError.
        if (!string.IsNullOrEmpty(LiveError(pc.Name)) && !_ignoreHwError.Contains(pc.Name)) return false;
        return true;
    }

    /// <summary>给一张状态是「就绪」的订单挑一台空闲的打印机：
    /// · 已绑定打印机 → 必须回绑定机；绑定机不可用 → 返回 null（绝不偷偷分给别的机器）。
    /// · 没绑定的订单 → 在当前尺寸命中的、启用且空闲的几台里轮询；找不到返回 null（保持“就绪”，下次再试）。</summary>
    private PrinterConfig PickPrinter(OrderInfo o)
    {
        List<PrinterConfig> printers = _cfg.Printers;
        if (printers == null || printers.Count == 0) return null;
        string sizeKey = SizeProfiles.GetPrinterSizeKey(o.Size);
        PrinterConfig bound = BoundPrinter(o);
        if (bound != null)
        {
            // A bound order never falls through to the round-robin loop, even when its printer is
            // unavailable.
            return BoundPrinterReady(bound, o) ? bound : null;
        }
        int count = printers.Count;
        for (int i = 0; i < count; i++)
        {
            // The scan starts at the shared cursor and wraps around. For example, with 3 printers
            // and _rrCursor = 1, the order checked is 1, 2, 0; if printer 2 is chosen, the cursor
            // becomes 0.
            int idx = (_rrCursor + i) % count;
            PrinterConfig pc = printers[idx];
            if (pc != null && pc.Enabled && string.Equals(pc.SupportedSize, sizeKey, StringComparison.Ordinal)
                && BindAllows(o, pc) && PrinterFree(pc.Name, o))
            {
                // The cursor moves only on success, to just after the chosen printer, so
                // successive orders of one size spread across the matching printers.
                _rrCursor = (idx + 1) % count;
                return pc;
            }
        }
        return null;
    }

    /// <summary>给手动模式用：这张就绪订单下一台合适的打印机（null = 现在没有空闲机）。
    /// 不看自动模式的轮询；只看可用性、尺寸匹配和打印机是否空闲。</summary>
    private PrinterConfig FirstManualCandidate(OrderInfo o)
    {
        List<PrinterConfig> printers = _cfg == null ? null : _cfg.Printers;
        if (printers == null || o == null) return null;
        string sizeKey = SizeProfiles.GetPrinterSizeKey(o.Size);
        // This always scans from the first configured printer and ignores _rrCursor. Ownership,
        // reservation and problem holds are checked here explicitly, alongside PrinterFree.
        foreach (PrinterConfig pc in printers)
        {
            if (pc != null && pc.Enabled && !string.IsNullOrEmpty(pc.Name)
                && string.Equals(pc.SupportedSize, sizeKey, StringComparison.Ordinal)
                && PrinterOwner(pc.Name, o) == null && !IsPrinterReserved(pc.Name, o)
                && !IsPrinterHeldByProblem(pc.Name, o) && PrinterFree(pc.Name, o))
            {
                return pc;
            }
        }
        return null;
    }

    /// <summary>队列里有订单但挑不出打印机时的原因。
    /// 绑定打印机不可用也会在这里说明原因 —— 绝不因此把订单默默换到别的机器。</summary>
    private string NoPrinterReason(OrderInfo o)
    {
        string need = SizeProfiles.GetPrinterSizeKey(o.Size);
        // When the order's size is its own paper key, the message shows the size alone. Otherwise
        // it also names the paper key the photos print on.
        string sizeText = string.Equals(need, o.Size, StringComparison.Ordinal) ? o.Size : o.Size + " 照片（使用 " + need + " 相纸）";
        List<PrinterConfig> matching = _cfg.Printers
            .Where(x => x != null && x.Enabled && string.Equals(x.SupportedSize, need, StringComparison.Ordinal))
            .ToList();

        PrinterConfig bound = BoundPrinter(o);
        // A bound order is explained only by its bound printer's state, with the same priority as
        // the checks elsewhere. The remaining checks describe unbound orders.
        if (bound != null)
        {
            OrderInfo owner = PrinterOwner(bound.Name, o);
            string state = !PrintEngine.TestMode && IsOffline(bound.Name) ? "脱机"
                : IsBusy(bound.Name) ? "正在打印其他订单"
                : owner != null ? "已绑定订单 [" + owner.Id + "]（" + DisplayStatus(owner) + "）"
                : IsPrinterReserved(bound.Name, o) ? "被其他暂停订单保留"
                : "当前不可用";
            return "订单 [" + o.Id + "] 绑定在原打印机 [" + bound.Name + "] 上，它" + state + "。\n按设定不会自动换到别的机器，等它恢复 / 空出来后会自动继续打印；\n如果确实要换一台打印，请点详情区「更换打印机」重新指定（只有手动更换才会绑定新机器）。";
        }

        if (matching.Count == 0)
        {
            string tail = string.Equals(need, o.Size, StringComparison.Ordinal) ? "。" : "（「支持尺寸」只按相纸配置，没有 " + o.Size + " 选项）。";
            return "没有支持 " + sizeText + " 的打印机。请在「设置打印机」中把某台打印机的「支持尺寸」设为 " + need + tail;
        }

        List<PrinterConfig> held = matching.Where(x => IsPrinterHeldByProblem(x.Name, o)).ToList();
        // Each blanket reason applies only when every matching printer shares it; mixed causes
        // fall through to the later, more general messages.
        if (held.Count > 0 && held.Count == matching.Count)
        {
            return "支持 " + sizeText + " 的打印机都保留给了「异常处理」的订单（如 [" + held[0].Name + "]）。\n这些订单需要人工确认后回到原打印机继续打印，没处理完之前不会把机器分给等待中的订单。\n请先点异常订单卡片 ▶ 继续 / 补打，或用「更换打印机」把它换到别的机器。";
        }

        if (!PrintEngine.TestMode && matching.All(x => IsOffline(x.Name)))
        {
            return "支持 " + sizeText + " 的打印机当前全部脱机，请检查电源/网络；状态每 2 秒自动刷新，恢复后会自动续打。";
        }

        // Test mode never reports hardware errors, so this case cannot trigger there.
        List<PrinterConfig> erroring = PrintEngine.TestMode
            ? new List<PrinterConfig>()
            : matching.Where(x => !string.IsNullOrEmpty(LiveError(x.Name))).ToList();
        if (erroring.Count > 0 && erroring.Count == matching.Count)
        {
            return "支持 " + sizeText + " 的打印机报硬件异常：" + erroring[0].Name + " → " + LiveError(erroring[0].Name) + "。\n为避免任务堆积，处理完（加纸 / 清除卡纸 / 关门）后软件会自动恢复派单。";
        }

        if (!PrintEngine.TestMode && matching.All(x => SnapshotJobCount(x.Name) > 0))
        {
            return "支持 " + sizeText + " 的打印机队列里还有未完成的作业（正在出纸 / 外部程序派送的任务 / 缺纸 / 卡纸 / 脱机）。\n为避免任务堆积，队列清空之前不会再派新任务；队列为 0 后会自动续打。";
        }

        int owned = matching.Count(x => PrinterOwner(x.Name, o) != null);
        if (owned == matching.Count)
        {
            return "支持 " + sizeText + " 的打印机都已经被别的订单绑定（一台打印机同时只服务一个订单）。\n被绑定的订单可能还在打印 / 暂停 / 异常处理 / 还有照片没打完，它没处理完之前不会把机器分给别的订单。\n请等它打完，或还原 / 删除那个订单释放打印机；也可以用「更换打印机」把订单换到别的机器。";
        }
        // Some matching printers are owned by other orders and the rest failed for other reasons,
        // so the message names only the owned count.
        if (owned > 0)
        {
            return "支持 " + sizeText + " 的打印机中有 " + owned + " 台已被别的订单绑定，其余打印机都在忙碌、脱机或已停用；请等这些订单打完，或把停用的打印机切回「正常」。";
        }
        return "支持 " + sizeText + " 的打印机都在忙碌或已停用；停用的打印机不会自动恢复接单，请在打印机卡片上把「停用」点回「正常」，或等其它忙碌的机器打完。";
    }

    private static bool LabelAlreadyPrinted(OrderInfo o)
    {
        if (o == null) return false;
        if (o.LabelPrinted) return true;
        if (o.Pages != null)
        {
            // Any page that was already started, finished, failed or skipped means an earlier run
            // got past the label stage. A resumed order therefore does not print a second label.
            return o.Pages.Any(p => p != null && (p.Status == "打印完成" || p.Status == "打印失败" || p.Status == "正在打印" || p.Status == StatusSkipped));
        }
        return false;
    }

    // 订单进度落盘：同一订单 3 秒内只写一次，避免逐张写盘
    private void SaveProgressThrottled(OrderInfo o)
    {
        // Orders already removed from the list are not written back.
        if (o == null || !_orders.Contains(o)) return;
        DateTime last;
        // Throttling is per order object. For example, if an order was saved at t=0, a progress
        // call at t=2s returns early, and one at t=3.5s writes and restarts the window.
        if (_progressSavedAt.TryGetValue(o, out last) && (DateTime.Now - last).TotalSeconds < 3) return;
        _progressSavedAt[o] = DateTime.Now;
        PrintRecordStore.RecordPages(o, _cfg.ListeningFolder);
    }

    private bool PrintOrder(OrderInfo o, bool showDialog, PrinterConfig assigned = null)
    {
        // In worker modes the UI never prints directly; auto mode just nudges the workers to look
        // at the queue.
        if (_autoRunning || _manualRunning)
        {
            if (_autoRunning) WakeWorkers();
            return false;
        }
        // PrintOrderCore pumps messages through Application.DoEvents, so a click can re-enter here
        // while one order prints synchronously. Such a re-entry is sent to a background thread,
        // except inside a dispatch pass, which prints its orders one after another.
        if (_uiSyncPrinting && !_dispatching)
        {
            return StartOrderInBackground(o, showDialog, assigned);
        }
        bool wasSyncPrinting = _uiSyncPrinting;
        try
        {
            _uiSyncPrinting = true;
            PrintEngine.LogLine("订单 [" + (o == null ? "?" : o.Id) + "] 在 UI 线程同步打印开始（此后再点其它订单会自动转后台线程，各打各的、互不阻塞）。");
            return PrintOrderCore(o, showDialog, assigned);
        }
        finally
        {
            _uiSyncPrinting = wasSyncPrinting;
            try
            {
                // Alerts queued during the synchronous print are shown once it ends. If the form
                // is already gone, posting is skipped.
                BeginInvoke(new Action(FlushPendingAlerts));
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
    }

    private bool StartOrderInBackground(OrderInfo o, bool showDialog, PrinterConfig assigned)
    {
        if (o == null || IsDisposed) return false;
        // This guards against a second click on an order that is already printing.
        if (o.Status == "打印中")
        {
            lblStatus.Text = "订单 [" + o.Id + "] 正在打印中，已忽略重复的「开始」点击。";
            PrintEngine.LogLine("订单 [" + o.Id + "] 已经是「打印中」，忽略重复的启动请求（不重复提交）。");
            return false;
        }
        // An assigned printer that fails any availability check is replaced by a fresh pick. The
        // switch is logged only when a different printer came back.
        PrinterConfig printer = assigned ?? PickPrinter(o);
        if (printer != null)
        {
            string sizeKey = SizeProfiles.GetPrinterSizeKey(o.Size);
            if (!printer.Enabled || !string.Equals(printer.SupportedSize, sizeKey, StringComparison.Ordinal)
                || (!PrintEngine.TestMode && IsOffline(printer.Name))
                || IsBusy(printer.Name) || IsPrinterReserved(printer.Name, o)
                || PrinterOwner(printer.Name, o) != null || IsPrinterHeldByProblem(printer.Name, o))
            {
                PrinterConfig requested = printer;
                printer = PickPrinter(o);
                if (printer != null && !ReferenceEquals(printer, requested))
                {
                    PrintEngine.LogLine("订单 [" + o.Id + "] 指定的打印机 [" + requested.Name + "] 此刻不可用（" + BoundBusyReason(requested, o) + "），本次改派 [" + printer.Name + "]。");
                }
            }
        }
        if (printer == null)
        {
            UpdateOrderCard(o);
            ShowAlert(NoPrinterReason(o), "无法打印", MessageBoxIcon.Warning);
            return false;
        }
        // ClaimOrder must succeed before the thread starts; on failure nothing is printed and
        // false is returned.
        if (!ClaimOrder(o, printer)) return false;
        // showDialog is not honoured on this path; the order prints straight to the chosen
        // printer.
        if (showDialog)
        {
            PrintEngine.LogLine("订单 [" + o.Id + "] 本次带打印对话框的请求改为后台直接打印到 [" + printer.Name + "]（避免在 UI 线程弹窗把正在打印的订单卡住）。");
        }
        lblStatus.Text = "订单 [" + o.Id + "] 已转入后台线程，用 [" + printer.Name + "] 并行打印（不再影响其他正在打印的订单）。";
        PrintEngine.LogLine("订单 [" + o.Id + "] 检测到已有一单在 UI 线程同步打印，本单改由后台线程 [" + printer.Name + "] 打印（各单并行、互不阻塞）。");
        Thread worker = new Thread(() => RunOrderOnWorker(o, printer))
        {
            IsBackground = true,
            Name = "ManualOrder:" + printer.Name
        };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        return true;
    }

    private bool PrintOrderCore(OrderInfo o, bool showDialog, PrinterConfig assigned)
    {
        // An explicitly assigned printer is kept even when it is marked busy, while every other
        // check still applies. A printer this method picks itself must also be idle.
        bool hasAssigned = assigned != null;
        PrinterConfig printer = hasAssigned ? assigned : PickPrinter(o);
        string sizeKey = SizeProfiles.GetPrinterSizeKey(o.Size);
        if (printer != null)
        {
            if (!printer.Enabled || !string.Equals(printer.SupportedSize, sizeKey, StringComparison.Ordinal)
                || (!PrintEngine.TestMode && IsOffline(printer.Name))
                || IsPrinterReserved(printer.Name, o) || PrinterOwner(printer.Name, o) != null
                || IsPrinterHeldByProblem(printer.Name, o) || (IsBusy(printer.Name) && !hasAssigned))
            {
                printer = PickPrinter(o);
            }
        }
        if (printer == null)
        {
            // A failure with an assigned printer is left to the caller to report, such as the
            // summary at the end of a dispatch pass.
            if (!hasAssigned)
            {
                UpdateOrderCard(o);
                ShowAlert(NoPrinterReason(o), "无法打印", MessageBoxIcon.Warning);
            }
            return false;
        }

        if (!string.IsNullOrEmpty(o.ForcedPrinterName))
        {
            if (string.Equals(printer.Name, o.ForcedPrinterName, StringComparison.OrdinalIgnoreCase))
            {
                // The forced name is cleared once the order lands on that printer; from then on
                // the binding rests on PrinterName, which is set below.
                o.ForcedPrinterName = null;
            }
            else
            {
                lblStatus.Text = "订单 [" + o.Id + "] 指定的打印机 [" + o.ForcedPrinterName + "] 暂不可用（可能已停用 / 脱机 / 忙碌），本次自动改用 [" + printer.Name + "]；可再次点「更换打印机」重新指定。";
            }
        }

        // From here on, every return path calls SetBusy(printer.Name, false), so the printer is
        // not left marked busy.
        SetBusy(printer.Name, true);
        o.PrinterName = printer.Name;
        o.Status = "打印中";
        UpdateOrderCard(o);
        RefreshPrinterCards();
        SetPrinterProgress(printer.Name, 0, o.Pages.Count);

        string labelWarning = null;
        if (_cfg.PrintOrderLabel && !LabelAlreadyPrinted(o))
        {
            string alias = string.IsNullOrWhiteSpace(printer.Alias) ? printer.Name : printer.Alias;
            lblStatus.Text = "正在打印分拣标签 [" + o.Id + "] …";
            // Pumping messages lets the status text repaint before the label call blocks.
            Application.DoEvents();
            PrintEngine.LabelOutcome outcome = PrintEngine.PrintLabelAuto(o, printer.Name, alias, _cfg.LabelPrinterName, _cfg.LabelWidthMm, _cfg.LabelHeightMm, 90000, 15000);
            if (outcome == PrintEngine.LabelOutcome.Printed)
            {
                o.LabelPrinted = true;
            }
            else if (outcome == PrintEngine.LabelOutcome.Skipped)
            {
                lblStatus.Text = "订单 [" + o.Id + "] 本次未出分拣标签（标签机全忙），照片继续打印。";
                PrintEngine.LogLine(lblStatus.Text);
            }
            else if (outcome == PrintEngine.LabelOutcome.Aborted)
            {
                bool orderCancelled = PrintEngine.IsOrderCancelled(o);
                // An abort during the label stage leaves the photos unsent. The order becomes 已暂停
                // if it was cancelled itself or a global pause is on, and 就绪 otherwise. The
                // printer is reserved only when the order itself was cancelled.
                o.Status = orderCancelled || _paused || _stoppedAll ? "已暂停" : "就绪";
                if (orderCancelled) PrintEngine.ClearCancelOrder(o);
                o.Problem = null;
                if (orderCancelled && o.Status == "已暂停") ReservePrinter(printer.Name, o);
                SetBusy(printer.Name, false);
                UpdateOrderCard(o);
                RefreshPrinterCards();
                if (_selected == o) SelectOrder(o, false);
                lblStatus.Text = "订单 [" + o.Id + "] 已在分拣标签阶段暂停，照片未打印。";
                return false;
            }
            else
            {
                labelWarning = "⚠ 分拣标签打印失败（已重试 3 次），请人工分拣订单 " + o.Id;
                lblStatus.Text = labelWarning;
                PrintEngine.LogLine(labelWarning);
                // During a dispatch pass, label failures are only counted and reported in its
                // summary instead of one alert each.
                if (_dispatching) _labelFailures++;
                // With LabelRequired set, the order fails before any photo is sent, so unlabelled
                // prints cannot mix with other orders.
                if (_cfg.LabelRequired)
                {
                    o.Status = "失败";
                    o.Problem = "分拣标签打印失败：" + (string.IsNullOrWhiteSpace(PrintEngine.LastError) ? "已重试 3 次仍失败" : PrintEngine.LastError);
                    SetBusy(printer.Name, false);
                    UpdateOrderCard(o);
                    RefreshPrinterCards();
                    if (_selected == o) SelectOrder(o, false);
                    if (!_dispatching)
                    {
                        ShowAlert(labelWarning + "\r\n\r\n已按「标签必须成功」设置中止本单，照片未打印。", "分拣标签失败", MessageBoxIcon.Warning);
                    }
                    return false;
                }
            }
        }

        string summaryText = null;
        // The progress callback runs for each page. It refreshes cards, saves progress under the
        // 3-second throttle, and pumps messages, which is what lets PrintOrder be re-entered.
        bool ok = PrintEngine.PrintOrder(o, printer.Name, showDialog,
            (done, total) =>
            {
                UpdateOrderCard(o);
                UpdateOrderProgress(o);
                SetPrinterProgress(printer.Name, done, total);
                if (_selected == o) UpdatePhotoCards();
                SaveProgressThrottled(o);
                Application.DoEvents();
            },
            _cfg.Margins,
            s =>
            {
                summaryText = s;
                lblStatus.Text = s;
            },
            () =>
            {
                if (_selected == o)
                {
                    UpdatePhotoCards();
                    Application.DoEvents();
                }
            },
            null,
            string.IsNullOrWhiteSpace(printer.Alias) ? printer.Name : printer.Alias,
            true);

        // Pages still marked 正在打印 after the run are reset to 就绪, so a later resume sends them
        // again.
        foreach (PhotoPage page in o.Pages)
        {
            if (page.Status == "正在打印") page.Status = "就绪";
        }
        o.Problem = null;

        // The cancel mark is read before it is cleared below. The status is then decided in
        // priority order: aborted, then full success, then nothing sent, then failed.
        bool cancelled = PrintEngine.IsOrderCancelled(o);
        if (PrintEngine.WasAborted)
        {
            o.Status = cancelled || _paused || _stoppedAll ? "已暂停" : "就绪";
        }
        else if (ok)
        {
            o.Status = "已完成";
        }
        else if (PrintEngine.NothingSent)
        {
            // NothingSent returns the order to the queue as 就绪 rather than marking it failed, and
            // explains the cause only in the status line.
            o.Status = "就绪";
            o.Problem = null;
            lblStatus.Text = "订单 [" + o.Id + "] 未发送：" + (string.IsNullOrWhiteSpace(PrintEngine.LastError) ? "打印机当前不可用" : PrintEngine.LastError);
        }
        else
        {
            o.Status = "失败";
            o.Problem = string.IsNullOrWhiteSpace(PrintEngine.LastError) ? "打印失败（部分照片未成功出片）" : PrintEngine.LastError;
        }
        if (cancelled) PrintEngine.ClearCancelOrder(o);

        // Page results are recorded before archiving. Only a complete, non-aborted run of an order
        // still in the list is archived.
        if (_orders.Contains(o)) PrintRecordStore.RecordPages(o, _cfg.ListeningFolder);
        PrintHistoryStore.AbortIfOpen(o.FolderPath, "打印异常中断");
        if (ok && !PrintEngine.WasAborted && _orders.Contains(o)) ArchiveOrder(o);

        // The printer stays reserved only for an order that was paused by its own cancel. Any
        // non-paused outcome releases the order's reservation.
        if (cancelled && o.Status == "已暂停")
        {
            ReservePrinter(printer.Name, o);
        }
        else if (o.Status != "已暂停")
        {
            ClearPrinterReservation(o);
        }
        SetBusy(printer.Name, false);
        UpdateOrderCard(o);
        RefreshPrinterCards();
        if (_selected == o) SelectOrder(o, false);

        if (cancelled && o.Status == "已暂停")
        {
            lblStatus.Text = "订单 [" + o.Id + "] 已暂停，打印机 [" + printer.Name + "] 已保留给本单，恢复前不接其他订单；点卡片「开始」继续打印剩余照片。";
        }
        // A failure alert is shown only outside a dispatch pass, only when a summary exists, and
        // only when the run was neither cancelled nor aborted.
        if (!ok && !string.IsNullOrEmpty(summaryText) && !_dispatching && summaryText.IndexOf("取消") < 0 && !PrintEngine.WasAborted)
        {
            ShowAlert((labelWarning == null ? "" : labelWarning + "\r\n\r\n")
                + (o.Status == "失败" ? "打印中途失败：本单已停止，后面的照片没有再发送给打印机。\r\n\r\n" : "")
                + summaryText
                + "\r\n\r\n失败照片在订单详情里会盖「打印失败」蒙层：点「重打」（或右侧「补打失败」）会把全部失败页自动两两配对补打，已成功的照片不会重复打印；补打成功、剩下没打的照片会照常排队打印。确实打不出来的那张（文件损坏 / 格式打不开），点卡片上的「跳过」就不再打它，订单可以直接收尾。",
                "打印结果", MessageBoxIcon.Warning);
        }
        if (ok && !string.IsNullOrEmpty(labelWarning) && !_dispatching)
        {
            ShowAlert(labelWarning + "\r\n\r\n照片已按订单继续打印，请务必按订单号人工分拣，避免混单。", "分拣标签失败", MessageBoxIcon.Warning);
        }
        // Success frees a printer, so the workers are woken to fill it unless a pause is on.
        // Jump-queue orders wait until no dispatch pass is running.
        if (ok && !_dispatching && !_paused && !_stoppedAll) WakeWorkers();
        if (!_dispatching && _jumpQueue.Count > 0) PostOnUi(ProcessJumpQueue);
        return ok;
    }

}
}
