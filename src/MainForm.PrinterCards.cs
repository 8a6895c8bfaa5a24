/*
 * Drives the printer cards on the main form. A left press arms a drag, and once the cursor moves
 * past a small threshold the card is reordered live inside the card container. On release, or when
 * the button is found already up, the on-screen order is written back into the configured printer
 * list and saved. A refresh builds a printer-to-order map from the in-memory orders once and
 * repaints each card's tag, current-order label, toggle button and progress line from it. The
 * toggle and tag click handlers change per-printer dispatch state (enabled, ignored warning, busy
 * flag, reservations) and then repaint the cards and wake the workers where needed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;

namespace Printer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// 打印机卡片「废墨垫清零」的说明 / 引导窗口。
        /// <para>先把废墨垫换掉（或接外部废墨瓶）；再由维修站用厂商的服务程序清零。
        /// 我们不在软件里内置这类写 EEPROM 的操作——型号与固件版本一旦对不上就可能写坏主板。</para>
        /// </summary>
        private void ShowWastePadHelp(PrinterConfig pc)
        {
            // The printer name line is added only when a config is passed; the rest of the message
            // is fixed text.
            var tip =
                (pc == null ? "" : "打印机：" + pc.Name + "\r\n\r\n")
                + "「废墨垫清零」不能由打印软件代做，原因：\r\n\r\n"
                + "· 废墨垫计数写在打印机主板的 EEPROM 里，清零必须进厂商的维修模式（服务程序）。"
                + "Windows 的打印接口里根本没有这条命令，通用软件碰不到。\r\n"
                + "· 清零前必须先把废墨垫里的墨真正处理掉（换垫 / 接废墨瓶）。只清计数会让废墨溢出，"
                + "漏进机器内部甚至泡到主板，是不可逆损坏。\r\n\r\n"
                + "正规做法：\r\n"
                + "1）提示「废墨垫接近/已满」时先处理废墨垫（换垫或外接废墨瓶）；\r\n"
                + "2）再由厂商维修站或有资质的维修人员，用对应型号的服务程序清零；\r\n"
                + "3）EPSON 部分机型是维修站持有的 Adjustment Program，Canon 是 Service Tool。\r\n\r\n"
                + "本程序不会内置这类写 EEPROM 的操作：型号 / 固件版本一旦不匹配，写错就可能把主板写坏，"
                + "而且无法恢复。";
            UiMsg.Show(tip, "废墨垫清零说明", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---- 打印机卡片拖拽排序 ----
        private void OnPrinterCardMouseDown(Panel card, MouseEventArgs e)
        {
            // Only the left button arms a drag; other buttons leave the drag fields untouched.
            if (e.Button != MouseButtons.Left) return;
            _dragCard = card;
            // The press point is kept in screen coordinates because the card moves during the
            // drag, so card-relative coordinates would shift under the cursor.
            _dragDownScreen = Cursor.Position;
            // Armed but not yet dragging: a plain click that never passes the threshold reorders
            // and saves nothing.
            _dragArmed = true;
            _dragging = false;
        }

        /// <summary>
        /// 鼠标移动：移动超过阈值才真正进入拖动状态，拖动中按光标位置实时换位。
        /// </summary>
        private void OnPrinterCardMouseMove(Panel card, MouseEventArgs e)
        {
            // 只有「左键按下过 + 按住的就是这张卡」才有意义；其余一律忽略，不影响其它交互。
            if (!_dragArmed && !_dragging) return;
            // Moves reported for any card other than the pressed one are ignored, so one drag only
            // ever moves the card it started on.
            if (!ReferenceEquals(_dragCard, card)) return;

            // The live button state is checked instead of waiting for MouseUp, because a release
            // outside the list may never raise MouseUp on the card.
            if ((Control.MouseButtons & MouseButtons.Left) == 0)
            {
                // 左键已经松开（比如松手落在列表外面也收不到 MouseUp）：收尾并提交一次顺序
                bool wasDragging = _dragging;
                // EndPrinterCardDrag resets _dragging, so its value is saved first; an armed click
                // that never moved commits nothing.
                EndPrinterCardDrag(card);
                if (wasDragging) CommitPrinterOrder();
                return;
            }

            if (!_dragging)
            {
                // 还没进入拖动状态：移动量达到 6 像素（屏幕坐标曼哈顿距离）才开始拖
                Point cur = Cursor.Position;
                // Example: press at (100,200), cursor now at (103,202) gives 3+2=5, still a click;
                // at (104,202) it gives 6 and the drag starts.
                if (Math.Abs(cur.X - _dragDownScreen.X) + Math.Abs(cur.Y - _dragDownScreen.Y) < DragStartPx)
                    return;
                _dragging = true;
                _dragArmed = false;
                // Capture keeps move and up events coming to this card after the cursor leaves it;
                // a failure is swallowed and the drag goes on without capture.
                try { card.Capture = true; } catch { }
                card.BackColor = DragCardBg;      // 被拖的卡片给一点高亮色，没拖的维持原色
                card.Cursor = Cursors.SizeAll;
                // The container gets the same cursor so it does not flicker back while the pointer
                // is between cards.
                if (flpPrinters != null) flpPrinters.Cursor = Cursors.SizeAll;
            }

            // 实时换位：按光标位置算插入位置
            MovePrinterCardToCursor(card);
        }

        /// <summary>
        /// （只在拖动中生效）把被拖卡片按光标位置换到正确的位置，实时预览排序。
        /// <para>规则：逐张扫描其他卡片，光标在它之后（网格模式：越过它的纵向中线，或在它所在行里越过它的横向中线；
        /// 单行模式：越过它的横向中线）就记一个 +1。最后把被拖卡片放到这个计数的位置上。</para>
        /// </summary>
        private void MovePrinterCardToCursor(Panel card)
        {
            if (flpPrinters == null || card == null) return;
            // Converted to container client coordinates, the same space as the children's
            // Top/Left/Bottom used below.
            Point mouse = flpPrinters.PointToClient(Cursor.Position);

            // 先数一下「光标应该落在总数量里的哪一位」
            int targetPos = 0;
            // The target index is the number of other cards that lie before the cursor in reading
            // order.
            bool gridMode = flpPrinters.GridMode;
            foreach (Control c in flpPrinters.Controls)
            {
                if (ReferenceEquals(c, card)) continue;      // 被拖的卡片不参与比较
                bool beforeCursor;
                if (gridMode)
                {
                    int midY = c.Top + c.Height / 2;
                    // Example: a card with Top 0, Height 100, Left 0, Width 200. A cursor at
                    // (150,40) is in its row and past X 100, so it counts. A cursor at (50,40)
                    // does not count. Any cursor below Y 50 counts whatever its X.
                    beforeCursor = mouse.Y > midY
                        || (mouse.Y >= c.Top && mouse.Y <= c.Bottom && mouse.X > c.Left + c.Width / 2);
                }
                else
                {
                    // In single-row mode only the horizontal midline matters, so vertical position
                    // is ignored.
                    beforeCursor = mouse.X > c.Left + c.Width / 2;
                }
                if (beforeCursor) targetPos++;
            }

            // The current child index; it is negative only if the card is not in the container.
            int fromPos = flpPrinters.Controls.GetChildIndex(card);
            if (fromPos < 0) return;
            // Keeps the index within the last valid child slot.
            if (targetPos > flpPrinters.Controls.Count - 1) targetPos = flpPrinters.Controls.Count - 1;
            // Returning when nothing changed avoids a relayout on every mouse move inside the same
            // slot.
            if (targetPos == fromPos) return;

            // The child collection order is what ArrangeCards lays out and what CommitPrinterOrder
            // later reads as priority.
            flpPrinters.Controls.SetChildIndex(card, targetPos);
            flpPrinters.ArrangeCards();   // 立刻重新摆放；不 ArrangeCards 时卡片不会动
        }

        private void OnPrinterCardMouseUp(Panel card)
        {
            // Only the card that armed the drag can end it; stray MouseUp events on other cards
            // are ignored.
            if (!ReferenceEquals(_dragCard, card)) return;
            bool wasDragging = _dragging;
            EndPrinterCardDrag(card);
            // A click without movement ends the armed state but does not touch the saved order.
            if (wasDragging) CommitPrinterOrder();
        }

        /// <summary>结束拖动，清理按住状态 / 底色 / 光标。</summary>
        private void EndPrinterCardDrag(Panel card)
        {
            // The state fields are reset before the try block, so the drag is over even if
            // updating the control throws.
            _dragArmed = false;
            _dragging = false;
            _dragCard = null;
            try
            {
                if (card != null)
                {
                    card.Capture = false;
                    card.BackColor = Color.White;
                    // The card keeps the SizeAll cursor to show it can be dragged; only the
                    // container cursor returns to default.
                    card.Cursor = Cursors.SizeAll;
                }
                // 容器光标恢复默认
                if (flpPrinters != null) flpPrinters.Cursor = Cursors.Default;
            }
            catch { }
        }

        /// <summary>把卡片顺序落回 _cfg.Printers（同尺寸多台机器的优先顺序）并保存。</summary>
        private void CommitPrinterOrder()
        {
            if (_cfg == null || flpPrinters == null) return;
            // A missing list is created so the append loop below always has something to iterate.
            if (_cfg.Printers == null) _cfg.Printers = new List<PrinterConfig>();

            // 按界面上的真实顺序重排（漏掉卡片对应的配置项保留在列表末尾，保证不静默丢数据）
            var ordered = new List<PrinterConfig>();
            // Walks the container in visual order and finds each card's config by reference
            // through _printerCards; controls that are not printer cards add nothing.
            foreach (Control c in flpPrinters.Controls)
            {
                foreach (var kv in _printerCards)
                {
                    if (ReferenceEquals(kv.Value, c)) { ordered.Add(kv.Key); break; }
                }
            }
            // Configs with no visible card are appended in their existing relative order; null
            // entries are dropped here.
            foreach (var pc in _cfg.Printers)
                if (pc != null && !ordered.Contains(pc)) ordered.Add(pc);

            // Example: saved [A,B,C], screen [B,A,C] gives the same count but differs at index 0,
            // so it saves. A list that held a null entry differs in count and is also saved.
            bool changed = ordered.Count != _cfg.Printers.Count;
            if (!changed)
            {
                for (int i = 0; i < ordered.Count; i++)
                {
                    if (!ReferenceEquals(ordered[i], _cfg.Printers[i])) { changed = true; break; }
                }
            }
            if (!changed) return;

            // Clearing and refilling keeps the same list instance, so anything holding
            // _cfg.Printers sees the new order.
            _cfg.Printers.Clear();
            _cfg.Printers.AddRange(ordered);
            AppConfig.Save(_cfg);

            var names = new StringBuilder();
            foreach (var pc in ordered)
            {
                if (names.Length > 0) names.Append(" > ");
                names.Append(pc.Name);
            }
            // The logged chain reads highest priority first, e.g. "B > A > C".
            PrintEngine.LogLine("打印机顺序已调整（同尺寸机器的优先顺序）：" + names);
        }

        private void RefreshPrinterCards()
        {
            // Nothing is repainted while the window is minimized or hidden.
            if (WindowState == FormWindowState.Minimized || !Visible) return;
            // The order map is built once per refresh and shared by every card.
            var working = BuildWorkingOrderMap();
            foreach (var kv in _printerCards)
            {
                var pc = kv.Key; var card = kv.Value;
                // Card children are looked up by the names "tag", "who" and "toggle"; a card
                // missing one simply skips that part.
                var tag = card.Controls["tag"] as Label; if (tag != null) ApplyPrinterTag(tag, pc);
                var who = card.Controls["who"] as Label; if (who != null) ApplyPrinterOrderWho(who, pc.Name, working);
                var toggle = card.Controls["toggle"] as Button; if (toggle != null) ApplyPrinterToggle(toggle, pc);
            }
            // 进度行（队列 / 已完成 / 总张数）单独刷新。
            RefreshPrinterProgressText();
        }

        /// <summary>订单在卡片上的标签文字：「尺寸=订单号」；没有尺寸时只显示订单号，没有订单号就返回空。</summary>
        private static string OrderTagText(OrderInfo o)
        {
            if (o == null) return "";
            if (string.IsNullOrEmpty(o.Id)) return "";
            // Example: Size "A4", Id "1001" gives "A4=1001"; an empty size gives just "1001".
            if (string.IsNullOrEmpty(o.Size)) return o.Id;
            return o.Size + "=" + o.Id;
        }

        /// <summary>每台打印机当前绑定的订单。
        /// <para>先列「打印中」的订单；再补上绑定了这台机器、不是「已完成」、还有照片没打完（或跳过）的订单。</para>
        /// </summary>
        private Dictionary<string, OrderInfo> BuildWorkingOrderMap()
        {
            // Keys ignore case, matching the case-insensitive printer name comparisons used
            // elsewhere in this form.
            var working = new Dictionary<string, OrderInfo>(StringComparer.OrdinalIgnoreCase);
            if (_orders == null) return working;
            foreach (var o in _orders)
            {
                // First pass: the printing status wins. If two printing orders name the same
                // printer, the earlier one in _orders is kept.
                if (o == null || o.Status != "打印中") continue;
                var pname = BoundPrinterName(o);
                if (!string.IsNullOrEmpty(pname) && !working.ContainsKey(pname)) working[pname] = o;
            }

            foreach (var o in _orders)
            {
                if (o == null) continue;
                // Second pass: finished orders and orders with no pages never claim a printer.
                if (o.Status == "已完成") continue;
                if (o.Pages == null || o.Pages.Count == 0) continue;
                var pname = BoundPrinterName(o);
                if (string.IsNullOrEmpty(pname)) continue;
                // 已经被「打印中」订单占用的机器不再列候选（防重复）
                if (working.ContainsKey(pname)) continue;
                bool allDone = true;
                foreach (var p in o.Pages)
                {
                    // A page counts as done only when it is completed or skipped; a null page
                    // counts as not done. Example: pages [done, skipped] are skipped here, while
                    // [done, ready] binds the order.
                    if (p == null || (p.Status != "打印完成" && p.Status != StatusSkipped)) { allDone = false; break; }
                }
                if (allDone) continue;
                working[pname] = o;
            }
            return working;
        }

        /// <summary>卡片上「当前订单」一栏：空闲显示灰色，「打印中」的订单蓝色，其它绑定订单深色；提示里带状态和总进度。</summary>
        private void ApplyPrinterOrderWho(Label who, string printerName, Dictionary<string, OrderInfo> working)
        {
            OrderInfo o;
            if (working == null || string.IsNullOrEmpty(printerName)
                || !working.TryGetValue(printerName, out o) || o == null)
            {
                // The idle state is shown whenever the map has no entry for this printer.
                who.Text = "空闲"; who.ForeColor = Gray;
                if (_statusTip != null) _statusTip.SetToolTip(who, "这台打印机当前没有订单，随时可以接新单。");
                return;
            }
            string id = OrderTagText(o);
            who.Text = id;
            // Blue marks an order actually printing; dark marks one bound in another state, such
            // as paused.
            who.ForeColor = (o.Status == "打印中") ? Blue : Dark;
            if (_statusTip != null)
            {
                int total = o.Pages == null ? 0 : o.Pages.Count;
                // Only completed pages count toward done; skipped ones do not. Example: 10 pages,
                // 7 completed and 1 skipped show "7 / 10".
                int done = o.Pages == null ? 0 : o.Pages.Count(p => p != null && p.Status == "打印完成");
                _statusTip.SetToolTip(who, "这台机器当前的订单：" + id + (o.Laminate ? "（塑封）" : "")
                    + "\r\n状态：" + DisplayStatus(o)
                    + (total > 0 ? "\r\n总进度：已完成 " + done + " / " + total + " 张照片" : ""));
            }
        }

        /// <summary>卡片的「打印进度」行：队列张数 + 已完成 / 本单总张数。</summary>
        private void RefreshPrinterProgressText()
        {
            foreach (var kv in _printerCards)
            {
                string pname = kv.Key.Name;
                var prog = kv.Value.Controls["prog"];
                if (prog == null) continue;
                // -1 means no live state is known and is displayed as "?".
                int queued = -1;
                var live = LiveState(pname); if (live != null) queued = live.JobCount;
                int done = 0, total = 0;
                int[] pr;
                // pr[0] is done and pr[1] is total; a missing or short entry leaves both at 0.
                if (_printerProgress.TryGetValue(pname, out pr) && pr != null && pr.Length >= 2) { done = pr[0]; total = pr[1]; }
                prog.Text = "队列 " + (queued < 0 ? "?" : queued.ToString()) + "  |  完成 " + done + " / " + total;
                // Blue only when the Windows queue holds jobs; both zero and unknown are gray.
                prog.ForeColor = queued > 0 ? Blue : Gray;
            }
        }

        /// <summary>接单状态按钮的个性化样式：「正常」是绿底，「停用」是淡红底。</summary>
        private void ApplyPrinterToggle(Button btn, PrinterConfig pc)
        {
            btn.Text = pc.Enabled ? "正常" : "停用";
            btn.ForeColor = pc.Enabled ? Green : Red;
            // Light tints of green or red pair with the border color set on the next line.
            btn.BackColor = pc.Enabled ? Color.FromArgb(234, 247, 238) : Color.FromArgb(253, 234, 234);
            btn.FlatAppearance.BorderColor = pc.Enabled ? Green : Red;
            if (_statusTip != null)
                _statusTip.SetToolTip(btn, pc.Enabled
                    ? "当前「正常」接单。点击停用：不会打断正在这台机器上打印的订单，它会照常把本单剩余照片全部打完；之后不再给它分配任何新订单。"
                    : "当前「停用」，不接新订单（停用前已开始打印的订单仍会打完）。点击恢复正常接单。");
        }

        // ---- 每机接单状态：正常 <-> 停用 ----
        /// <summary>点击按钮：把这台打印机的接单状态在「正常 / 停用」之间切换（只影响这台机器）。
        /// 停用只影响这台机器：不再给它分配新订单；「正在打印」的订单会照常打完。</summary>
        private void PrinterToggle_Click(object sender, EventArgs e)
        {
            var btn = sender as Button;
            // The toggle button's Tag carries the printer config; clicks on buttons without one
            // are ignored.
            var pc = btn == null ? null : btn.Tag as PrinterConfig;
            if (pc == null) return;

            // The new state is the opposite of the current one. Messages are chosen from it before
            // it is stored.
            bool enable = !pc.Enabled; // 点一次切换「正常 <-> 停用」
            if (!enable)
            {
                var running = _orders.Where(x => x.Status == "打印中"
                    && string.Equals(x.PrinterName, pc.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                // When several orders are printing on this printer, only the first one is named.
                if (running.Length > 0)
                    lblStatus.Text = "打印机 [" + pc.Name + "] 已停用；订单 [" + running[0].Id + "] 会照常打完剩余照片，之后该打印机不再接收任何新订单。";
                else
                    lblStatus.Text = "打印机 [" + pc.Name + "] 已停用，不再接新订单。";
            }
            else
            {
                lblStatus.Text = "打印机 [" + pc.Name + "] 已恢复正常接单。";
            }

            // The state is saved right away, so it survives a restart before the next config save.
            pc.Enabled = enable;
            AppConfig.Save(_cfg);
            RefreshPrinterCards();
            PrintEngine.LogLine("打印机 [" + pc.Name + "] 接单状态切换为 " + (pc.Enabled ? "正常" : "停用") + "。");

            // 刚恢复时立刻触发一次状态查询，不用等下一次轮询
            if (enable)
            {
                // 上次判定为脱机 / 再也没看到机器的记录先清掉
                _noSnapSince.Remove(pc.Name);
                // A busy flag with no printing order behind it would otherwise keep blocking the
                // re-enabled printer.
                ClearStaleBusy(pc.Name);   // 残留的「正在打印」标记先消掉
                QueryPrinterStatus();
                // Dispatch is only nudged when printing is neither paused nor stopped; workers are
                // created only in auto mode but woken either way.
                if (!_paused && !_stoppedAll)
                {
                    if (_autoRunning) EnsureWorkers();
                    WakeWorkers();
                }
                // 不管是否立刻派单，都把当前状态写进活动日志，切换不会完全静默。
                PrintEngine.LogLine("打印机 [" + pc.Name + "] 恢复接单，当前状态：" + PrinterBlockReason(pc.Name));
            }
        }

        /// <summary>清掉残留的「正在打印」标记：机器被标成忙，但内存里没有任何「打印中」订单绑在它上面。
        /// 只查内存里的订单，不询问 Windows 打印机队列。</summary>
        private void ClearStaleBusy(string name)
        {
            // Returns early when the printer is not busy, so normal re-enables change nothing.
            if (string.IsNullOrEmpty(name) || !IsBusy(name)) return;
            if (_orders.Any(o => o != null && o.Status == "打印中"
                && string.Equals(o.PrinterName, name, StringComparison.OrdinalIgnoreCase))) return;
            // The busy flag is cleared only after confirming no printing order names this printer.
            SetBusy(name, false);
            try { PrintEngine.ClearPhase(name); } catch { }
            PrintEngine.LogLine("打印机 [" + name + "] 恢复接单：清掉残留的「忙」标记（没有订单在它上面打印）。");
        }

        /// <summary>把这台打印机当前「为什么不派单」说成人话。</summary>
        private string PrinterBlockReason(string name)
        {
            // Checks run top to bottom and only the first match is reported, so a printer that is
            // both disabled and offline is reported as disabled.
            var pc = FindPrinterConfig(name);
            if (pc == null) return "配置里已经没有这台机器（列表被设置窗口重建过）";
            if (!pc.Enabled) return "配置里仍然是「停用」，界面这次没写进去";
            if (string.IsNullOrEmpty(pc.SupportedSize)) return "没有设置「支持尺寸」，任何订单都不会派给它";
            if (IsBusy(name)) return "本软件仍标记为「正在打印」";
            if (_jumpBusy.Contains(name)) return "有插队任务（重打 / 打印选中）正在等这台机器";
            if (IsPrinterReserved(name, null)) return "被某个「暂停打印」的订单保留着，要先还原或继续那一单";
            var held = PrinterOwner(name, null);
            if (held != null) return "被订单 [" + held.Id + "] 绑定（" + DisplayStatus(held) + "），它没打完 / 没还原前不接新单";
            var prob = ProblemHolder(name);
            if (prob != null) return "被「异常处理」订单 [" + prob.Id + "] 占着，等补打失败或还原";
            if (IsOffline(name)) return "Windows 报告这台打印机脱机";
            var hw = LiveErrorFresh(name);
            // A hardware warning blocks only while it has not been ignored through the tag click.
            if (!string.IsNullOrEmpty(hw) && !_ignoreHwError.Contains(name)) return "硬件告警：" + hw;
            var live = LiveState(name);
            if (live != null && live.JobCount > 0) return "Windows 队列里还有 " + live.JobCount + " 个作业没出完";
            // Reached only when every earlier check passed.
            if (!_autoRunning && !_manualRunning) return "当前没有启动「自动打印 / 手动打印」，不会自动派单";
            return "可接单（若之后仍然不派单，请把这段日志发回来）";
        }

        /// <summary>
        /// 打印机标签点击：有硬件告警时切换忽略 / 恢复检测。
        /// <para>没有硬件告警时：若打印线程无响应，给出强制复位入口；若 Windows 队列里有任务、
        /// 却没有订单在这台机器上打印，可取消本软件提交的残留任务。</para>
        /// </summary>
        private void PrinterTag_Click(object sender, EventArgs e)
        {
            var tag = sender as Label;
            if (tag == null || tag.Parent == null) return;
            // The card's Tag holds the printer name as a string, unlike the toggle button, whose
            // Tag is the config.
            string pname = tag.Parent.Tag as string;
            if (string.IsNullOrEmpty(pname)) return;
            var pc = _cfg.Printers.FirstOrDefault(x => x != null && string.Equals(x.Name, pname, StringComparison.OrdinalIgnoreCase));
            if (pc == null) return;
            string err = LiveError(pc.Name);
            if (string.IsNullOrEmpty(err))
            {
                // 没有硬件告警：若是「打印线程无响应」就给强制复位入口。
                string phase = pc.Enabled ? StalledPhase(pc.Name) : null;
                if (!string.IsNullOrEmpty(phase))
                {
                    // The default button is No, so pressing Enter does not trigger the reset.
                    if (UiMsg.Show("打印机 [" + pc.Name + "] 显示「打印线程无响应」，停在「" + phase + "」。"
                        + "\r\n\r\n这通常是打印驱动 / Windows 打印服务假死，卡住的是【本软件内部状态】，"
                        + "所以重启打印机、清空队列、能打测试页都不会让它恢复。"
                        + "\r\n\r\n「是」= 强制复位：请求暂停这台机器上的订单、取消本软件提交但还没出纸的作业、"
                        + "清掉「正在打印」标记和告警；已打印的张数不会丢，点订单卡片 ▶ 即可续打。"
                        + "\r\n「否」= 不做任何操作。"
                        + "\r\n\r\n复位前请先确认打印机队列已空、也不会再出纸，避免把正在出的那一张取消掉。",
                        "强制复位打印线程状态", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    {
                        ForceResetStalledPrinter(pc.Name);
                    }
                    // Cards are repainted whether or not the reset was confirmed.
                    RefreshPrinterCards();
                    return;
                }

                var live = LiveState(pc.Name);
                int queued = live == null ? 0 : live.JobCount;
                // The cleanup offer appears only when jobs are queued, test mode is off and the
                // printer is not marked busy, so jobs of an active order are not offered.
                if (queued > 0 && !PrintEngine.TestMode && !IsBusy(pc.Name))
                {
                    if (UiMsg.Show("打印机 [" + pc.Name + "] 的 Windows 队列里有 " + queued + " 个任务，"
                        + "但当前没有订单在这台机器上打印。\r\n\r\n"
                        + "「是」= 取消其中【本软件提交】的残留任务（别的软件 / 别的电脑派的不会动）；\r\n"
                        + "「否」= 不做任何操作。", "清理残留打印任务",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    {
                        int canceled = PrintEngine.CancelPrinterResidualJobs(pc.Name);
                        // A result of 0 is reported as all queued jobs belonging to other programs
                        // or computers.
                        lblStatus.Text = canceled > 0
                            ? "已取消打印机 [" + pc.Name + "] 上 " + canceled + " 个本软件的残留任务。"
                            : "队列里的 " + queued + " 个任务都不是本软件提交的（别的程序 / 别的电脑），未做改动。";
                    }
                    RefreshPrinterCards();
                    return;
                }
                // Reached when there is no warning, no stall and no leftover jobs.
                lblStatus.Text = "打印机 [" + pc.Name + "] 当前没有硬件告警；点标签只在出现「缺纸 / 卡纸 / 门未关」时才有作用。";
                return;
            }
            // Each click flips whether this printer's current warning is ignored.
            if (_ignoreHwError.Contains(pc.Name)) _ignoreHwError.Remove(pc.Name);
            else _ignoreHwError.Add(pc.Name);
            bool ignored = _ignoreHwError.Contains(pc.Name);
            lblStatus.Text = ignored
                ? "已忽略打印机 [" + pc.Name + "] 的「" + err + "」告警，仍会给它派单；告警消失后自动恢复检测。"
                : "已恢复打印机 [" + pc.Name + "] 的「" + err + "」检测，处理前不再给它派单。";
            PrintEngine.LogLine("打印机 [" + pc.Name + "] 硬件告警「" + err + "」" + (ignored ? "已人工忽略。" : "已恢复检测。"));
            RefreshPrinterCards();
            // Ignoring may unblock dispatch, so workers are woken; restoring detection needs no
            // wake.
            if (ignored && !_paused && !_stoppedAll) WakeWorkers();
        }

        /// <summary>强制复位一台「打印线程无响应」的机器：
        /// 暂停该机的「打印中」订单、取消本软件提交、仍留在队列里的作业、
        /// 清掉「正在打印」标记与卡住记录。已完成张数保留。</summary>
        private void ForceResetStalledPrinter(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Materialized first because the loop changes the statuses the filter tests, and the
            // list is reused for the count and for Contains afterwards.
            var orders = _orders.Where(o => o != null && o.Status == "打印中"
                && string.Equals(o.PrinterName, name, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var ord in orders)
            {
                // Cancellation is only requested; the worker still holding the order finishes on
                // its own later pass, as the log line says.
                PrintEngine.RequestCancelOrder(ord);
                foreach (var p in ord.Pages)
                    if (p != null && p.Status == "正在打印") p.Status = "就绪";
                ord.Status = "已暂停";
                // Reserving the printer for the paused order stops other orders from taking it
                // until that order is resumed or restored.
                ReservePrinter(name, ord);
                UpdateOrderCard(ord);
            }
            int canceled = 0;
            // A failure while cancelling counts as zero cancelled jobs and does not stop the
            // reset.
            try { canceled = PrintEngine.CancelPrinterResidualJobs(name); } catch { }
            SetBusy(name, false);
            try { PrintEngine.ClearPhase(name); } catch { }
            _stalledWorkers.Remove(name);
            // Removes entries keyed by this printer name followed by a vertical bar, compared
            // case-insensitively.
            if (_stallLogged.Count > 0) _stallLogged.RemoveWhere(k => k.StartsWith(name + "|", StringComparison.OrdinalIgnoreCase));
            PrintEngine.LogLine("强制复位：打印机 [" + name + "] 的「打印线程无响应」已人工清除；暂停订单 " + orders.Count
                + " 单，取消本软件残留作业 " + canceled + " 个。等待中的提交线程会在下一轮检测到暂停并正常收尾。");
            lblStatus.Text = "已强制复位打印机 [" + name + "] 的打印线程状态："
                + (orders.Count > 0 ? "订单 " + string.Join("、", orders.Select(o => o.Id).ToArray()) + " 转为「已暂停」，点 ▶ 可续打。" : "没有订单绑定在这台机器上。")
                + (canceled > 0 ? " 已取消 " + canceled + " 个残留作业。" : "");
            // The selected order is reselected only if the reset touched it, so its detail view
            // shows the paused state.
            if (_selected != null && orders.Contains(_selected)) SelectOrder(_selected, false);
        }
    }
}
