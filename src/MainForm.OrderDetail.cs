/*
 * Keeps the print-station views in step with order state. Order cards in flpOrders are restyled
 * from each OrderInfo's pages and status, and selecting an order rebuilds the sheet-card panel
 * flpPhotos in slices of PhotoBatchSize. _photoViewOrder, _photoLoaded and _photoLoadedMap record
 * which order's sheets are shown and how many are loaded, so going back to an order restores up to
 * 50 of its earlier cards. The jump button sets _jumpTarget and loads batch after batch through
 * BeginInvoke until the target card exists, then scrolls to it; while _jumpTarget is non-negative
 * the button is disabled and shows a loading label. A debounced timer reflows cards and filter
 * buttons after a resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Printer
{
    public partial class MainForm
    {
        /// <summary>换列排版（订单卡片变阔/变窄后能整齐回排，不会出现「两张一组」的错位/空洞）。
        /// 只重排订单卡片这一层，不动里头的缩略图——照片任务跑着也没事。</summary>
        void ReflowOrderCards()
        {
            // Returns early when the panel is gone, because the resize timer can still call this
            // after the panel has been torn down.
            if (flpOrders == null || flpOrders.IsDisposed) return;
            // Layout is suspended so that the width changes on every card are laid out once, on
            // ResumeLayout, instead of once per card. The finally block resumes layout even if
            // ApplyOrderCardWidth throws.
            flpOrders.SuspendLayout();
            try
            {
                // Only children tagged with an OrderInfo count as order cards; any other control
                // in the panel keeps its width.
                foreach (Control c in flpOrders.Controls)
                    if (c.Tag is OrderInfo) ApplyOrderCardWidth(c);
            }
            finally { flpOrders.ResumeLayout(); }
        }

        /// <summary>窗口缩放时的防抖换列排版：拖动过程中拖一下就掉的假尺寸不去排版（那会
        /// 「已完成」卡片单列撑满），真正停下来后才整齐列排。</summary>
        void ScheduleReflowOrderCards()
        {
            // Nothing is scheduled while the form closes, so no timer is created that could later
            // fire against disposed controls.
            if (IsDisposed || Disposing) return;
            if (_cardReflowTimer == null)
            {
                // The timer is created once and reused. Each resize restarts its 150 ms countdown,
                // so the reflow runs only after resizing has been quiet for that long.
                _cardReflowTimer = new Timer { Interval = 150 };
                _cardReflowTimer.Tick += (s, e) =>
                {
                    // Stopping first makes the timer one-shot; without this the reflow would
                    // repeat every 150 ms.
                    _cardReflowTimer.Stop();
                    ReflowOrderCards();
                    LayoutStatusFilterButtons();
                    LayoutQueueSearch();
                };
            }
            // Stop then Start resets the countdown: resize events at 0, 100 and 200 ms give a
            // single reflow at about 350 ms.
            _cardReflowTimer.Stop();
            _cardReflowTimer.Start();
        }

        void UpdateOrderCard(OrderInfo o)
        {
            // 订单回到「打印中」状态 ＝ 意图已经兑现：取消时效固定屏蔽（取消后轮询不再
            // 读回取消记录，屏蔽解除后不会覆盖掉这次人工决定）；自动预约屏蔽同样可以解除，
            // 免得超时前状态栏一直误报「等打印机忙完再打」。
            if (o != null && o.Status == "打印中")
            {
                // Both lock fields are cleared at once. An end time of DateTime.MinValue is a time
                // that has already passed.
                o.PendingLocked = false;
                o.PendingLockUntil = DateTime.MinValue;
            }
            // 已完成的订单没有优先可言，清掉残留标记（自动派单本来也跳过它们，照常归位）
            if (o != null && o.Status == "已完成" && o.Priority != 0)
            {
                // Dropping the priority changes the queue ranking, so the queue is rebuilt. The
                // rebuild is handed to PostOnUi rather than run inline, and it is skipped if the
                // form has been disposed by the time it runs.
                o.Priority = 0;
                PostOnUi(() => { if (!IsDisposed) RebuildOrderQueue(); });
            }
            // Cards are matched by reference to this exact OrderInfo object, so a card built for a
            // different instance with the same data is not updated.
            foreach (Control c in flpOrders.Controls)
            {
                if (c.Tag != o) continue;
                // Only pages whose status is exactly "打印完成" count as done. With 12 pages and 5
                // done, the card reads 第 5 张 / 共 12 张 and the bar is filled 5 of 12.
                int total = o.Pages.Count;
                int done = o.Pages.Count(p => p.Status == "打印完成");
                var prog = c.Controls["prog"];
                if (prog != null) prog.Text = $"第 {done} 张 / 共 {total} 张";
                var info = c.Controls["info"];
                if (info != null) info.Text = $"{o.Size}{(o.Laminate ? " · 塑封" : "")}   |   共 {total} 张";
                SetBar(c, "bar", done, total);
                var barHost = c.Controls["bar"];
                var fill = barHost == null ? null : barHost.Controls["barFill"];
                // The fill is a child of the "bar" host. It is red only for failed orders and blue
                // for every other status.
                if (fill != null) fill.BackColor = o.Status == "失败" ? Red : Blue;
                var status = c.Controls["status"];
                if (status != null)
                {
                    string text = DisplayStatusLive(o);
                    // The rank is computed only for priority orders. Rank 2 with status text X
                    // reads "优先2 · X", but the colour is chosen from the text without the prefix.
                    int rank = o.Priority > 0 ? PriorityRank(o) : 0;
                    status.Text = rank > 0 ? $"优先{rank} · {text}" : text;
                    // 等待派单高亮成黄色（需要人工留意）
                    status.ForeColor = StatusColor(text);
                }
                // 状态圆点颜色 + 暂停按钮可用性 + 蓝条颜色
                // Every switch branch assigns all five values, which the compiler requires before
                // they are read below.
                Color dotColor, pauseColor, barColor;
                string pauseText;
                bool pauseEnabled;
                switch (o.Status)
                {
                    case "打印中":
                        // A printing order with a pending cancel turns amber and gets a resume
                        // glyph, because its current sheet is still coming out before it stops.
                        bool cancel = PrintEngine.IsOrderCancelled(o);
                        dotColor   = cancel ? Orange : Blue;
                        pauseColor = cancel ? Orange : Blue;
                        barColor   = cancel ? Orange : Blue;
                        pauseText = cancel ? "▶" : "‖";
                        pauseEnabled = true;
                        break;
                    case "已暂停": dotColor = pauseColor = barColor = Orange; pauseText = "▶"; pauseEnabled = true; break;
                    case "已完成": dotColor = pauseColor = barColor = Green; pauseText = "✓"; pauseEnabled = false; break;
                    // A failed order keeps a red dot and bar, but its resume button is amber and
                    // stays enabled.
                    case "失败":   dotColor = Red;   pauseColor = Orange; barColor = Red;   pauseText = "▶"; pauseEnabled = true; break;
                    default:
                        // Any other status is styled from the displayed status. "待处理" gives an
                        // amber dot and bar; anything else gives a blue dot on a track-coloured
                        // bar. The pause button is gray but still enabled.
                        bool waiting = DisplayStatus(o) == "待处理";
                        dotColor   = waiting ? Orange : Blue;
                        pauseColor = Gray;
                        barColor   = waiting ? Orange : Track;
                        pauseText = "‖"; pauseEnabled = true;
                        break;
                }
                var dot = c.Controls["dot"];
                if (dot != null) dot.ForeColor = dotColor;
                var pauseBtn = c.Controls["pause"];
                if (pauseBtn != null) { pauseBtn.Text = pauseText; pauseBtn.ForeColor = pauseColor; pauseBtn.Enabled = pauseEnabled; }
                var accent = c.Controls["accent"];
                if (accent != null) accent.BackColor = barColor;
                var prio = c.Controls["prio"];
                if (prio != null)
                {
                    bool pr = o.Priority > 0;
                    prio.Text = pr ? "★" : "☆";
                    prio.ForeColor = pr ? Orange : Gray;
                    if (_statusTip != null)
                        _statusTip.SetToolTip(prio, pr ? $"优先第 {PriorityRank(o)} 位（点一下取消优先）"
                            : "点一下设为优先：空闲打印机会先打它。后点的更优先（C > B > A）。");
                }
                var printer = c.Controls["printer"];
                if (printer != null)
                {
                    // The checks run in order: no printer, printing with a pending cancel,
                    // printing, then any other status. The cancel check must come before the plain
                    // printing check, since both match the status 打印中.
                    if (string.IsNullOrEmpty(o.PrinterName))
                    { printer.Text = "打印机：待分配"; printer.ForeColor = Gray; }
                    else if (o.Status == "打印中" && PrintEngine.IsOrderCancelled(o))
                    { printer.Text = "● 暂停中：" + o.PrinterName + "（当前相纸出完即停）"; printer.ForeColor = Orange; }
                    else if (o.Status == "打印中")
                    { printer.Text = "● 正在打印：" + o.PrinterName; printer.ForeColor = Blue; }
                    else
                    { printer.Text = "打印机：" + o.PrinterName; printer.ForeColor = Gray; }
                    if (_statusTip != null) _statusTip.SetToolTip(printer, printer.Text);
                }
                // 备注按钮（卡片右上角）：有备注显示红色
                var note = c.Controls["note"];
                if (note != null)
                {
                    // A remark made only of whitespace counts as no note. The tooltip shows the
                    // trimmed remark.
                    bool hasNote = !string.IsNullOrWhiteSpace(o.Remark);
                    note.ForeColor = hasNote ? NoteRed : Gray;
                    if (_statusTip != null)
                        _statusTip.SetToolTip(note, hasNote
                            ? "备注：" + o.Remark.Trim() + "\r\n（点一下修改或清空；已印出的标签不会重打）"
                            : "点一下写备注（与「手动打印」弹窗里的备注是同一份，会印在分拣标签上）。");
                }
                // In batch mode the batch visual is applied after the regular styling, on top of
                // it.
                if (_orderBatchMode) ApplyCardBatchVisual(c, o);
            }
            // The filter and the change-printer button are refreshed once after the loop, not once
            // per matched card.
            ApplyStatusFilter();
            RefreshChangePrinterButton();
            // State is saved on every update except while a scan runs. The pending flag from
            // IsPending is stored together with the listening folder.
            if (!_scanning) OrderStateStore.Record(o, _cfg.ListeningFolder, IsPending(o));
        }

        /// <summary>
        /// forceRebuild redraws the photo panel for the order already shown. Without it, choosing
        /// the same order again refreshes only the header and returns early.
        /// </summary>
        void SelectOrder(OrderInfo o, bool forceRebuild = false)
        {
            // 换订单就把旧订单的选择清掉，免得多选计数和「批量重打」的范围对不上
            if (_photoViewOrder != null && !ReferenceEquals(_photoViewOrder, o))
            {
                // Before switching, the old order's loaded card count is saved in _photoLoadedMap,
                // so returning to it can restore that position.
                _photoLoadedMap[_photoViewOrder] = _photoLoaded;
                _selectedPhotos.Clear();   // ← 仅换订单时清空（不放在 ApplyPhotoSelection 里，免得勾选后自动滚动把其他照片的勾选冲掉）
                if (_multiSelect) SetMultiSelect(false);
            }
            _selected = o;
            RefreshOrderCardSelection();   // 原子化：取消旧卡片 + 高亮新卡片，绝不闪烁
            lblOrderId.Text = OrderTagText(o);
            // 订单头右侧小字段：只留「塑封」「暂停」这种需要现场人工留意的标签
            // （塑封：这完要去塑封机过一遍；暂停：取消按钮按下了还没出完当前相纸）
            bool orderCancel = o.Status == "打印中" && PrintEngine.IsOrderCancelled(o);
            // Laminate takes precedence, so a laminated order shows "塑封" even when paused.
            // Otherwise "暂停" appears for paused orders or for printing orders with a pending
            // cancel, and empty text hides the label.
            lblOrderTag.Text = o.Laminate ? "塑封" : (o.Status == "已暂停" || orderCancel ? "暂停" : "");
            _orderTagWanted = lblOrderTag.Text.Length > 0;
            lblOrderTag.Visible = _orderTagWanted;  // 空标签不显示；文字宽度由 LayoutOrderHeader 动态计算
            LayoutOrderHeader();
            // Photos per sheet is clamped to at least 1, so any result below 1 counts as one photo
            // per sheet.
            int per = SizeProfiles.GetPhotosPerSheet(o.Size);
            if (per < 1) per = 1;
            string unitName = SheetUnitName(o);
            CountSheets(o, out int sheets, out int showTotal, out int fails, out int skipTotal);
            // The printed count is the shown total minus skipped sheets, never below 0: a total of
            // 10 with 3 skipped reports 7 printed.
            int doneCount = Math.Max(0, showTotal - skipTotal);
            string statusText = DisplayStatusLive(o);
            // Optional segments appear only when they apply: the photo count when a sheet holds
            // more than one photo, failures and skips when non-zero, the problem text only in the
            // two exception states, and the printer once one is assigned.
            lblOrderStatus.Text = $"状态：{statusText}   |   尺寸：{o.Size}   |   共 {sheets} {unitName}" +
                (per > 1 ? $"（{o.Pages.Count} 张照片）" : "") +
                $"   |   已打印 {doneCount} {unitName}" +
                (fails > 0 ? $"   |   失败 {fails} {unitName}" : "") +
                (skipTotal > 0 ? $"   |   跳过 {skipTotal} {unitName}" : "") +
                (((statusText == "异常处理" || statusText == "异常订单") && !string.IsNullOrEmpty(o.Problem)) ? "   |   异常：" + o.Problem : "") +
                (string.IsNullOrEmpty(o.PrinterName) ? "" : "   |   打印机：" + o.PrinterName);
            if (_statusTip != null) _statusTip.SetToolTip(lblOrderStatus, lblOrderStatus.Text);
            UpdateOrderProgress(o);
            RefreshChangePrinterButton();
            // The early return keeps the loaded cards, the scroll position and the selection when
            // the same order is chosen again.
            if (ReferenceEquals(_photoViewOrder, o) && !forceRebuild) return;

            int total = SheetTotal(o);
            // remember is how many cards to preload. A forced rebuild of the same order uses the
            // current count; otherwise the saved count is used, which is 0 for an order never
            // shown. It is then capped at the total and at 50, so a saved 80 of 120 reloads 50.
            int remember = 0;
            if (forceRebuild && ReferenceEquals(_photoViewOrder, o))
                remember = Math.Min(_photoLoaded, total);   // 多选/批量刷新仍沿用「记住位置」
            else
                _photoLoadedMap.TryGetValue(o, out remember);
            if (remember > total) remember = total;
            if (remember > 50) remember = 50;
            _photoViewOrder = o;
            // Reset to 0 because the panel is emptied below and AppendPhotoBatch adds cards
            // starting from _photoLoaded.
            _photoLoaded = 0;
            // Clearing the jump target also makes a queued ContinueJumpLoad stop at its next step.
            _jumpTarget = -1;                                // 正在跳转的那次操作被新订单的重绘打断了
            flpPhotos.AutoScrollPosition = new Point(0, 0);  // 换订单时滚动条回到顶部（AutoScrollPosition 是绝对坐标，Dock.Fill 的面板不会自己复位）
            flpPhotos.SuspendLayout();
            ClearAndDispose(flpPhotos);                     // 重绘前清空明细区，避免换订单后残留上一个订单的图片（会卡）
            try
            {                                               // 例外：多选模式下当前订单原地刷新（重打/救亡/跳过）——
                // The do-while always loads at least one batch, even when remember is 0. If
                // PhotoBatchSize were 20, a remember of 45 would load three batches (60 cards, or
                // fewer if the order has fewer).
                do                                          // 保留多选状态、已勾选集合和加载位置，只刷新状态/缩略图
                    AppendPhotoBatch(o);
                while (_photoLoaded < remember);
            }
            finally { flpPhotos.ResumeLayout(); }
            RefreshFailedButton();
            RefreshMultiBar();
            RefreshJumpButton();
        }

        /// <summary>
        /// Appends the cards from _photoLoaded up to PhotoBatchSize more and rebuilds the sheet
        /// units on each call. The end is clamped to the total, so a call made when everything is
        /// loaded adds nothing.
        /// </summary>
        void AppendPhotoBatch(OrderInfo o)
        {
            var units = BuildSheetUnits(o);
            int total = units.Count;
            int start = _photoLoaded, end = Math.Min(start + PhotoBatchSize, total);
            flpPhotos.SuspendLayout();
            try
            {
                for (int i = start; i < end; i++)
                {
                    var card = CreatePhotoCard(units[i], o);
                    // A unit without photos produces no card and is skipped.
                    if (card != null) flpPhotos.Controls.Add(card);
                }
            }
            finally { flpPhotos.ResumeLayout(); }
            // _photoLoaded advances by the number of units processed, not by the number of cards
            // added.
            _photoLoaded = end;
            EnsureLoadMoreButton();
            // The text is updated only while sheets remain. Once all are loaded, the
            // RefreshJumpButton call below runs LayoutLoadMoreButton, which hides the button.
            if (_photoLoaded < total) _btnLoadMore.Text = $"继续加载（已显示 {_photoLoaded} / {total}）";
            RefreshJumpButton();
            UpdateOrderProgress(o);
            RefreshMultiBar();
        }

        /// <summary>右上角按钮栏（[跳转打印中][继续加载]）。两个按钮都是随手按出来、
        /// 带动作的，所以放在一个 FlowLayoutPanel 里依次并排。</summary>
        void EnsurePhotoButtonHost()
        {
            // Created only once; later calls reuse the same host panel inside orderHeader.
            if (_pnlPhotoButtons != null) return;
            _pnlPhotoButtons = new FlowLayoutPanel
            {
                Name = "photoBtns", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.Transparent, Top = 56,
                Anchor = AnchorStyles.Top | AnchorStyles.Right, Visible = false
            };
            orderHeader.Controls.Add(_pnlPhotoButtons);
        }

        void EnsureLoadMoreButton()
        {
            if (_btnLoadMore != null) return;
            // The host must exist first, because the button is added to _pnlPhotoButtons.
            EnsurePhotoButtonHost();
            _btnLoadMore = new Button { Name = "loadMore", Text = "继续加载", FlatStyle = FlatStyle.Flat, BackColor = Blue, ForeColor = Color.White, Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold), Height = 26, Margin = new Padding(0, 0, 0, 0) };
            _btnLoadMore.AutoSize = false;   // 宽度按文字测量，见 LayoutLoadMoreButton
            _btnLoadMore.FlatAppearance.BorderSize = 0;
            // Each click appends one more batch for whichever order is shown at that moment.
            _btnLoadMore.Click += (s, e) => { if (_photoViewOrder != null) AppendPhotoBatch(_photoViewOrder); };
            _pnlPhotoButtons.Controls.Add(_btnLoadMore);
        }

        void EnsureJumpButton()
        {
            if (_btnJumpPrinting != null) return;
            EnsurePhotoButtonHost();
            _btnJumpPrinting = new Button { Name = "jumpPrinting", Text = "跳转打印中", FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Blue, Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold), Height = 26, Margin = new Padding(0, 0, 6, 0), Visible = true };
            _btnJumpPrinting.AutoSize = false;
            _btnJumpPrinting.FlatAppearance.BorderSize = 1;
            _btnJumpPrinting.FlatAppearance.BorderColor = Blue;
            if (_statusTip != null) _statusTip.SetToolTip(_btnJumpPrinting, "一次加载到「正在打印」的那张相纸（中间的卡片也会全部显示出来），\r\n然后把滚动条拉到底，直接看正在出片的那一张。");
            // The handler reads _photoViewOrder when clicked, not when the button was created.
            _btnJumpPrinting.Click += (s, e) => JumpToPrinting(_photoViewOrder);
            _pnlPhotoButtons.Controls.Add(_btnJumpPrinting);
            // 「跳转打印中」排在「继续加载」左边（「继续加载」由 EnsureLoadMoreButton 后加进去）
            if (_pnlPhotoButtons.Controls.GetChildIndex(_btnJumpPrinting) != 0)
                _pnlPhotoButtons.Controls.SetChildIndex(_btnJumpPrinting, 0);
        }

        /// <summary>右上角按钮栏在「订单头」右侧——推到最右（离窗口右边留 14px 呼吸距）。</summary>
        void LayoutLoadMoreButton()
        {
            if (orderHeader == null || orderHeader.IsDisposed || _pnlPhotoButtons == null) return;
            // canLoadMore is true while some sheets are not yet loaded. The jump button also stays
            // visible while a jump runs, even after the last batch has been loaded.
            bool canLoadMore = _photoViewOrder != null && _photoLoaded < SheetTotal(_photoViewOrder);
            bool showLoadMore = _btnLoadMore != null && canLoadMore;
            // 「跳转打印中」只在还能加载更多时显示；正在跳转时保留显示（按钮文字提示「加载中…」）
            bool showJump = _btnJumpPrinting != null && (canLoadMore || _jumpTarget >= 0);
            bool any = showLoadMore || showJump;
            // Each property is compared before it is assigned, so repeated refreshes leave
            // unchanged controls alone.
            if (_pnlPhotoButtons.Visible != any) _pnlPhotoButtons.Visible = any;
            if (_btnLoadMore != null)
            {
                if (_btnLoadMore.Visible != showLoadMore) _btnLoadMore.Visible = showLoadMore;
                if (showLoadMore)
                {
                    // AutoSize is off, so the width is the measured text plus 22 px: text 90 px
                    // wide gives a 112 px button.
                    int w = TextRenderer.MeasureText(_btnLoadMore.Text, _btnLoadMore.Font).Width + 22;
                    if (_btnLoadMore.Width != w) _btnLoadMore.Width = w;
                }
            }
            if (_btnJumpPrinting != null)
            {
                if (_btnJumpPrinting.Visible != showJump) _btnJumpPrinting.Visible = showJump;
                if (showJump)
                {
                    int w = TextRenderer.MeasureText(_btnJumpPrinting.Text, _btnJumpPrinting.Font).Width + 22;
                    if (_btnJumpPrinting.Width != w) _btnJumpPrinting.Width = w;
                }
            }
            if (!any) return;
            // While the header is narrower than 200 px, the panel keeps its previous position.
            if (orderHeader.ClientSize.Width < 200) return;   // 折叠态时不动
            // Layout is forced so the AutoSize panel reports the width of its current buttons. If
            // it still reports 0, its preferred width is used instead.
            _pnlPhotoButtons.PerformLayout();
            int w2 = _pnlPhotoButtons.Width;                  // AutoSize 后的实际宽度（WinForms 子控件正确报）
            if (w2 <= 0) w2 = _pnlPhotoButtons.GetPreferredSize(Size.Empty).Width;
            // The panel is aligned right with a 14 px gap: a header 800 wide and a panel 200 wide
            // put Left at 586. The value is clamped at 0.
            int left = orderHeader.ClientSize.Width - 14 - w2;
            if (left < 0) left = 0;
            if (_pnlPhotoButtons.Left != left) _pnlPhotoButtons.Left = left;
            // 状态文字防长文本被右侧按钮栏挡住：按钮栏和状态文字处在同一高度时，
            // 把状态文字的宽度收窄到按钮栏左边（留 10px 余量），文字就会换行，不被按钮栏压住。
            if (lblOrderStatus != null && _pnlPhotoButtons.Top < lblOrderStatus.Bottom)
            {
                int allow = left - lblOrderStatus.Left - 10;
                if (allow < 60) allow = 60;
                if (lblOrderStatus.Width > allow) lblOrderStatus.Width = allow;
            }
        }

        /// <summary>跳转目标页：有「打印中」的那一张单就返回它（页号）；
        /// 没有打印中却已经有打完的单：返回「下一张出纸单」（打印机空转时就是接下来要出
        /// 的那张）；完全没开始过：返回 -1。</summary>
        static int FindPrintingCardIndex(List<SheetUnit> units)
        {
            // Scans from the end, so the last printing unit wins. If none is printing, the result
            // is the unit after the last one with done photos, clamped to the last index. With 10
            // units where units 0–3 have done photos, the result is 4; if unit 9 has done photos,
            // it is 9.
            if (units == null || units.Count == 0) return -1;
            for (int i = units.Count - 1; i >= 0; i--)
                if (units[i].AnyPrinting) return i;
            for (int i = units.Count - 1; i >= 0; i--)
                if (units[i].DoneCount > 0) return Math.Min(i + 1, units.Count - 1);
            return -1;
        }

        void RefreshJumpButton()
        {
            // With no order shown only the layout runs, so the jump button is never created.
            if (_photoViewOrder == null)
            {
                LayoutLoadMoreButton();
                return;
            }
            EnsureJumpButton();
            // The button is disabled while a jump runs, so a second jump cannot start over the
            // first.
            bool busy = _jumpTarget >= 0;
            string label = busy ? "加载中…" : "跳转打印中";
            if (_btnJumpPrinting.Text != label) _btnJumpPrinting.Text = label;
            _btnJumpPrinting.Enabled = !busy;
            LayoutLoadMoreButton();
        }

        void JumpToPrinting(OrderInfo o)
        {
            // Requests for any order other than the one shown are ignored.
            if (o == null || _photoViewOrder != o) return;
            int idx = FindPrintingCardIndex(BuildSheetUnits(o));
            if (idx < 0)
            {
                lblStatus.Text = $"订单 [{o.Id}] 还没有开始打印，暂时没有可定位的照片；开始打印后点「跳转打印中」会直接跳到正在出片的那一张。";
                return;
            }
            // A card that is already loaded is scrolled to at once: with 40 loaded, index 25 needs
            // no more loading.
            if (_photoLoaded > idx)
            {
                ScrollPhotosTo(idx);
                return;
            }
            // Otherwise the target is recorded and the button is put into its busy state before
            // loading starts. ContinueJumpLoad reads _jumpTarget to decide whether to go on.
            _jumpTarget = idx;
            _btnJumpPrinting.Text = "加载中…";
            _btnJumpPrinting.Enabled = false;
            LayoutLoadMoreButton();
            ContinueJumpLoad(o);
        }

        /// <summary>分批加载直到目标页接上；UI 事件队列顺手处理别的点击，中途换订单就停。
        /// 接上之后再滚到目标卡片（见 ScrollPhotosTo）。</summary>
        void ContinueJumpLoad(OrderInfo o)
        {
            if (IsDisposed || Disposing) return;
            // A cleared target means the jump was cancelled, for example by SelectOrder, so only
            // the button is restored.
            if (_jumpTarget < 0) { RefreshJumpButton(); return; }
            // A different order is now shown, so the jump is dropped.
            if (_photoViewOrder != o) { _jumpTarget = -1; RefreshJumpButton(); return; }
            AppendPhotoBatch(o);
            int total = SheetTotal(o);
            // Loading continues while the target is not yet loaded and sheets remain. Each next
            // batch is queued with BeginInvoke, so the UI handles other input between batches
            // instead of blocking.
            if (_photoLoaded <= _jumpTarget && _photoLoaded < total)
            {
                try { BeginInvoke((Action)(() => ContinueJumpLoad(o))); }
                catch { _jumpTarget = -1; }
                return;
            }
            // The target is copied before it is cleared, so the button returns to normal before
            // the scroll.
            int target = _jumpTarget;
            _jumpTarget = -1;
            RefreshJumpButton();
            ScrollPhotosTo(target);
        }

        /// <summary>滚动到指定照片卡片：先排版再 ScrollControlIntoView；
        /// 目标是最后一张卡片时再补一次绝对落底兜底。</summary>
        void ScrollPhotosTo(int index)
        {
            // The index is clamped to the cards that exist.
            if (flpPhotos == null || flpPhotos.IsDisposed || flpPhotos.Controls.Count == 0) return;
            if (index < 0) index = 0;
            if (index >= flpPhotos.Controls.Count) index = flpPhotos.Controls.Count - 1;
            // Layout is forced so card positions are current before scrolling.
            flpPhotos.PerformLayout();
            flpPhotos.ScrollControlIntoView(flpPhotos.Controls[index]);
            // For the last card the panel is also scrolled to its vertical maximum, so the bottom
            // edge is reached.
            if (index >= flpPhotos.Controls.Count - 1)
                flpPhotos.AutoScrollPosition = new Point(0, flpPhotos.VerticalScroll.Maximum);
        }

        /// <summary>为一张「出纸单」创建卡片。单联订单一张卡对应一张照片；
        /// 多联订单一张卡对应一张相纸（一图一钮一日志）。</summary>
        Panel CreatePhotoCard(SheetUnit unit, OrderInfo o)
        {
            PhotoPage first = unit.Photos.Count > 0 ? unit.Photos[0] : null;
            if (first == null) return null;
            bool allDone = unit.AllDone;
            bool anyFailed = unit.AnyFailed;
            bool anyPrinting = unit.AnyPrinting;
            bool anySkip = unit.ShowSkipped;
            bool anyAbnormal = anyFailed && unit.AnyPhotoAbnormal;   // 照片坏≠机器故障（自己的底色）
            // The state colour is chosen in this order: printing, all done, abnormal photo,
            // failed, skipped, otherwise gray. A sheet with one photo printing and one failed
            // shows blue.
            Color stateColor = anyPrinting ? Blue
                : allDone ? Green
                : anyAbnormal ? PhotoAbnormalColor
                : anyFailed ? Red
                : anySkip ? SkipColor
                : Gray;

            bool landscape = SizeProfiles.PhotoIsLandscape(o.Size);
            const int thumbW = 138;   // 缩略区域最大宽度（除去边框和内边距后的可用宽度）

            // Multi-photo sheets get a height computed for a 138 px wide preview; single photos
            // use 86 px when landscape and 116 px when portrait.
            int thumbH = unit.Multi ? SheetPreviewHeight(o.Size, thumbW)
                        : (landscape ? 86 : 116);
            // Everything below the thumbnail moves down by thumbExtra: a 116 px portrait thumbnail
            // moves it down 30 px.
            int thumbExtra = thumbH - 86;   // 相对于 86 高度的缩略图比例，用来把下方标题/重打信息整体往下挪
            string logText = ReprintLogText(o, unit);
            bool hasLog = logText != NoReprintText;
            Size logSize = TextRenderer.MeasureText(logText, hasLog ? CardFont8B : CardFont8, new Size(138, 0), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            // The log area is at least 30 px tall, and any extra grows the card. A measured height
            // of 46 gives logHeight 52 and logExtra 22, so a portrait card is 240 + 30 + 22 = 292
            // px tall.
            int logHeight = Math.Max(30, logSize.Height + 6);   // 至少两行（重打记录文字高度预留）
            int logExtra = logHeight - 30;

            var card = new BufferedPanel
            {
                Width = 156, Height = 240 + thumbExtra + logExtra,
                BackColor = anyPrinting ? PrintBg : allDone ? DoneBg : anyFailed ? FailBg : anySkip ? SkipBg : Color.White,
                BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(5), Tag = unit
            };
            // The badge shows the sheet number for multi-photo sheets and the photo index
            // otherwise. Its width is the text plus 6 px, and at least 18.
            string indexText = unit.Multi ? unit.No.ToString() : first.Index.ToString();
            int badgeW = TextRenderer.MeasureText(indexText, CardFont8B).Width + 6;
            if (badgeW < 18) badgeW = 18;
            var idxLabel = new Label { Name = "idx", Text = indexText, Location = new Point(7, 6), Size = new Size(badgeW, 18), TextAlign = ContentAlignment.MiddleCenter, BackColor = stateColor, ForeColor = Color.White, Font = CardFont8B };
            // 多联订单：一张卡片 = 一张相纸，第一张、第二张照片摆进同一张预览。
            Control thumb;
            if (unit.Multi)
            {
                var sheet = new SheetPreviewBox
                {
                    Name = "thumb", BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                    OverlayText = anyPrinting ? "正在打印"
                        : allDone ? "已打印" : anyAbnormal ? "照片异常"
                        : anyFailed ? "打印失败" : anySkip ? StatusSkipped : "",
                    OverlayPrinting = anyPrinting, OverlaySkipped = anySkip, OverlayAbnormal = anyAbnormal, OverlayOk = !anyFailed && !anySkip,
                    First = unit.Photos[0], Second = unit.Photos.Count > 1 ? unit.Photos[1] : null
                };
                ApplySheetMargins(sheet, o.Size);   // 必须先于 SetSlot
                // 单边收缩（右边贴框）；高度按比例自适应（方相纸固定比例）
                sheet.SetSlot(new Rectangle(8, 28, thumbW, thumbH), SheetAspect(o.Size));
                // Thumbnails are requested for every photo on the sheet.
                RequestSheetThumbnails(sheet, unit.Photos, landscape);
                thumb = sheet;
            }
            else
            {
                var pic = new OverlayPictureBox
                {
                    Name = "thumb", SizeMode = PictureBoxSizeMode.Zoom, Image = first.Thumbnail,
                    BackColor = Color.White, FillImage = true,
                    BorderStyle = BorderStyle.None,
                    OverlayText = anyPrinting ? "正在打印"
                        : allDone ? "已打印" : anyAbnormal ? "照片异常"
                        : anyFailed ? "打印失败" : anySkip ? StatusSkipped : "",
                    OverlayPrinting = anyPrinting, OverlaySkipped = anySkip, OverlayAbnormal = anyAbnormal, OverlayOk = !anyFailed && !anySkip,
                    Placeholder = first.Thumbnail == null ? "读取中…" : ""
                };
                // 卡片里的自适应缩略图 = 把高分辨率原图下采样到卡片尺寸（96/138 DPI 量级即可）：
                // 绝不走 Image.FromFile 直出整张原图（6000×9000 点阵 108MB），让 GDI+ 每帧重采样
            pic.SetSlot(new Rectangle(8, 28, thumbW, thumbH));
                // A thumbnail is requested only when none is cached; the placeholder text shows
                // until it arrives.
                if (first.Thumbnail == null) RequestThumbnail(pic, first, landscape);
                thumb = pic;
            }
            if (_statusTip != null && first != null && !string.IsNullOrEmpty(first.FilePath))
                _statusTip.SetToolTip(thumb, Path.GetFileName(first.FilePath));
            // Labels sit at fixed offsets plus thumbExtra; the buttons below also add logExtra.
            var done = new Label { Name = "done", Text = unit.StatusText, Location = new Point(8, 116 + thumbExtra), AutoSize = true, BackColor = card.BackColor, ForeColor = stateColor, Font = CardFont8B };
            var title = new Label { Text = unit.Multi ? $"第 {unit.No} 张相纸" : $"第 {first.Index} 页", Location = new Point(8, 136 + thumbExtra), AutoSize = true, ForeColor = Dark, Font = CardFont9B };
            var kind = new Label { Text = "(PVC)", Location = new Point(102, 137 + thumbExtra), AutoSize = true, ForeColor = Gray, Font = CardFont8 };
            var repTitle = new Label { Name = "repTitle", Text = "重打记录", Location = new Point(8, 158 + thumbExtra), AutoSize = true, ForeColor = hasLog ? ReprintColor : Dark, Font = CardFont9B };
            var repLog = new Label { Name = "repLog", Text = logText, Location = new Point(8, 178 + thumbExtra), Size = new Size(138, logHeight), AutoSize = false, ForeColor = hasLog ? ReprintColor : Gray, Font = hasLog ? CardFont8B : CardFont8 };
            // 重打记录的详细说明藏在悬停提示里，不占卡片空间
            if (_statusTip != null)
            {
                string tip = ReprintLogTooltip(o, unit);
                if (!string.IsNullOrEmpty(tip)) { _statusTip.SetToolTip(repLog, tip); _statusTip.SetToolTip(repTitle, tip); }
            }
            var sel = new Label { Name = "sel", Text = "□ 点击选中", Location = new Point(idxLabel.Right + 3, 6), Size = new Size(Math.Max(40, card.Width - idxLabel.Right - 8), 18), AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, BackColor = card.BackColor, ForeColor = Gray, Font = CardFont8B, Visible = false };
            var reprint = new Button { Name = "reprint", Text = "重打", Location = new Point(8, 210 + thumbExtra + logExtra), Size = new Size(52, 24), BackColor = Blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = CardFont8 };
            reprint.FlatAppearance.BorderSize = 0;
            reprint.Click += (s, e) =>
            {
                // A multi-photo sheet is reprinted as a whole; a single photo is sent to
                // ReprintFailed.
                if (unit.Multi) ReprintSheet(o, unit.Photos); else ReprintFailed(o, first);
            };
            // The skip button is shown only when the sheet has a failure.
            var skipBtn = new Button { Name = "skip", Text = unit.Multi ? "跳过此纸" : "跳过", Location = new Point(66, 210 + thumbExtra + logExtra), Size = new Size(60, 24), BackColor = SkipColor, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = CardFont8, Visible = anyFailed };
            skipBtn.FlatAppearance.BorderSize = 0;
            skipBtn.Click += (s, e) => SkipPhotos(o, unit);
            if (_statusTip != null) _statusTip.SetToolTip(skipBtn, "这张照片不再打印：标记成「已跳过」，之后整单派单、补打失败都不会再打它，\r\n订单可以直接收尾（不会一直卡在「异常处理」）。\r\n点错了想恢复：点订单头的「还原订单」，整单回到可打印状态。");
            // The card, its labels and the thumbnail share one click handler, so a click anywhere
            // except the two buttons goes to PhotoCard_Click.
            EventHandler onCardClick = PhotoCard_Click;
            card.Click += onCardClick; idxLabel.Click += onCardClick; thumb.Click += onCardClick;
            done.Click += onCardClick; title.Click += onCardClick; kind.Click += onCardClick;
            repTitle.Click += onCardClick; repLog.Click += onCardClick; sel.Click += onCardClick;
            card.Controls.AddRange(new[] { idxLabel, sel, thumb, done, title, kind, repTitle, repLog, reprint, skipBtn });
            ApplyPhotoSelection(card, unit);
            // SyncCardBackground runs after the selection step, so the labels take whatever
            // background the card ends up with.
            SyncCardBackground(card);
            return card;
        }

        /// <summary>安全兜底：卡片背景变了但标签底色没跟着换（标签默认白底），
        /// 容易留下矩形底色块。把凡是不等于卡片底色的标签颜色统一收回来。</summary>
        static void SyncCardBackground(Control card)
        {
            if (card == null || card.IsDisposed) return;
            foreach (Control c in card.Controls)
            {
                Label lb = c as Label;
                // Every label except the idx badge takes the card background; buttons and the
                // thumbnail are not touched.
                if (lb == null || lb.Name == "idx") continue;   // 序号徽章保持自己的底色（状态色）
                lb.BackColor = card.BackColor;
            }
        }

        /// <summary>取本张出纸单上每张照片最近 2 条重打记录，
        /// 按「时间|打印机|结果」去重后按时间倒序排列。</summary>
        List<ReprintLogRecord> ReprintLogsOf(OrderInfo o, SheetUnit unit)
        {
            var result = new List<ReprintLogRecord>();
            if (o == null || unit == null || unit.Photos.Count == 0) return result;
            foreach (var p in unit.Photos)
                result.AddRange(ReprintLogStore.Recent(o, p, _cfg.ListeningFolder, 2));
            // Records with the same time, printer and result from different photos of the sheet
            // collapse into one. The result is sorted newest first.
            return result
                .GroupBy(r => r.Time + "|" + r.Printer + "|" + r.Result)
                .Select(g => g.First())
                .OrderByDescending(r => r.Time)
                .ToList();
        }

        /// <summary>卡片上显示的重打记录（最多 2 条，避免下方错位太长）：
        /// 每条只有「时间 机子缩写」两段。</summary>
        string ReprintLogText(OrderInfo o, SheetUnit unit)
        {
            var recs = ReprintLogsOf(o, unit);
            // NoReprintText is returned as a marker: CreatePhotoCard compares the text with it to
            // decide whether a log exists.
            if (recs.Count == 0) return NoReprintText;
            // Shows the two newest records, one per line, each as a short time and a short machine
            // name.
            return string.Join("\r\n", recs.Take(2).Select(r => ShortLogTime(r.Time) + " " + ShortMachine(r.Printer)).ToArray());
        }

    }
}
