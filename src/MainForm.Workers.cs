/*
 * Hands waiting orders to printers and prints each one on a background thread. TakeNextOrderFor
 * picks an order with FindOrderFor and then claims it with ClaimOrder, which marks the order and
 * its printer busy. RunOrderOnWorker guards RunOrderOnWorkerCore, which prints the sorting label
 * and then the photos, and sends progress to the UI thread. That worker then queues
 * FinishAutoOrder on the UI thread, which sets the final status, records and archives the order,
 * reserves or frees the printer and updates the counters. These methods share _orders, the printer
 * busy flags and the run flags _autoRunning, _manualRunning, _paused and _stoppedAll.
 * A run that a newer run of the same order has replaced (▶ after a forced reset) queues no
 * FinishAutoOrder: the wrap-up belongs to that newer run.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Printer
{
    /// <summary>
    /// 主界面（部分）：自动/手动打印的派单、打印线程与收尾。
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Search order: first an order already bound to this printer, unless the printer is in
        /// _jumpBusy; then an order forced onto it; then any order that fits. A bound order that is
        /// ready is returned without checking PrinterAvailable.
        /// </summary>
        private OrderInfo FindOrderFor(PrinterConfig pc)
        {
            // Because && binds tighter than ||, this returns null when neither mode is running, or
            // when printing is paused, stopped or being cancelled.
            if (!_autoRunning && !_manualRunning || _paused || _stoppedAll || PrintEngine.IsCancelRequested()) return null;
            // 此打印机「已绑定」中间停下的订单（暂停等）
            var o = _jumpBusy.Contains(pc.Name)
                ? null
                : _orders.FirstOrDefault(x => !string.IsNullOrEmpty(BoundPrinterName(x))
                                              && string.Equals(BoundPrinterName(x), pc.Name, StringComparison.OrdinalIgnoreCase)
                                              && OrderFits(x, pc));
            // A bound order that is not ready does not block the printer. The search goes on to
            // the checks below.
            if (o != null && BoundPrinterReady(pc, o)) return o;
            if (!PrinterAvailable(pc)) return null; // 该打印机不可用时不再分单
            // 否则：手工分配给该台打印机的订单（ForcedPrinterName）优先，其次按尺寸匹配
            return _orders.FirstOrDefault(x => !string.IsNullOrEmpty(x.ForcedPrinterName)
                                               && string.Equals(x.ForcedPrinterName, pc.Name, StringComparison.OrdinalIgnoreCase)
                                               && OrderFits(x, pc))
                ?? _orders.FirstOrDefault(x => OrderFits(x, pc));
        }

        /// <summary>
        /// Returns null when nothing fits or when ClaimOrder refuses. A refused order keeps its old
        /// status and stays in the queue.
        /// </summary>
        private OrderInfo TakeNextOrderFor(PrinterConfig pc)
        {
            var o = FindOrderFor(pc);
            if (o == null) return null;
            return ClaimOrder(o, pc) ? o : null;
        }

        // 把订单挂到指定打印机上，并刷新界面。
        // 先查一下「这台打印机现在归不归别的订单」，避免两单往一台打印机上挂。
        // 返回 true = 可以挂上（状态已经改成「打印中」）；false = 这台打印机归别的订单了，
        // 本单保持原状态继续排队。
        private bool ClaimOrder(OrderInfo o, PrinterConfig pc)
        {
            // Any non-null holder blocks the claim, so the order is left untouched.
            var holder = PrinterOwner(pc.Name, o);
            if (holder != null)
            {
                PrintEngine.LogLine("派单取消：打印机 [" + pc.Name + "] 已绑定订单 [" + holder.Id + "]（" + DisplayStatus(holder) + "），不再分给订单 [" + o.Id + "]。");
                return false;
            }
            o.Status = "打印中";
            o.PrinterName = pc.Name; // 现在给这台打印机用（分拣/绑定），打完才归档
            o.Problem = null; // 派上活就清掉残留的异常说明
            // This busy flag is cleared only in FinishAutoOrder or in the fallback handler of
            // RunOrderOnWorker.
            SetBusy(pc.Name, true);
            UpdateOrderCard(o);
            RefreshPrinterCards();
            return true;
        }

        // ---- 自动打印 ----
        // 打印线程的最外层兜底：后台线程上任何未抓住的异常都会直接终止整个进程（=闪退）。
        // 这里把异常接住写进日志，然后在 UI 线程解除「打印中」，方便继续排队。
        private void RunOrderOnWorker(OrderInfo o, PrinterConfig pc)
        {
            try { RunOrderOnWorkerCore(o, pc); }
            catch (Exception ex)
            {
                // Each cleanup step has its own try, so a failure in logging or in resetting pages
                // does not skip freeing the printer.
                try { PrintEngine.LogLine("订单 [" + (o == null ? "?" : o.Id) + "] 打印线程异常（已兜底，未导致闪退）：" + ex.GetType().Name + " - " + ex.Message); } catch { }
                try
                {
                    // Pages left at "正在打印" go back to "就绪" so they can be sent again later.
                    if (o != null && o.Pages != null)
                        foreach (var page in o.Pages)
                            if (page != null && page.Status == "正在打印") page.Status = "就绪";
                }
                catch { }
                try
                {
                    if (pc != null)
                    {
                        // The name is copied before the lambda, so the UI callback does not read
                        // pc again.
                        var pn = pc.Name;
                        RunOnUi(() =>
                        {
                            SetBusy(pn, false);
                            PrintEngine.ClearPhase(pn);
                            if (o != null)
                            {
                                // Only an order still marked "打印中" is reset, so a status set
                                // elsewhere is kept.
                                if (o.Status == "打印中") o.Status = "就绪";
                                UpdateOrderCard(o);
                            }
                            RefreshPrinterCards();
                        });
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// 后台工人线程：排完分拣标签 → 排照片 → 出片。不碰任何 UI 控件。
        /// 界面更新一律经 PostOnUi 转发到 UI 线程（只做轻量刷新）；收尾统一在
        /// RunOnUi(FinishAutoOrder) 里做。多台打印机可各自起一个本方法并行。
        /// </summary>
        private void RunOrderOnWorkerCore(OrderInfo o, PrinterConfig pc)
        {
            var printer = pc.Name;
            // Messages show the alias when one is set; otherwise they show the printer name.
            var label = string.IsNullOrWhiteSpace(pc.Alias) ? printer : pc.Alias;
            bool ok = false, aborted = false, nothingSent = false, replaced = false;
            string err = null;

            PostOnUi(() =>
            {
                SetPrinterProgress(printer, 0, o.Pages.Count);
                lblStatus.Text = "[" + printer + "] 开始打印订单 [" + o.Id + "]（" + o.Pages.Count + " 张）";
            });
            PrintEngine.LogLine("打印：[" + printer + "] 接单 [" + o.Id + "]（" + SizeProfiles.GetPrinterSizeKey(o.Size) + " 相纸，共 " + o.Pages.Count + " 张）");

            try
            {
                // A label already printed is not printed again when the order comes back to a
                // printer.
                if (_cfg.PrintOrderLabel && !LabelAlreadyPrinted(o))
                {
                    var outcome = PrintEngine.PrintLabelAuto(o, printer, label, _cfg.LabelPrinterName,
                        _cfg.LabelWidthMm, _cfg.LabelHeightMm, 90000, 15000);
                    // Only Printed, Aborted and a required label Failed change the flow. A failed label
                    // that is not required, or a busy label printer, still lets the photos print.
                    if (outcome == PrintEngine.LabelOutcome.Printed)
                        o.LabelPrinted = true; // 归档时会写进打印记录
                    else if (outcome == PrintEngine.LabelOutcome.Aborted)
                    {
                        aborted = true;
                        PrintEngine.LogLine("订单 [" + o.Id + "] 在分拣标签阶段被暂停，照片未打印。");
                    }
                    else if (outcome == PrintEngine.LabelOutcome.Failed)
                    {
                        PrintEngine.LogLine("订单 [" + o.Id + "] 分拣标签打印失败，请人工分拣。");
                        // 分拣标签设为必需时，失败即作为出片异常上报，不把整单判成「已完成」。
                        if (_cfg.LabelRequired)
                            err = "分拣标签打印失败：" + (string.IsNullOrWhiteSpace(PrintEngine.LastError) ? "已重试 3 次仍失败" : PrintEngine.LastError);
                    }
                    else
                        PrintEngine.LogLine("订单 [" + o.Id + "] 本次未出分拣标签（标签机全忙），照片继续打印。");
                }

                // Photos are sent only when the label step did not pause the order and did not set
                // an error.
                if (!aborted && err == null)
                {
                    ok = PrintEngine.PrintOrder(o, printer, false,
                        (done, total) => PostOnUi(() =>
                        {
                            UpdateOrderCard(o);
                            UpdateOrderProgress(o); // 订单进度（轻量）
                            SetPrinterProgress(printer, done, total); // 打印机进度条
                            if (ReferenceEquals(_selected, o)) UpdatePhotoCards(); // 轻量刷新网格状态（蒙层）
                            SaveProgressThrottled(o); // 进度落盘留档（节流）
                        }),
                        _cfg.Margins,
                        s => PostOnUi(() => lblStatus.Text = s),
                        () => PostOnUi(() =>
                        {
                            if (ReferenceEquals(_selected, o)) UpdatePhotoCards();
                        }),
                        null,
                        printerAlias: label,
                        autoMode: true);
                    // These are read straight after PrintOrder returns, before the next order
                    // starts on this thread.
                    aborted = PrintEngine.WasAborted; // 暂停：只停这单，其它订单/打印机照常
                    nothingSent = PrintEngine.NothingSent; // 队列忙，一张都没发 → 不是异常
                    replaced = PrintEngine.WasReplaced;    // ▶ 已为这单开了新的一趟：状态、照片、忙碌与预留都归那一趟收尾
                    // A pause or an earlier label error is not overwritten by LastError, so a
                    // pause is never reported as a print failure.
                    if (!ok && !aborted && err == null) err = PrintEngine.LastError;
                }
            }
            catch (Exception ex)
            {
                // ok stays false here, so FinishAutoOrder reports a failure unless the order was
                // aborted or nothing was sent.
                err = ex.Message;
                PrintEngine.LogLine("订单 [" + o.Id + "] 自动打印异常：" + ex.Message);
            }

            bool pausedOrder = PrintEngine.IsOrderCancelled(o); // 在清标记之前采样
            // 上面 PostOnUi 的若干刷新/落盘已入 UI 队列——这次收尾一定排在它们之后
            if (replaced) PrintEngine.LogLine("订单 [" + o.Id + "] 已由续打的一趟接手，本趟不收尾。");
            else RunOnUi(() => FinishAutoOrder(o, pc, ok, aborted, pausedOrder, err, nothingSent));
            // 手动循环中：交给下一单；否则唤醒后台工人
            if (_manualRunning) OfferManualNext(pc, true);
            else WakeWorkers();
        }

        /// <summary>
        /// 打印线程的收尾与界面更新（UI 线程）：订单状态、归档、打印机预留与跳关续打。
        /// </summary>
        private void FinishAutoOrder(OrderInfo o, PrinterConfig pc, bool ok, bool aborted, bool pausedOrder, string err, bool nothingSent = false)
        {
            // Pages still marked as printing are reset before the status is chosen, whatever the
            // outcome.
            foreach (var p in o.Pages)
                if (p.Status == "正在打印") p.Status = "就绪";
            o.Problem = null;
            // Example: aborted is true, but the order was not cancelled and there is no global
            // pause or stop. The order returns to "就绪" and can be picked up again. If any of those
            // three is true, it becomes "已暂停".
            if (aborted) o.Status = pausedOrder || _paused || _stoppedAll ? "已暂停" : "就绪"; // 暂停：回到待打印（不归档）
            else if (ok) o.Status = "已完成";
            else if (nothingSent)
            {
                // 打印机队列一直没空闲，这单一张都没发——保持等待状态，不标异常、不归档
                o.Status = "就绪";
                PrintEngine.LogLine("订单 [" + o.Id + "] 未发送（打印机队列未空闲），保持等待状态，不标异常。");
            }
            else
            {
                o.Status = "失败";
                o.Problem = string.IsNullOrWhiteSpace(err) ? "打印失败（部分照片未成功出片）" : err;
            }
            // The cancel mark is cleared only after pausedOrder has been used to choose the
            // status.
            if (pausedOrder) PrintEngine.ClearCancelOrder(o);
            // An order no longer in _orders is neither recorded nor archived.
            if (_orders.Contains(o))
            {
                PrintRecordStore.RecordPages(o, _cfg.ListeningFolder);
                if (ok && !aborted) ArchiveOrder(o); // 正常打印完成立刻归档
            }
            // A paused order keeps its printer, so FindOrderFor can later return it as the bound
            // order. Any other status except "已暂停" frees the reservation.
            if (pausedOrder && o.Status == "已暂停") ReservePrinter(pc.Name, o); // 暂停的单保留这台打印机
            else if (o.Status != "已暂停") ClearPrinterReservation(o);            // 收尾已不是暂停：释放打印机
            PrintHistoryStore.AbortIfOpen(o.FolderPath, "自动打印异常中断"); // 该单进过 printing 但没收尾（极少）→ 补 abort
            SetBusy(pc.Name, false);
            PrintEngine.ClearPhase(pc.Name);
            // Paused, reset and unsent orders change neither counter.
            if (o.Status == "已完成") _autoDone++; else if (o.Status == "失败") _autoFailed++;

            UpdateOrderCard(o);
            RefreshPrinterCards();
            if (ReferenceEquals(_selected, o)) SelectOrder(o, false); // 队列/日志已由上面各自刷过
            // While a run is going on, only the status line and log are updated. A failure alert
            // appears only when no run is active.
            if (_autoRunning || _manualRunning)
            {
                lblStatus.Text = "[" + pc.Name + "] 订单 [" + o.Id + "] " + DisplayStatus(o) + "；本轮已完成 " + _autoDone + " 单 / 失败 " + _autoFailed + " 单。";
                PrintEngine.LogLine("自动打印收尾：[" + pc.Name + "] 订单 [" + o.Id + "] -> " + o.Status);
            }
            else
            {
                // 跳过/手动打印线程收尾：不得宣布「全部打印完成」（别的订单可能还在跑）
                lblStatus.Text = "[" + pc.Name + "] 订单 [" + o.Id + "] " + DisplayStatus(o) + "（后台线程打印结束，其他订单照常进行）。";
                PrintEngine.LogLine("订单 [" + o.Id + "] 收尾（后台线程）：[" + pc.Name + "] -> " + o.Status);
                if (o.Status == "失败")
                    ShowAlert("订单 [" + o.Id + "] 打印失败，已停止整单（后面的照片没有再发送）：\r\n" + (string.IsNullOrWhiteSpace(o.Problem) ? "部分照片未成功出片" : o.Problem)
                              + "\r\n\r\n失败照片在订单详情里会盖「照片异常 / 打印失败」蒙层：点「重打」或右侧「补打失败」会把失败页自动补打，已成功的照片不会重复打印，补打成功后剩下没打的照片会照常排队；\r\n确实打不出来的那张，点卡片上的「跳过」就不再打它（订单可直接收尾，不会一直卡在异常处理）。",
                        "打印结果", MessageBoxIcon.Warning);
            }
            // 这台打印机上若还排着跳关打印，立刻接着开印
            if (_jumpQueue.Any(j => string.Equals(j.PrinterName, pc.Name, StringComparison.OrdinalIgnoreCase)))
                PostOnUi(ProcessJumpQueue);
        }

        /// <summary>
        /// Disposes the designer components and _monitor before the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            if (_monitor != null) _monitor.Dispose();
            base.Dispose(disposing);
        }
    }
}
