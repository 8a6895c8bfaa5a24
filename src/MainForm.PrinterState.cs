/*
 * Builds and refreshes the main window's printer status tags, option switches and order cards, and
 * answers which order currently holds which printer. ApplyPrinterTag picks one status per printer
 * from live WMI state, the engine's test flag, the busy map and order bindings, and checks these
 * in a fixed priority order. The binding queries (PrinterOwner, IsPrinterReserved, ProblemHolder)
 * scan _orders and compare bound printer names case-insensitively, so the tags match what those
 * queries report. Each switch handler updates its flag, restyles its checkbox, saves the setting
 * to config and logs the change. AddOrderCard creates named child controls, and
 * ApplyOrderCardWidth later looks them up by name to lay them out again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using System.Windows.Forms.Layout;

namespace Printer
{
    public partial class MainForm
    {
        /// <summary>
        /// Checks the cases in a fixed order and returns at the first match, so later cases never
        /// override earlier ones. A disabled printer always shows disabled or finishing, even with
        /// a hardware error, and a hardware error outranks offline, queue-jump, reservation, stall
        /// and busy states. Example: an enabled printer with no error, not offline, not busy, no
        /// owner and queued = 3 falls through every earlier check and shows "队列任务 3".
        /// </summary>
        private void ApplyPrinterTag(Label tag, PrinterConfig pc)
        {
            // The live state can be null when no snapshot exists for this printer; every use below
            // checks for null or relies on queued being positive.
            PrinterLiveState live = LiveState(pc.Name);
            // 测试模式没有真实打印队列：作业数一律按 0 算，也不看机器报错。
            int queued = PrintEngine.TestMode
                ? 0
                : (live == null ? -1 : live.JobCount);
            string liveError = (live == null || PrintEngine.TestMode) ? null : live.Error;
            // 订单逻辑判定为「打印中」的机器也算忙，与调度侧同一套判定。
            OrderInfo owner = PrinterOwner(pc.Name);
            // Busy means either the worker flag in _busy or an owning order whose status is
            // printing, so a printer stays busy even before or after the flag is set.
            bool busyNow = IsBusy(pc.Name)
                || (owner != null && owner.Status == "打印中");

            if (!pc.Enabled)
            {
                // 已停用但还在忙或队列里还有作业：显示「打完本单」。
                bool mopUp = busyNow || queued > 0;
                // An unknown count (-1) alone does not count as mop-up; the printer must be busy
                // or have at least one known job.
                tag.Text = mopUp ? "打完本单" : "已停用";
                tag.BackColor = mopUp ? Color.FromArgb(255, 243, 224) : Color.FromArgb(240, 242, 246);
                tag.ForeColor = mopUp ? Orange : Gray;
                if (_statusTip != null)
                {
                    // The "若干" text appears only when the printer is busy and the job count is
                    // unknown.
                    _statusTip.SetToolTip(tag, mopUp
                        ? "已停用，但队列里还有 " + (queued < 0 ? "若干" : queued.ToString()) + " 个作业（含停用前开始的订单）："
                          + "这些会照常打完，之后不再接新订单。"
                        : "已停用，不再接收任何新订单。点下方按钮可切回「正常」。"
                          + (liveError == null ? "" : "（当前机器报：" + liveError + "）"));
                }
                return;
            }

            if (!string.IsNullOrEmpty(liveError))
            {
                // An ignored error is still shown on the tag, but in grey with an "ignored" suffix
                // instead of red, so staff can see the driver is still reporting it.
                bool ignored = _ignoreHwError.Contains(pc.Name);
                tag.Text = ignored ? liveError + "·已忽略" : liveError;
                tag.BackColor = ignored ? Color.FromArgb(240, 242, 246) : Color.FromArgb(253, 234, 234);
                tag.ForeColor = ignored ? Gray : Red;
                if (_statusTip != null)
                {
                    _statusTip.SetToolTip(tag, ignored
                        ? "这台机器报「" + liveError + "」，已人工忽略，仍会给它派单。点这个标签恢复检测。"
                        : ("打印机报「" + liveError + "」，已停止向这台机器派新单；处理好后 2 秒内自动恢复"
                           + (queued > 0 ? "，队列里还剩 " + queued + " 个作业待出纸。" : "。")
                           + "\r\n如果驱动误报（机器明明有纸），点这个标签可以忽略该告警。"));
                }
                return;
            }
            // 测试模式没有打印队列，脱机提示不适用。
            if (IsOffline(pc.Name) && !PrintEngine.TestMode)
            {
                tag.Text = "脱机";
                tag.BackColor = Color.FromArgb(253, 234, 234);
                tag.ForeColor = Red;
                if (_statusTip != null)
                {
                    _statusTip.SetToolTip(tag, "Windows 里这台打印机处于脱机状态，不会派新单；恢复后自动继续。");
                }
                return;
            }
            // 插队：有订单在这台机器上等着打完当前单后先出插队照片。
            if (_jumpBusy.Contains(pc.Name))
            {
                tag.Text = busyNow ? "打印中·有插队" : "插队等待";
                tag.BackColor = Color.FromArgb(233, 228, 251);
                tag.ForeColor = SelPurple;
                if (_statusTip != null)
                {
                    _statusTip.SetToolTip(tag, busyNow
                        ? "本软件正在这台机器上打当前订单，用户又提交了插队补打：\r\n当前这一单收尾后立刻先出插队的照片，出完才继续打印队列里的其它订单。"
                        : "有订单在这台机器上插队补打：打完就轮到它，期间不接新的普通订单。");
                }
                return;
            }
            // 机器没在忙时：先看它是否被暂停订单或异常订单占着。
            if (!busyNow)
            {
                if (IsPrinterReserved(pc.Name))
                {
                    // Uses the same orange as the mop-up and warning tags.
                    tag.Text = "暂停占用";
                    tag.BackColor = Color.FromArgb(255, 243, 224);
                    tag.ForeColor = Orange;
                    if (_statusTip != null)
                    {
                        _statusTip.SetToolTip(tag, "有订单在这台机器上暂停，恢复前不分配其它订单。"
                                + (queued > 0 ? "\r\n暂停前正在出的最后一张相纸还在队列里（剩 " + queued + " 个作业），会自然打完出纸，不需要处理。" : ""));
                    }
                    return;
                }
                // 异常订单绑定着这台机器：说明卡在哪里，以及怎么处理。
                OrderInfo problemHolder = ProblemHolder(pc.Name);
                // The tooltip names the failed order's Id and tells staff how to release the
                // printer.
                if (problemHolder != null)
                {
                    tag.Text = "异常单占用";
                    tag.BackColor = Color.FromArgb(253, 234, 234);
                    tag.ForeColor = Red;
                    if (_statusTip != null)
                    {
                        _statusTip.SetToolTip(tag, "订单 [" + problemHolder.Id + "] 处于「异常处理」并绑定在这台机器上。"
                            + "\r\n它需要人工确认后回到这台继续打印，处理完之前不会把机器分给其它订单。"
                            + (queued > 0 ? "\r\n中断前正在出的最后一张相纸还在队列里（剩 " + queued + " 个作业），会自然打完出纸。" : "")
                            + "\r\n点该订单卡片 ▶ 继续，或点「更换打印机」把它换到别的机器。");
                    }
                    return;
                }
            }
            // 本软件正在打却没任何进展：打印线程无响应，
            // 提示可点标签强制复位（请求暂停、清残留作业、清标记；已打印张数不动，点 ▶ 可续打）。
            string stall = StalledPhase(pc.Name);
            // A stall phase matters only while busy; an idle printer with a leftover stall value
            // goes on to the later checks.
            if (busyNow && stall != null)
            {
                tag.Text = "打印线程无响应";
                tag.BackColor = Color.FromArgb(253, 234, 234);
                tag.ForeColor = Red;
                if (_statusTip != null)
                {
                    _statusTip.SetToolTip(tag, "本软件这单的打印线程已经很久没有进展，当前停在「" + stall + "」。"
                        + "\r\n最常见原因：打印驱动 / Windows 打印服务（spooler）卡住了，卡的是【软件内部状态】，重启打印机 / 清队列都救不回来。"
                        + "\r\n点这个红色标签可【强制复位】：请求暂停本单、取消残留作业、清掉「正在打印」标记；已打印的张数不会丢，点订单卡片 ▶ 即可续打。"
                        + "\r\n复位前请确认队列已空、也不会再出纸。");
                }
                return;
            }
            // 驱动报的耗材类告警：橙色提示，但不阻止继续打印。
            string warning = PrintEngine.TestMode ? null : LiveWarning(pc.Name);
            if (!string.IsNullOrEmpty(warning))
            {
                // Appends the warning to "打印中" when busy, so the printer still reads as working.
                tag.Text = busyNow ? "打印中·" + warning : warning;
                tag.BackColor = Color.FromArgb(255, 243, 224);
                tag.ForeColor = Orange;
                if (_statusTip != null)
                {
                    _statusTip.SetToolTip(tag, "打印机报「" + warning + "」：照常继续出片，照片保持「打印中」，请及时更换耗材。"
                        + "\r\n（只是提醒，不会停止派单，也不会把照片标成打印失败。）");
                }
                return;
            }
            // The second condition catches a printer that is outputting paper without any job from
            // this program, for example the last page of a finished order.
            if (busyNow || (live != null && live.Printing))
            {
                // 本软件正在打印时，若 Windows 队列里还有多个作业，在提示里附上队列数。
                tag.Text = PrintEngine.TestMode ? "测试·虚拟出片" : "正在打印";
                tag.BackColor = Color.FromArgb(232, 241, 254);
                tag.ForeColor = Blue;
                if (_statusTip != null)
                {
                    // The queue count is shown only when it is greater than 1.
                    _statusTip.SetToolTip(tag, busyNow
                        ? ("本软件正在这台机器上打印"
                           + (queued > 1 ? "，Windows 队列里还有 " + queued + " 个作业。" : "。"))
                        : "打印机正在出纸（队列里已没有待打作业，可能是上一单的最后一页）。");
                }
                return;
            }
            // Reached only when not busy and not printing; a positive queued also means live is
            // non-null and test mode is off, so live.JobText below cannot be read from a null
            // state.
            if (queued > 0)
            {
                tag.Text = "队列任务 " + queued;
                tag.BackColor = Color.FromArgb(255, 243, 224);
                tag.ForeColor = Orange;
                if (_statusTip != null)
                {
                    _statusTip.SetToolTip(tag, "Windows 打印队列里有 " + queued + " 个作业"
                        + "（不是本软件当前订单，可能是其它程序/其它电脑派送的，也可能是已删除订单残留的）。"
                        + "等它们出完纸、队列归零后才会给这台机器派新单。"
                        + "\r\n【点这个标签】可以取消其中本软件提交的残留任务（外部任务不会动）。"
                        + (string.IsNullOrEmpty(live.JobText) ? "" : "\r\n作业状态：" + live.JobText));
                }
                return;
            }
            // Fallback that shows the queue-jump tag without the busy variant.
            if (_jumpBusy.Contains(pc.Name))
            {
                tag.Text = "插队等待";
                tag.BackColor = Color.FromArgb(233, 228, 251);
                tag.ForeColor = SelPurple;
                if (_statusTip != null)
                {
                    _statusTip.SetToolTip(tag, "有订单在这台机器上插队补打："
                        + "当前这一单打完就立刻先出插队的照片，出完之后才继续打印队列里的其它订单。");
                }
            }
            else
            {
                // The printer is idle here, so any owner found is bound but not printing, for
                // example a ready order waiting for this printer.
                OrderInfo holder = PrinterOwner(pc.Name);
                if (holder != null)
                {
                    tag.Text = "订单占用";
                    tag.BackColor = Color.FromArgb(238, 240, 246);
                    tag.ForeColor = Dark;
                    if (_statusTip != null)
                    {
                        _statusTip.SetToolTip(tag, "订单 [" + holder.Id + "]（" + DisplayStatus(holder) + "）已绑定这台机器。\r\n"
                            + "一台打印机同时只服务一个订单：它没打完之前，其它等待订单不会派到这台。\r\n"
                            + "还原订单 / 删除订单 / 点「更换打印机」才会释放这台机器。");
                    }
                }
                else
                {
                    // Idle is the last case and is reached only after every other condition has
                    // failed.
                    tag.Text = PrintEngine.TestMode ? "测试·空闲" : "空闲中";
                    tag.BackColor = Color.FromArgb(234, 247, 238);
                    tag.ForeColor = Green;
                    if (_statusTip != null)
                    {
                        _statusTip.SetToolTip(tag, PrintEngine.TestMode
                            ? ("测试模式：这台机器只做虚拟出片，不会真的打印。\r\n已虚拟打印 "
                               + PrintEngine.TestPrintCount(pc.Name) + " 张"
                               + "（每 " + PrintEngine.TestFailEvery + " 张失败 1 张，"
                               + "每 " + PrintEngine.TestDriverErrorEvery + " 张异常 1 次）。")
                            : ("队列为空、机器正常，可以接新订单。"
                               + (queued < 0 ? "（WMI 未返回队列信息，显示为未知）" : "")));
                    }
                }
            }
        }

        // ---- 测试模式：只用于演练，正常运行时保持关闭 ----
        private void chkTestMode_CheckedChanged(object sender, EventArgs e)
        {
            bool on = chkTestMode.Checked;
            // Setting chkTestMode.Checked below fires this handler again; the new value then
            // equals the engine flag, so the second call only restyles the box and returns without
            // prompting or logging twice.
            if (on == PrintEngine.TestMode)
            {
                ApplyTestModeLook();
                return;
            }
            // 切换属于全局重配置：必须等没有订单在打印时才能切。
            if (_busy.Values.Any(x => x) || _orders.Any(o => o != null && o.Status == "打印中"))
            {
                UiMsg.Show(this, "当前有订单正在打印，请等这一单结束（或先点「全局暂停」）后再切换测试模式。",
                    "测试模式", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reverts the checkbox to the engine's current state, which fires the re-entry
                // path above.
                chkTestMode.Checked = !on;
                return;
            }
            if (on)
            {
                if (UiMsg.Show(this,
                        "开启「测试模式」后：\r\n\r\n"
                      + "· 不会向打印机提交任何真实作业，不出纸、不消耗相纸与色带；\r\n"
                      + "· 每 " + PrintEngine.TestFailEvery + " 张相纸模拟 1 次「出片失败」（照片标红）；\r\n"
                      + "· 每 " + PrintEngine.TestDriverErrorEvery + " 张相纸模拟 1 次「驱动异常」（订单进「异常处理」）；\r\n"
                      + "· 进度条、异常处理、重打 / 补打 / 插队、归档、打印历史全部照常。\r\n\r\n"
                      + "确定进入测试环境吗？",
                        "开启测试模式", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning)
                    != DialogResult.OK)
                {
                    chkTestMode.Checked = false;
                    return;
                }
                // 每次进入测试环境都把模拟计数清零。
                PrintEngine.ResetTestCounters();
            }
            // The engine flag must be set before the cards are refreshed, because ApplyPrinterTag
            // reads PrintEngine.TestMode to choose its labels.
            PrintEngine.TestMode = on;
            PrintEngine.LogLine(on
                ? "=== 已开启测试模式：虚拟打印（不出纸、不耗材），每 " + PrintEngine.TestFailEvery + " 张模拟失败 1 次，"
                  + "每 " + PrintEngine.TestDriverErrorEvery + " 张模拟异常 1 次 ==="
                : "=== 已关闭测试模式：恢复正常打印 ===");
            ApplyTestModeLook();
            RefreshPrinterCards();
            lblStatus.Text = on
                ? "测试模式已开启：全部为虚拟出片（不耗纸）。"
                    + "每 " + PrintEngine.TestFailEvery + " 张模拟失败 1 张、每 " + PrintEngine.TestDriverErrorEvery + " 张模拟异常 1 次，用于演练流程。"
                : BaseStatusText;
            // Wakes the workers only when dispatch is not paused or fully stopped, so they pick up
            // waiting orders under the new mode.
            if (!_paused && !_stoppedAll) WakeWorkers();
        }

        private void ApplyTestModeLook()
        {
            // Guards against the checkbox not being created yet, because this method can run
            // before the form is fully built.
            if (chkTestMode == null) return;
            bool on = PrintEngine.TestMode;
            // 开启时用测试色加粗，关闭时为灰。
            chkTestMode.ForeColor = on ? TestColor : Gray;
            chkTestMode.Font = on ? CardFont9B : CardFont9;
        }

        // ---- 打印机卡片多排显示：机器多时一屏看全状态；关闭时为单行横向滚动 ----
        private void chkPrinterGrid_CheckedChanged(object sender, EventArgs e)
        {
            bool on = chkPrinterGrid.Checked;
            // Same re-entry guard as the test-mode switch: when the flag already matches, the
            // checkbox is only restyled and nothing is saved or logged.
            if (on == _gridPrinters)
            {
                ApplyPrinterGridLook();
                return;
            }
            _gridPrinters = on;
            ApplyPrinterGridLook();
            // The scroll position is reset before the cards are laid out again, so the single-row
            // layout does not keep an offset from the multi-row one.
            if (flpPrinters != null) flpPrinters.ResetScroll();
            LayoutPrinterCards();
            if (_cfg != null)
            {
                _cfg.PrinterGridLayout = on;
                // A failed save is swallowed; the layout change still applies for the current
                // session.
                try { AppConfig.Save(_cfg); } catch { }
            }
            PrintEngine.LogLine(on ? "打印机卡片改为多排显示（机器多时一屏看全状态）" : "打印机卡片改为单行横向滚动显示");
        }

        private void ApplyPrinterGridLook()
        {
            if (chkPrinterGrid == null) return;
            bool on = _gridPrinters;
            // 开启为蓝、关闭为灰；与测试模式开关同一套视觉语言。
            chkPrinterGrid.ForeColor = on ? Blue : Gray;
            chkPrinterGrid.Font = on ? CardFont9B : CardFont9;
        }

        // ---- 照片卡片「状态蒙层」开关：让用户自己决定要不要在照片上显示状态蒙层 ----
        private void chkHideOverlay_CheckedChanged(object sender, EventArgs e)
        {
            // A missing checkbox counts as "show overlay".
            bool on = chkHideOverlay != null && chkHideOverlay.Checked;
            bool changed = on != _hidePhotoOverlay;
            _hidePhotoOverlay = on;
            // The static flag is what every thumbnail reads when it paints, so changing it here
            // affects all photo cells at once.
            OverlayPictureBox.HideOverlay = on;   // 所有照片格子共用这一个静态开关
            ApplyHideOverlayLook();
            // 只重画照片区的缩略图。
            if (flpPhotos != null && !flpPhotos.IsDisposed)
                foreach (Control pc in flpPhotos.Controls)
                {
                    if (pc == null || pc.IsDisposed) continue;
                    var pb = pc.Controls["thumb"] as OverlayPictureBox;
                    if (pb != null && !pb.IsDisposed) pb.Invalidate();
                }
            // Config saving and logging happen only on a real change, so calling the handler to
            // sync the display does not write the config file.
            if (!changed) return;
            if (_cfg != null)
            {
                _cfg.HidePhotoOverlay = on;
                try { AppConfig.Save(_cfg); } catch { }
            }
            PrintEngine.LogLine(on ? "照片状态蒙层已隐藏（只看照片本身，状态仍在卡片底色与状态行上）"
                                   : "照片状态蒙层已恢复显示");
        }

        private void ApplyHideOverlayLook()
        {
            if (chkHideOverlay == null) return;
            // 开启为蓝、关闭为灰。
            chkHideOverlay.ForeColor = _hidePhotoOverlay ? Blue : Gray;
            chkHideOverlay.Font = _hidePhotoOverlay ? CardFont9B : CardFont9;
        }

        /// <summary>
        /// A printer name missing from _busy counts as not busy.
        /// </summary>
        private bool IsBusy(string name) { bool v; return _busy.TryGetValue(name, out v) && v; }

        /// <summary>
        /// Only updates printers already present in _busy; an unknown name still gets the cache and
        /// progress side effects below.
        /// </summary>
        private void SetBusy(string name, bool v)
        {
            if (_busy.ContainsKey(name)) _busy[name] = v;
            // 机器一闲下来就丢掉它的队列快照，免得卡片拿旧结果误判成“打印中”。
            if (!v) PrintEngine.InvalidateQueueCache(name);
            // 机器开始干活时把进度归零，不把上一单的张数当成这一单的进度。
            else if (!string.IsNullOrEmpty(name)) _printerProgress[name] = new int[2];
            // 只要有机器在忙，就让 OrientationService 暂停。
            OrientationService.SetPaused(_busy.Values.Any(x => x));
            // When called from a worker thread, this refresh is skipped and the cards update on
            // the next UI-thread refresh.
            if (!InvokeRequired) RefreshPrinterCards();   // 只在界面线程刷新卡片
        }

        // ====== 订单 ↔ 等待队列 联动 ======

        /// <summary>某台打印机是否已被一个「暂停中」的订单绑定——恢复它之前不能把它派给别的订单</summary>
        private bool IsPrinterReserved(string name, OrderInfo requester = null)
        {
            if (string.IsNullOrEmpty(name) || _orders == null) return false;
            foreach (OrderInfo o in _orders)
            {
                if (o == null || o == requester) continue;
                if (o.Status != "已暂停") continue;
                PrinterConfig pc = BoundPrinter(o);
                if (pc != null && string.Equals(pc.Name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>当前绑定这台打印机、且仍未打完的订单（没有记录绑定时返回 null）</summary>
        private OrderInfo PrinterOwner(string name, OrderInfo requester = null)
        {
            if (string.IsNullOrEmpty(name) || _orders == null) return null;
            foreach (OrderInfo o in _orders)
            {
                if (o == null || o == requester) continue;
                if (o.Status == "已完成") continue;          // 打完了、没及时归档的旧单不算占用
                // Orders without pages never hold a printer.
                if (o.Pages == null || o.Pages.Count == 0) continue;
                PrinterConfig pc = BoundPrinter(o);
                if (pc == null || !string.Equals(pc.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                // 张数全部已是终态（打印完成/跳过）的订单不声明占用
                bool allTerminal = o.Pages.All(p => p != null
                    && (p.Status == "打印完成" || p.Status == StatusSkipped));
                if (allTerminal) continue;
                return o;
            }
            return null;
        }

        /// <summary>把打印机与「暂停中」的订单绑定；已停用的机器不绑定</summary>
        private void ReservePrinter(string name, OrderInfo o)
        {
            if (string.IsNullOrEmpty(name) || o == null) return;
            PrinterConfig pc = _cfg.Printers.FirstOrDefault(x =>
                x != null && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (pc != null && !pc.Enabled) return;   // 已停用的机器不保留给任何订单
            _reservedPrinters[name] = o;
            PrintEngine.LogLine("打印机 [" + name + "] 已保留给暂停订单 [" + o.Id + "]，恢复前不再给这台机器分配其他订单。");
        }

        /// <summary>
        /// 打印机是否被某个「异常处理」订单绑定：在那单被确认/重试之前不给别的订单用。
        /// 请求方本身就是绑定在这台机器上的异常订单时放行。
        /// </summary>
        private bool IsPrinterHeldByProblem(string name, OrderInfo requester = null)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (requester != null && requester.Status == "失败"
                && string.Equals(BoundPrinterName(requester), name, StringComparison.OrdinalIgnoreCase))
                return false;
            return ProblemHolder(name) != null;
        }

        /// <summary>绑定这台机器的「异常处理」订单（没有则 null）</summary>
        private OrderInfo ProblemHolder(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (OrderInfo o in _orders)
            {
                if (o == null || o.Status != "失败") continue;
                string b = BoundPrinterName(o);
                if (!string.IsNullOrEmpty(b) && string.Equals(b, name, StringComparison.OrdinalIgnoreCase))
                    return o;
            }
            return null;
        }

        private void ClearPrinterReservation(OrderInfo o)
        {
            if (_reservedPrinters.Count == 0 || o == null) return;
            // The matching keys are copied into an array first, because removing entries while
            // enumerating the dictionary would throw.
            foreach (string k in _reservedPrinters.Where(kv => kv.Value == o).Select(kv => kv.Key).ToArray())
                _reservedPrinters.Remove(k);
        }

        /// <summary>
        /// Builds a signature of every active binding and refreshes the printer cards only when it
        /// changes, so calling this often is cheap when nothing has moved.
        /// </summary>
        private void SyncReservedPrinterCards()
        {
            List<string> parts = new List<string>();
            bool hasReady = false;
            foreach (OrderInfo o in _orders)
            {
                if (o == null || o.Status == "已完成" || o.Pages == null || o.Pages.Count == 0) continue;
                PrinterConfig pc = BoundPrinter(o);
                if (pc == null) continue;
                // 待处理标志也进 key，否则绑定和状态相同的两种订单分不开
                bool pending = IsPendingOrder(o);
                // Example entry: "P1:就绪:待处理". Without the pending suffix, a pending ready order
                // and a normal ready order on the same printer would give the same key.
                parts.Add(pc.Name + ":" + o.Status + (pending ? ":待处理" : ""));
                // Records whether any ready, non-pending order is bound, which decides below
                // whether workers need waking.
                if (!hasReady && o.Status == "就绪" && !pending) hasReady = true;
            }
            // 绑定状态没变就不碰卡片
            string key = string.Join("|", parts.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray());
            if (key == _lastReservationKey) return;
            _lastReservationKey = key;
            RefreshPrinterCards();
            // Workers are woken only when something became dispatchable and dispatch is not paused
            // or stopped.
            if (hasReady && !_paused && !_stoppedAll) WakeWorkers();
        }

        // 订单卡片宽度随订单列表的宽度变化，限制在 224～520 之间。
        private int OrderCardWidth()
        {
            // Subtracts 26 from the list's client width. Example: a width of 300 gives 274; a
            // width of 200 gives 174, which is raised to the 224 minimum.
            int w = flpOrders == null ? 224 : flpOrders.ClientSize.Width - 26;
            if (w < 224) w = 224;            // 下限
            if (w > 520) w = 520;            // 上限
            return w;
        }

        // ---------- 订单卡片（带状态条） ----------
        // toTop=false 保持调用方顺序；applyFilter=false 时由调用方统一过滤一次。
        private void AddOrderCard(OrderInfo o, bool toTop = true, bool applyFilter = true)
        {
            // The card's children are given names, which ApplyOrderCardWidth and other code use to
            // find them, so renaming any of them breaks the width relayout.
            int cw = OrderCardWidth();
            BufferedPanel card = new BufferedPanel();
            card.Width = cw; card.Height = 118;
            card.BackColor = Color.White;
            card.Margin = new Padding(2, 2, 2, 6);
            card.Cursor = Cursors.Hand;
            card.Tag = o;

            Panel accent = new Panel();
            accent.Name = "accent"; accent.Location = new Point(0, 0); accent.Size = new Size(3, 118);
            accent.BackColor = Track;

            Label dot = new Label();
            dot.Name = "dot";
            dot.Text = "●"; dot.Location = new Point(9, 7); dot.AutoSize = true;
            dot.ForeColor = Blue;
            dot.Font = CardFont8;

            Label lblTitle = new Label();
            lblTitle.Name = "title";
            lblTitle.Text = o.Id; lblTitle.Location = new Point(24, 6);
            // The title width tracks the card width, leaving 118 pixels for the four icon buttons
            // on the right.
            lblTitle.AutoSize = false; lblTitle.Width = cw - 118;   // 随卡片伸缩
            lblTitle.AutoEllipsis = true;                 // 放不下的尾巴显示「…」
            lblTitle.ForeColor = Dark; lblTitle.Font = CardFont9B;    // 订单号要清晰可读

            // 备注入口：与「手动打印」窗口里的备注是同一份，会打印在分拣标签上。
            Button btnNote = new Button();
            btnNote.Name = "note";
            btnNote.Text = "✎";
            // The four icon buttons sit 22 pixels apart from the right edge (cw-90, -68, -46,
            // -24); ApplyOrderCardWidth repeats these offsets and must stay in step.
            btnNote.Location = new Point(cw - 90, 4); btnNote.Size = new Size(20, 19);
            btnNote.FlatStyle = FlatStyle.Flat; btnNote.ForeColor = Gray; btnNote.Font = IconFont;
            btnNote.FlatAppearance.BorderSize = 0;
            btnNote.Click += (s, e) => EditOrderRemark(o);
            if (_statusTip != null)
            {
                _statusTip.SetToolTip(btnNote, "写备注：与「手动打印」弹窗里的备注是同一份，会打印在分拣标签上。");
            }

            // 优先打印：空闲打印机会先打标了优先的订单。
            Button btnPrio = new Button();
            btnPrio.Name = "prio";
            btnPrio.Text = "☆";
            btnPrio.Location = new Point(cw - 68, 4); btnPrio.Size = new Size(20, 19);
            btnPrio.FlatStyle = FlatStyle.Flat; btnPrio.ForeColor = Gray; btnPrio.Font = CardFont8;
            btnPrio.FlatAppearance.BorderSize = 0;
            btnPrio.Click += (s, e) => ToggleOrderPriority(o);
            if (_statusTip != null) _statusTip.SetToolTip(btnPrio,
                "设为优先 / 取消优先：空闲打印机会先打它。\r\n后点的更优先（先点 A 再点 B → B 先打，再点 C → C > B > A）。");

            Button btnStop = new Button();
            btnStop.Name = "pause";
            btnStop.Text = "‖";                       // 暂停 / 继续，含义随订单状态切换
            btnStop.Location = new Point(cw - 46, 4); btnStop.Size = new Size(20, 19);
            btnStop.FlatStyle = FlatStyle.Flat; btnStop.ForeColor = Gray; btnStop.Font = CardFont8;
            btnStop.FlatAppearance.BorderSize = 0;
            btnStop.Click += (s, e) =>
            {
                // For a printing order, the button toggles the engine's cancel request, so a
                // second click before the current sheet finishes withdraws the pause.
                if (o.Status == "打印中")
                {
                    if (PrintEngine.IsOrderCancelled(o))
                    {
                        PrintEngine.ClearCancelOrder(o);
                        lblStatus.Text = "订单 [" + o.Id + "] 已取消暂停，继续打印…";
                    }
                    else
                    {
                        PrintEngine.RequestCancelOrder(o);
                        lblStatus.Text = "订单 [" + o.Id + "] 已请求暂停：当前相纸打完后停止，打印机 [" + o.PrinterName + "] 将保留给本单，不再分配其他订单。";
                    }
                    UpdateOrderCard(o);
                    // Refreshes the detail view only when this order is selected, so the buttons
                    // there reflect the new request.
                    if (_selected == o) SelectOrder(o, false);
                }
                else if (o.Status == "失败")
                {
                    // 异常单的 ▶＝确认继续打印：手动打印进行中时不弹窗，否则先确认一次，
                    // 再回到原打印机从断点续打。
                    string printerLabel = string.IsNullOrWhiteSpace(BoundPrinterName(o))
                        ? "（未记录，需重新分配）" : BoundPrinterName(o);
                    // While a manual print is running, the failed order resumes without the
                    // confirmation dialog.
                    if (_manualRunning)
                    {
                        lblStatus.Text = "订单 [" + o.Id + "] 人工确认继续打印剩余照片…";
                        ResumeOrder(o);
                        return;
                    }
                    // Falls back to a generic reason when the order has no problem text recorded.
                    string reason = string.IsNullOrWhiteSpace(o.Problem) ? "该订单上次没有正常结束。" : o.Problem;
                    if (UiMsg.Show(this,
                        "订单 [" + o.Id + "] 处于「异常处理」。\r\n\r\n" + reason
                        + "\r\n\r\n是否确认派送？确认后将回到打印机 [" + printerLabel + "] 从断点继续，已出片的照片不会重打。",
                        "确认继续打印", MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
                            != DialogResult.OK)
                        return;
                    lblStatus.Text = "订单 [" + o.Id + "] 人工确认继续打印剩余照片…";
                    ResumeOrder(o);
                }
                else if (o.Status == "就绪" || o.Status == "已暂停")
                {
                    // ▶ 含义随状态切换：就绪＝暂停本单；已暂停＝继续打印本单
                    if (o.Status == "就绪")
                    {
                        // A ready order is paused by its status alone, with no engine call;
                        // because the status becomes paused, IsPrinterReserved now holds its bound
                        // printer.
                        o.Status = "已暂停";
                        UpdateOrderCard(o);
                        RefreshPrinterCards();
                        lblStatus.Text = "订单 [" + o.Id + "] 已单独暂停"
                            + (string.IsNullOrEmpty(BoundPrinterName(o)) ? "。" : "：打印机 [" + BoundPrinterName(o) + "] 保留给本单。");
                    }
                    else
                    {
                        // The cancel request is cleared before resuming, so an old pause request
                        // does not stop the order again right away.
                        PrintEngine.ClearCancelOrder(o);
                        lblStatus.Text = "订单 [" + o.Id + "] 已开始，继续打印剩余照片…";
                        ResumeOrder(o);
                    }
                }
            };

            Button btnDel = new Button();
            btnDel.Name = "del";
            btnDel.Text = "×";
            btnDel.Location = new Point(cw - 24, 4); btnDel.Size = new Size(20, 19);
            btnDel.FlatStyle = FlatStyle.Flat; btnDel.ForeColor = Red; btnDel.Font = CardFont9;
            btnDel.FlatAppearance.BorderSize = 0;
            // The shared delete handler takes no order argument, so this card's order is placed in
            // _selected before calling it; when the order was not deleted, the earlier selection
            // comes back, in the detail pane too (a refresh while the box was open may have drawn
            // this card's order there).
            btnDel.Click += (s, e) =>
            {
                OrderInfo shown = _selected; _selected = o; btnDel_Click(s, e);
                if (_orders.Contains(o)) { if (shown != null) SelectOrder(shown, false); else ClearOrderDetail(); }
            };

            int pages = o.Pages.Count;
            Label info = new Label();
            info.Name = "info";
            info.Text = o.Size + (o.Laminate ? " · 塑封" : "") + "   |   共 " + pages + " 张";
            // The info label, bar, progress and status lines all use the same left offset.
            info.Location = new Point(10, 30); info.AutoSize = true;
            info.ForeColor = Gray; info.Font = CardFont8;

            Panel bar = MakeBar("bar", cw - 48, 4);
            bar.Location = new Point(10, 54);

            Label lblProg = new Label();
            lblProg.Name = "prog"; lblProg.Text = "第 0 张 / 共 " + pages + " 张";
            lblProg.Location = new Point(10, 64); lblProg.AutoSize = true; lblProg.ForeColor = Gray; lblProg.Font = CardFont8;

            Label lblState = new Label();
            lblState.Name = "status"; lblState.Text = DisplayStatus(o);
            lblState.Location = new Point(10, 80); lblState.AutoSize = true; lblState.ForeColor = Gray; lblState.Font = CardFont8;

            // 状态行下一行：绑定的打印机全名
            Label lblPrinter = new Label();
            lblPrinter.Name = "printer";
            lblPrinter.Text = "打印机：待分配";
            lblPrinter.Location = new Point(10, 98);
            lblPrinter.Size = new Size(cw - 20, 16); lblPrinter.AutoSize = false; lblPrinter.AutoEllipsis = true;
            lblPrinter.ForeColor = Gray; lblPrinter.Font = CardFont8;

            card.Controls.Add(accent); card.Controls.Add(dot); card.Controls.Add(lblTitle);
            card.Controls.Add(btnNote); card.Controls.Add(btnPrio); card.Controls.Add(btnStop); card.Controls.Add(btnDel);
            card.Controls.Add(info); card.Controls.Add(bar); card.Controls.Add(lblProg); card.Controls.Add(lblState);
            card.Controls.Add(lblPrinter);

            // The same click handler is attached to every non-button child, so clicking anywhere
            // on the card except the icon buttons selects the order.
            EventHandler clickHandler = (s, e) => OnOrderCardClick(o);
            card.Click += clickHandler;
            dot.Click += clickHandler;
            lblTitle.Click += clickHandler;
            info.Click += clickHandler;
            lblProg.Click += clickHandler;
            lblState.Click += clickHandler;
            lblPrinter.Click += clickHandler;
            bar.Click += clickHandler;   // 进度条填充层（barFill）挡在前面，也要挂上单击
            Control barFill = bar.Controls["barFill"];
            if (barFill != null) barFill.Click += clickHandler;

            // Stores the display status the card starts with.
            _lastDisplayStatus[o] = DisplayStatus(o);   // 记下初始显示状态
            // In batch mode the compact look is applied right away, so the new card matches the
            // cards already shown.
            if (_orderBatchMode) ApplyCardBatchVisual(card, o);   // 批量模式下套用紧凑外观

            card.Paint += OrderCardPaint;   // 卡片边框绘制
            flpOrders.Controls.Add(card);
            // Controls are added at the end by default; moving the card to index 0 puts it first
            // in the flow panel.
            if (toTop) flpOrders.Controls.SetChildIndex(card, 0);  // 最新在上
            // With applyFilter false, the caller is expected to call ApplyStatusFilter once after
            // adding all its cards.
            if (applyFilter) ApplyStatusFilter();
            if (o == _selected) RefreshOrderCardSelection();
        }

        // 按当前卡片宽度重排单张订单卡片里的控件
        private void ApplyOrderCardWidth(Control card)
        {
            if (card == null || card.Controls.Count == 0) return;
            int cw = OrderCardWidth();
            if (card.Width != cw) card.Width = cw;
            Control title = card.Controls["title"];
            if (title != null) title.Width = cw - 118;
            Control note = card.Controls["note"];
            if (note != null) note.Location = new Point(cw - 90, 4);
            Control prio = card.Controls["prio"];
            if (prio != null) prio.Location = new Point(cw - 68, 4);
            Control pause = card.Controls["pause"];
            if (pause != null) pause.Location = new Point(cw - 46, 4);
            Control del = card.Controls["del"];
            if (del != null) del.Location = new Point(cw - 24, 4);
            Control bar = card.Controls["bar"];
            if (bar != null && bar.Width != cw - 48) bar.Width = cw - 48;
            Control prn = card.Controls["printer"];
            if (prn != null) prn.Width = cw - 20;
            OrderInfo o = card.Tag as OrderInfo;
            // The bar is refilled after resizing, because its fill depends on its width. Example:
            // 10 pages with 4 printed gives a 4-of-10 fill on the new bar width.
            if (o != null && bar != null)
                SetBar(card, "bar", o.Pages.Count(p => p.Status == "打印完成"), o.Pages.Count);
        }
    }
}
