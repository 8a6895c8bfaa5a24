/*
 * Drives the order-card list on the main form. Users can edit an order's remark in a modal dialog,
 * or switch to a batch mode where clicking a card adds it to or removes it from a checked set
 * instead of selecting it. Each card's dot, accent strip and background are painted from either
 * that checked state or the order's status. Batch deletion cancels the orders' print jobs and
 * clears them from every map and store through RemoveOrderFromList; a thread-pool thread then
 * deletes the folders with retries and, on failure, rebuilds the order back into the list through
 * PostOnUi. A one-second Windows Forms timer purges orders whose folders were missing in three
 * consecutive background checks, releases expired restore locks and restyles cards whose display
 * status changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Printer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds a modal dialog in code to edit o.Remark. Nothing changes unless the user confirms
        /// with OK and the trimmed text differs ordinally from the current remark; an empty result
        /// is stored as null, so a blank remark and no remark are the same state.
        /// </summary>
        private void EditOrderRemark(OrderInfo o)
        {
            // Returns silently when there is no order or no loaded configuration, so the dialog
            // never opens before _cfg exists.
            if (o == null || _cfg == null)
                return;
            // The using block disposes the dialog and its child controls when the method leaves
            // it; the text box is read before that happens.
            using (Form f = new Form())
            {
                f.Text = "备注";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                f.ClientSize = new Size(520, 186);
                f.BackColor = Color.White;
                f.Font = new Font("Microsoft YaHei", 9F);

                Label lblT = new Label();
                lblT.Text = "订单：" + o.Id + " 的备注";
                lblT.Location = new Point(18, 16);
                lblT.Size = new Size(484, 26);
                lblT.Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold);
                lblT.ForeColor = Color.FromArgb(40, 44, 52);
                lblT.AutoEllipsis = true;

                Label lblD = new Label();
                lblD.Text = "会打印在该订单的分拣标签上；与「手动打印」弹窗里的备注是同一份内容。";
                lblD.Location = new Point(18, 46);
                lblD.Size = new Size(484, 22);
                lblD.ForeColor = Color.FromArgb(110, 116, 130);

                TextBox box = new TextBox();
                // A null remark shows as empty text, matching the null-to-empty comparison made
                // after the dialog closes.
                box.Text = o.Remark ?? "";
                box.Location = new Point(18, 74);
                box.Size = new Size(484, 28);
                box.Font = new Font("Microsoft YaHei", 10F);
                box.BorderStyle = BorderStyle.FixedSingle;
                box.MaxLength = 60;
                box.SelectAll();
                // Focus and selection are applied again once the dialog is on screen, so the
                // cursor starts in the box with the whole old remark selected and typing replaces
                // it.
                f.Shown += delegate
                {
                    box.Focus();
                    box.SelectAll();
                };

                Label lblN = new Label();
                lblN.Text = "留空并确认 = 清除备注。已印出的标签不会因为改备注而重打。";
                lblN.Location = new Point(18, 110);
                lblN.Size = new Size(484, 20);
                lblN.ForeColor = Color.FromArgb(150, 156, 168);

                Button btnOk = new Button();
                btnOk.Text = "确认";
                btnOk.DialogResult = DialogResult.OK;
                btnOk.Location = new Point(330, 140);
                btnOk.Size = new Size(78, 30);
                btnOk.BackColor = ManualBlue;
                btnOk.ForeColor = Color.White;
                btnOk.FlatStyle = FlatStyle.Flat;
                btnOk.FlatAppearance.BorderSize = 0;

                Button btnCancel = new Button();
                btnCancel.Text = "取消";
                btnCancel.DialogResult = DialogResult.Cancel;
                btnCancel.Location = new Point(416, 140);
                btnCancel.Size = new Size(78, 30);
                btnCancel.BackColor = Color.FromArgb(240, 242, 246);
                btnCancel.ForeColor = Color.FromArgb(90, 96, 108);
                btnCancel.FlatStyle = FlatStyle.Flat;
                btnCancel.FlatAppearance.BorderSize = 0;

                f.Controls.AddRange(new Control[] { lblT, lblD, box, lblN, btnOk, btnCancel });
                // Enter triggers OK and Esc triggers Cancel, and each button's DialogResult closes
                // the dialog with that result.
                f.AcceptButton = btnOk;
                f.CancelButton = btnCancel;

                // This form is passed as the owner; any result other than OK, including closing
                // the window, leaves the remark untouched.
                if (Shade.ShowDialog(f, this) != DialogResult.OK)
                    return;
                // Example: input "  abc " becomes "abc"; input of only spaces becomes empty and
                // clears the remark below.
                string val = (box.Text ?? "").Trim();
                if (string.Equals(o.Remark ?? "", val, StringComparison.Ordinal))
                    return; // 没改动，避免刷出“已保存”
                // Blank input stores null, which the log line and status text below report as a
                // cleared remark.
                o.Remark = val.Length == 0 ? null : val;
                // The card is redrawn before logging, so the list shows the new remark at once.
                UpdateOrderCard(o);
                PrintEngine.LogLine("订单 [" + o.Id + "] 备注" + (o.Remark == null ? "已清空。" : "改为「" + o.Remark + "」。"));
                // For an order whose status is "已完成", the saved message adds a note that labels
                // already printed are not reprinted.
                lblStatus.Text = o.Remark == null
                    ? "订单 [" + o.Id + "] 的备注已清空。"
                    : "订单 [" + o.Id + "] 备注已保存：" + o.Remark + (o.Status == "已完成" ? "（已印出的标签不会重打）" : "");
            }
        }

        // 批量模式顶栏的宽度，按当前文字与面板宽度重排，供 布局 / 按钮文字变化 两处调用
        private void LayoutBatchBar()
        {
            // Returns when the bar was never built or is disposed. The delete and select-all
            // buttons and the info label are used below without null checks, so they must exist
            // whenever the bar does.
            if (_pnlBatchBar == null || _pnlBatchBar.IsDisposed) return;
            // avail is the right edge still free, starting 8 pixels in from the panel's right
            // side.
            int avail = _pnlBatchBar.Width - 8;
            // 「删除 N 单」文字长度不固定，按文字算出按钮与勾选计数每一侧的边界
            int delWidth = TextRenderer.MeasureText(_btnBatchDelete.Text, _btnBatchDelete.Font).Width + 20;
            // Delete gets 20 pixels of padding and is clamped to 46..96; e.g. text measuring 30
            // gives 50, and text measuring 100 gives 120, clamped to 96.
            if (delWidth < 46) delWidth = 46;
            if (delWidth > 96) delWidth = 96;
            _btnBatchDelete.Size = new Size(delWidth, 23);
            // Select-all gets 14 pixels of padding and is clamped to 46..82.
            int allWidth = TextRenderer.MeasureText(_btnBatchAll.Text, _btnBatchAll.Font).Width + 14;
            if (allWidth < 46) allWidth = 46;
            if (allWidth > 82) allWidth = 82;
            _btnBatchAll.Size = new Size(allWidth, 23);
            // 从右往左排：退出 → 删除 → 反选 → 全选
            foreach (Button b in new Button[] { _btnBatchExit, _btnBatchDelete, _btnBatchInvert, _btnBatchAll })
            {
                // A missing button is skipped and takes no space.
                if (b == null) continue;
                avail -= b.Width;
                // Each left edge is the remaining right edge minus the button width, never less
                // than 8. Example: a 300-wide bar with buttons 46, 60, 46 and 50 wide places them
                // at 246, 180, 128 and 72, leaving avail at 66.
                b.Location = new Point(Math.Max(8, avail), 5);
                avail -= 6;
            }
            _lblBatchInfo.Location = new Point(8, 9);
            // The info label takes the space left of the leftmost button minus 8, never less than
            // 40; in the 300-wide example it gets 58.
            int infoWidth = avail - 8;
            if (infoWidth < 40) infoWidth = 40;
            // Width is assigned only when it differs, so an unchanged layout does not resize the
            // label.
            if (_lblBatchInfo.Width != infoWidth) _lblBatchInfo.Width = infoWidth;
        }

        // 进出批量模式：勾选集跟着模式走，顶栏显隐 + 工具栏按钮变「退出批量」
        private void SetOrderBatchMode(bool on)
        {
            // A call with the mode already in effect does nothing, so the checked set and status
            // text are not reset by repeated calls.
            if (_orderBatchMode == on) return;
            _orderBatchMode = on;
            // Entering or leaving the mode always starts with an empty checked set.
            _checkedOrders.Clear();
            if (_pnlBatchBar != null && !_pnlBatchBar.IsDisposed)
            {
                _pnlBatchBar.Visible = on;
                // Showing or hiding the bar changes the space left for the queue group, so its
                // layout runs again.
                if (grpQueue != null) grpQueue.PerformLayout();
            }
            if (_btnBatchMode != null)
            {
                _btnBatchMode.Text = on ? "退出批量" : "批量删除";
                _btnBatchMode.BackColor = on ? Blue : ColorTranslator.FromHtml("#f1f4f9");
                _btnBatchMode.ForeColor = on ? Color.White : Dark;
                // The toolbar button's text changed length, so the queue header is laid out again.
                LayoutQueueHeader();
            }
            // RefreshBatchBar returns at once when the mode is off; when it is on, the call fills
            // in counts and button states.
            RefreshBatchBar();
            // Every card switches between checkbox styling and status styling without being
            // rebuilt.
            RepaintAllCardChecked();
            // 进出批量模式的当下明确提示一次，便于用户知道可以做什么。
            lblStatus.Text = on
                ? "批量删除：先按状态 / 单号筛选，再点「全选」或直接点订单卡片勾选，选好后点「删除」。"
                : BaseStatusText;
        }

        // 点订单项：普通模式 => 选中，批量模式 => 勾选切换
        private void OnOrderCardClick(OrderInfo o)
        {
            if (o == null) return;
            if (!_orderBatchMode) { SelectOrder(o, false); return; }
            ToggleOrderChecked(o);
        }

        // 批量模式下勾选 / 取消勾选一个订单
        private void ToggleOrderChecked(OrderInfo o)
        {
            // Remove reports whether the order was checked; if it was not, it is added, so one
            // call flips its state.
            if (!_checkedOrders.Remove(o))
                _checkedOrders.Add(o);
            // Only this order's card is restyled; if no card carries the order, only the bar and
            // status text update.
            Control card = FindOrderCard(o);
            if (card != null)
                ApplyCardBatchVisual(card, o);
            RefreshBatchBar();
            lblStatus.Text = _checkedOrders.Count == 0
                ? "批量删除：未勾选任何订单。"
                : "批量删除：已勾选 " + _checkedOrders.Count + " 个订单，点工具条「删除」执行。";
        }

        // 订单对应的卡片控件（每张卡片的 Tag 都是 OrderInfo）
        private Control FindOrderCard(OrderInfo o)
        {
            if (flpOrders == null || flpOrders.IsDisposed || o == null) return null;
            // Linear scan that compares Tag by reference, so its cost grows with the number of
            // cards.
            foreach (Control c in flpOrders.Controls)
                if (c.Tag == o) return c;
            return null;
        }

        // 成批改卡片上那几个隐藏按钮的可见性、左侧那一圈小点的样式 / 颜色时复用，
        // 避免在筛选刷新、状态切换、勾选这几处各自重复穷举子控件。
        private void ApplyCardBatchVisual(Control card, OrderInfo o)
        {
            if (card == null || o == null) return;
            bool batch = _orderBatchMode;
            // An order counts as checked only while batch mode is on, so entries left in the set
            // never show as checked in normal mode.
            bool isChecked = batch && _checkedOrders.Contains(o);
            // Child controls are looked up by name, and a card lacking any of them is tolerated.
            Control pause = card.Controls["pause"];
            if (pause != null) pause.Visible = !batch;
            Control del = card.Controls["del"];
            if (del != null) del.Visible = !batch;
            Control prio = card.Controls["prio"];
            if (prio != null) prio.Visible = !batch;
            Control note = card.Controls["note"];
            if (note != null) note.Visible = !batch;

            Control dot = card.Controls["dot"];
            Control accent = card.Controls["accent"];
            Control title = card.Controls["title"];
            if (batch)
            {
                // 批量模式：小点变成勾选框（☑/☐），放大一点方便点；左侧条变蓝表示“选中”
                if (dot != null)
                {
                    dot.Font = IconFont;
                    dot.Location = new Point(7, 4);
                    dot.Text = isChecked ? "☑" : "☐";
                    dot.ForeColor = isChecked ? Blue : Gray;
                }
                // In batch mode an unchecked card's accent strip uses Track whatever the order's
                // status is.
                if (accent != null) accent.BackColor = isChecked ? Blue : Track;
                if (title != null) title.ForeColor = isChecked ? Blue : Dark;
                card.BackColor = isChecked ? PrintBg : Color.White;
            }
            else
            {
                // 退出批量模式：小点回到状态色
                if (dot != null)
                {
                    bool isSel = (o == _selected);
                    dot.Font = isSel ? CardFont9B : CardFont8;
                    // The selected card's dot uses the larger bold font at (8,5); other cards use
                    // the small font at (9,7).
                    dot.Location = new Point(isSel ? 8 : 9, isSel ? 5 : 7);
                    dot.Text = "●";
                }
                if (title != null) title.ForeColor = Dark;
                card.BackColor = Color.White;
                Color dotColor;
                Color accentColor;
                // Dot and strip colours come from the status mapping in OrderCardStatusColors.
                OrderCardStatusColors(o, out dotColor, out accentColor);
                if (dot != null) dot.ForeColor = dotColor;
                if (accent != null) accent.BackColor = accentColor;
                // Selection styling is applied after the status colours, so it overrides the white
                // background and dark title set above.
                if (o == _selected)
                {
                    card.BackColor = SelectedCardBg;
                    if (title != null) title.ForeColor = Blue;
                }
            }
        }

        // 只刷新当前选中的订单卡片（上一张 + 新选中的），不必把整张列表都判断一遍。
        private void RefreshOrderCardSelection()
        {
            // _selCard is the card styled as selected last time, so only that card and the new one
            // need restyling.
            Control prev = _selCard;
            Control cur = FindOrderCard(_selected);
            // When both are the same card or both null, no styling changes; only a repaint runs,
            // so OrderCardPaint redraws the border.
            if (object.ReferenceEquals(prev, cur))
            {
                // 同一张卡片：整卡重绘一次
                if (cur != null) cur.Invalidate();
                return;
            }
            // A disposed previous card, such as one whose order was removed, is skipped.
            if (prev != null && !prev.IsDisposed)
            {
                // 用卡片里存的 Tag 还原旧选中订单的状态色
                OrderInfo oldOrder = prev.Tag as OrderInfo;
                // ApplyCardBatchVisual compares against the current _selected, so the old card now
                // gets unselected styling.
                if (oldOrder != null) ApplyCardBatchVisual(prev, oldOrder);
                prev.Invalidate();
            }
            _selCard = cur;
            if (cur != null)
            {
                ApplyCardBatchVisual(cur, _selected);
                cur.Invalidate();
            }
        }

        // 选中的卡片画右侧蓝条和蓝色边框（批量模式下不画）。
        private void OrderCardPaint(object sender, PaintEventArgs e)
        {
            Control card = sender as Control;
            // Cards narrower than 16 pixels, and every card in batch mode, get no selection
            // decoration.
            if (card == null || card.Width < 16 || _orderBatchMode) return;
            OrderInfo o = card.Tag as OrderInfo;
            if (o == null || o != _selected) return;
            using (SolidBrush br = new SolidBrush(Blue))
                e.Graphics.FillRectangle(br, card.Width - 4, 0, 4, card.Height);
            using (Pen pen = new Pen(SelectedCardBorder))
                e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        }

        // 状态 -> 小圆点颜色 / 左侧条颜色。普通模式与批量模式切回来时共用。
        private static void OrderCardStatusColors(OrderInfo o, out Color dotColor, out Color accentColor)
        {
            if (o == null) { dotColor = Gray; accentColor = Track; return; }
            if (o.Status == "打印中")
            {
                // A printing order whose cancellation has been requested shows orange instead of
                // blue.
                bool cancelled = PrintEngine.IsOrderCancelled(o);
                dotColor = cancelled ? Orange : Blue;
                accentColor = cancelled ? Orange : Blue;
            }
            else if (o.Status == "已暂停") { dotColor = Orange; accentColor = Orange; }
            else if (o.Status == "已完成") { dotColor = Green; accentColor = Green; }
            else if (o.Status == "失败") { dotColor = Red; accentColor = Red; }
            else
            {
                // Any other status falls back to DisplayStatus: "待处理" gives an orange dot and
                // strip, and anything else a blue dot on a Track-coloured strip.
                bool pend = (DisplayStatus(o) == "待处理");
                dotColor = pend ? Orange : Blue;
                accentColor = pend ? Orange : Track;
            }
        }

        // 刷新所有订单卡片的勾选框，不重建控件
        private void RepaintAllCardChecked()
        {
            if (flpOrders == null || flpOrders.IsDisposed) return;
            // Layout is suspended while many children change, and the finally block resumes it
            // even if restyling throws.
            flpOrders.SuspendLayout();
            try
            {
                foreach (Control c in flpOrders.Controls)
                {
                    OrderInfo cand = c.Tag as OrderInfo;
                    if (cand != null) ApplyCardBatchVisual(c, cand);
                }
            }
            finally
            {
                flpOrders.ResumeLayout();
            }
        }

        // 当前状态筛选下可见的订单
        private List<OrderInfo> VisibleOrders()
        {
            List<OrderInfo> list = new List<OrderInfo>();
            if (flpOrders == null || flpOrders.IsDisposed) return list;
            foreach (Control c in flpOrders.Controls)
            {
                OrderInfo o = c.Tag as OrderInfo;
                // Only cards the current filter left visible count; controls without an OrderInfo
                // tag are ignored.
                if (o != null && c.Visible) list.Add(o);
            }
            return list;
        }

        /// <summary>
        /// Replaces the checked set instead of extending it, so orders checked earlier but now
        /// hidden by the filter are dropped.
        /// </summary>
        private void SelectAllVisibleOrders()
        {
            List<OrderInfo> vis = VisibleOrders();
            // With no visible orders, the existing checked set is kept unchanged.
            if (vis.Count == 0)
            {
                lblStatus.Text = "当前分类下没有订单可选。";
                return;
            }
            _checkedOrders.Clear();
            foreach (OrderInfo o in vis) _checkedOrders.Add(o);
            RepaintAllCardChecked();
            RefreshBatchBar();
            lblStatus.Text = "已全选当前分类下的 " + vis.Count + " 个订单；点「删除」批量删除，点卡片可取消某单。";
        }

        /// <summary>
        /// Only visible orders can end up checked. Example: with A, B and C visible and A and
        /// hidden D checked, the result is B and C.
        /// </summary>
        private void InvertVisibleOrders()
        {
            List<OrderInfo> vis = VisibleOrders();
            // A copy is taken before clearing, so the old membership can still be tested.
            HashSet<OrderInfo> before = new HashSet<OrderInfo>(_checkedOrders);
            _checkedOrders.Clear();
            foreach (OrderInfo o in vis)
                if (!before.Contains(o)) _checkedOrders.Add(o);
            RepaintAllCardChecked();
            RefreshBatchBar();
            lblStatus.Text = "已反选：当前勾选 " + _checkedOrders.Count + " 个订单。";
        }

        // 批量模式下清一圈勾选，筛选重刷前使用
        private void ClearCheckedOrders()
        {
            // Does nothing outside batch mode or with nothing checked, avoiding a repaint of every
            // card on each search keystroke.
            if (!_orderBatchMode || _checkedOrders.Count == 0) return;
            _checkedOrders.Clear();
            RepaintAllCardChecked();
            RefreshBatchBar();
        }

        private void RefreshBatchBar()
        {
            // Runs only in batch mode with a live bar.
            if (_pnlBatchBar == null || _pnlBatchBar.IsDisposed || !_orderBatchMode) return;
            int vis = VisibleOrders().Count;
            int chk = _checkedOrders.Count;
            // Label / Button 赋 Text 会重绘自己的区域，文字没变就不赋值
            string infoText = "已选 " + chk + " 单";
            if (_lblBatchInfo.Text != infoText) _lblBatchInfo.Text = infoText;
            // Example: 12 visible cards give "全选 12"; with none visible the text is "全选" and
            // select-all and invert are disabled below.
            string allText = vis > 0 ? "全选 " + vis : "全选";
            if (_btnBatchAll.Text != allText)
            {
                _btnBatchAll.Text = allText;
                LayoutBatchBar(); // 文字宽度会变，按右对齐重排一次
            }
            string delText = chk > 0 ? "删除 " + chk + " 单" : "删除";
            if (_btnBatchDelete.Text != delText)
            {
                _btnBatchDelete.Text = delText;
                // The delete text changes width too, so the bar is laid out again.
                LayoutBatchBar();
            }
            // Delete needs at least one checked order; select-all and invert need at least one
            // visible card.
            _btnBatchDelete.Enabled = chk > 0;
            _btnBatchAll.Enabled = vis > 0;
            _btnBatchInvert.Enabled = vis > 0;
        }

        // 把勾选的订单删除：中断未完成的打印 -> 从列表移除 -> 后台删文件夹。
        // 只处理仍在 _orders 里的订单；这里不再按状态过滤
        // （筛到「已完成」时就批量删已完成单）。
        private void BatchDeleteCheckedOrders()
        {
            // Checked orders already gone from _orders, for example after the missing-folder
            // purge, are dropped here.
            List<OrderInfo> targets = _checkedOrders.Where(o => o != null && _orders.Contains(o)).ToList();
            if (targets.Count == 0)
            {
                UiMsg.Show("还没有勾选订单。\r\n先按状态 / 单号筛选，再点「全选」，或直接点订单卡片勾选。",
                    "批量删除", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int printing = targets.Count(o => o.Status == "打印中");
            // Orders with null Pages add zero to the photo total.
            int pageTotal = targets.Sum(o => (o.Pages == null ? 0 : o.Pages.Count));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("确定删除这 " + targets.Count + " 个订单及其文件夹？");
            sb.AppendLine();
            // At most eight orders are listed; e.g. 11 targets give eight lines and then a line
            // stating the total of 11.
            for (int i = 0; i < targets.Count && i < 8; i++)
                sb.AppendLine("\u3000· " + targets[i].Id + "（" + targets[i].Size + "，" + (targets[i].Pages == null ? 0 : targets[i].Pages.Count) + " 张）");
            if (targets.Count > 8) sb.AppendLine("\u3000…… 共 " + targets.Count + " 个订单");
            sb.AppendLine();
            sb.AppendLine("共 " + pageTotal + " 张照片，删除后无法恢复。");
            if (printing > 0)
                sb.AppendLine("其中 " + printing + " 个订单正在打印，删除会中断打印。");
            // Orders without a visible card are counted, so the prompt warns that the deletion
            // reaches beyond what is on screen.
            int hidden = targets.Count(o => {
                Control cc = FindOrderCard(o);
                return cc == null || !cc.Visible;
            });
            if (hidden > 0)
                sb.AppendLine("其中 " + hidden + " 个订单已不在当前筛选里（状态刚变过），也会一起删除。");
            sb.Append("确认继续？");
            // The default button is No; anything but Yes returns before any state changes.
            if (UiMsg.Show(sb.ToString(), "批量删除确认", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            // 一次性发起中断（批量）
            PrintEngine.CancelOrderJobs(targets.Select(o => o.Id));

            // Each non-empty folder goes into _deletingFolders; QueueFolderDelete removes it again
            // on the UI thread once its delete attempt ends.
            List<string> folders = new List<string>(targets.Count);
            foreach (OrderInfo o in targets)
            {
                if (!string.IsNullOrEmpty(o.FolderPath))
                {
                    _deletingFolders.Add(o.FolderPath);
                    folders.Add(o.FolderPath);
                }
            }
            // _bulkRemoving makes RemoveOrderFromList skip its per-order job cancel and list
            // refresh. The finally block resets the flag even if a removal throws, and the refresh
            // then runs once below.
            _bulkRemoving = true;
            try
            {
                // deleteFiles is false because the collected folders are deleted together by
                // QueueFolderDelete at the end.
                foreach (OrderInfo o in targets) RemoveOrderFromList(o, false);
            }
            finally { _bulkRemoving = false; }
            SetQueueCount();
            ApplyStatusFilter();
            _lastDirInfo = DateTime.MinValue;
            UpdateDirInfo();
            // RemoveOrderFromList already unchecked each target; clearing also drops checked
            // entries that were no longer in _orders.
            _checkedOrders.Clear();
            RefreshBatchBar();
            lblStatus.Text = "已从列表移除 " + targets.Count + " 个订单，正在后台删除文件夹…";

            // Folder deletion starts only after the list has been updated, so the removal is
            // visible while disk work runs.
            QueueFolderDelete(folders);
        }
        private void QueueFolderDelete(List<string> paths)
        {
            // A null or empty list queues no work and posts no final status.
            if (paths == null || paths.Count == 0) return;
            // Runs on a thread-pool thread; every UI change goes back through PostOnUi.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                int failed = 0;
                foreach (string path in paths)
                {
                    bool done = false;
                    // Up to four attempts per folder: after failed attempts 0, 1 and 2 it sleeps
                    // 500, 1500 and 4000 ms, and a fourth failure counts and logs the folder as
                    // failed.
                    for (int attempt = 0; attempt < 4 && !done; attempt++)
                    {
                        try
                        {
                            // A folder that no longer exists counts as deleted.
                            if (!Directory.Exists(path)) { done = true; break; }
                            Directory.Delete(path, true);
                            done = true;
                        }
                        catch (Exception ex)
                        {
                            if (attempt == 3)
                            {
                                failed++;
                                PrintEngine.LogLine("删除目录失败（已重试 3 次）：" + path + " -> " + ex.Message);
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(new int[] { 500, 1500, 4000 }[attempt]);
                            }
                        }
                    }
                    // Per-iteration copies give the posted callback this folder's path and
                    // outcome.
                    string capturedPath = path;
                    bool deleted = done;
                    // Posted for every folder, deleted or not, so its _deletingFolders entry is
                    // always removed on the UI thread.
                    PostOnUi(() => {
                        if (IsDisposed) return;
                        _deletingFolders.Remove(capturedPath);
                        // On failure the order is rebuilt from disk only if the folder still
                        // exists and no order is registered for that path yet.
                        if (deleted) return;
                        try
                        {
                            if (!Directory.Exists(capturedPath)) return;
                            if (_orderByFolder.ContainsKey(capturedPath)) return;
                            // If CreateOrder yields null, no order is rebuilt and the list is not
                            // refreshed.
                            if (CreateOrder(capturedPath) == null) return;
                            ApplyStatusFilter();
                            SetQueueCount();
                            _lastDirInfo = DateTime.MinValue;
                            UpdateDirInfo();
                            lblStatus.Text = "文件夹删除失败（照片可能仍被占用），订单已重新显示在列表里，可稍后重试删除。";
                            PrintEngine.LogLine("删除目录失败，订单已按磁盘现状重建回列表：" + capturedPath);
                        }
                        catch { }
                    });
                }

                // Posted after all per-folder callbacks; failed holds the final count because the
                // loop has finished.
                PostOnUi(() => {
                    if (IsDisposed) return;
                    lblStatus.Text = failed == 0
                        ? "批量删除完成。"
                        : "批量删除完成，但有 " + failed + " 个文件夹删除失败（可能被占用），对应订单已重新显示在列表里，可稍后重试删除。详见日志。";
                });
            });
        }

        // 队列顶部的单号筛选（只管当前状态页签下的订单）
        private void SetupQueueSearch()
        {
            if (txtSearch == null) return;
            txtSearch.Text = SearchPlaceholder;
            txtSearch.ForeColor = Gray;
            // The flag tells the handlers below that the box holds the placeholder rather than a
            // keyword.
            _searchShowingPlaceholder = true;
            // The flag is cleared before the text, so the TextChanged raised here runs the search
            // with an empty keyword.
            txtSearch.GotFocus += (s, e) => {
                if (!_searchShowingPlaceholder) return;
                _searchShowingPlaceholder = false;
                txtSearch.Text = "";
                txtSearch.ForeColor = Dark;
            };
            // On losing focus with empty text, the flag is set before the placeholder text, so
            // TextChanged ignores that change.
            txtSearch.LostFocus += (s, e) => {
                if (txtSearch.TextLength > 0) return;
                _searchShowingPlaceholder = true;
                txtSearch.Text = SearchPlaceholder;
                txtSearch.ForeColor = Gray;
            };
            txtSearch.TextChanged += (s, e) => {
                if (_searchShowingPlaceholder) return;
                OnQueueSearchChanged();
            };
            txtSearch.KeyDown += (s, e) => {
                if (e.KeyCode != Keys.Escape) return;
                // Esc never produces a key press, even while the placeholder is shown.
                e.SuppressKeyPress = true;
                if (_searchShowingPlaceholder) return;
                // 清空关键字并重刷筛选
                _searchShowingPlaceholder = false;
                // Clearing raises TextChanged, which runs OnQueueSearchChanged because the flag is
                // false; the filter is then applied once more.
                txtSearch.Clear();
                txtSearch.ForeColor = Dark;
                ApplyStatusFilter();
            };
            // 顶栏宽度变化时把右侧按钮重钉回右边，搜索框宽度跟着撑
            pnlQueueTop.Resize += (s, e) => LayoutQueueSearch();
            LayoutQueueSearch();
        }

        private void LayoutQueueSearch()
        {
            if (txtSearch == null || pnlQueueTop == null || btnRefresh == null) return;
            // Example: a 400-wide panel gives 400 - 16 - 52 - 6 = 326 for the box and puts the
            // 52-wide button at x 340.
            int width = pnlQueueTop.Width - 16 - 52 - 6; // 两侧边距 8 + 搜索框与按钮间隙
            // Below 80 the box keeps 80 pixels and the button moves right by the difference.
            if (width < 80) width = 80;
            txtSearch.Location = new Point(8, 5);
            txtSearch.Width = width;
            btnRefresh.Location = new Point(8 + width + 6, 4);
            btnRefresh.Size = new Size(52, 25);
        }

        // 输入时：丢掉已勾选的订单 + 重刷列表 + 唯一命中自动选中
        private void OnQueueSearchChanged()
        {
            // Checked orders are cleared first because the set of visible cards is about to
            // change.
            ClearCheckedOrders();
            ApplyStatusFilter();
            ScrollOrderListToTop();
            // When SearchKeyword yields null, the list is refiltered but nothing is auto-selected.
            string keyword = SearchKeyword();
            if (keyword == null) return;
            OrderInfo hit = null;
            int hits = 0;
            // Counting stops at two because only a unique match matters; matches must also fit the
            // current status tab.
            foreach (OrderInfo o in _orders)
            {
                if (!StatusMatches(o) || !OrderMatchesKeyword(o, keyword)) continue;
                hit = o;
                if (++hits > 1) break;
            }
            // A unique match is selected only if it is not already the selected order.
            if (hits == 1 && hit != null && hit != _selected)
                SelectOrder(hit, false);
        }

        private void StartStatusRefreshTimer()
        {
            // A Windows Forms timer raises Tick on the UI thread, so these steps can touch
            // controls and shared collections directly.
            _statusRefreshTimer = new System.Windows.Forms.Timer();
            _statusRefreshTimer.Interval = 1000;
            _statusRefreshTimer.Tick += (s, e) => {
                PurgeMissingOrders();
                ExpireRestoreLocks();
                RefreshDerivedStatuses();
                SyncReservedPrinterCards();
                // 存档失败的订单每拍重试一次
                RetryPendingArchives();
            };
            _statusRefreshTimer.Start();
        }

        private void RefreshDerivedStatuses()
        {
            if (_orders.Count == 0) return;
            // Iterates over a copy, so changes to _orders during the loop do not break
            // enumeration.
            OrderInfo[] snap = _orders.ToArray();
            foreach (OrderInfo o in snap)
            {
                string ds = DisplayStatus(o);
                string lastDs;
                // For an order not seen before lastDs is null and differs from any status, so its
                // card is updated once.
                _lastDisplayStatus.TryGetValue(o, out lastDs);
                if (lastDs != ds)
                {
                    _lastDisplayStatus[o] = ds;
                    UpdateOrderCard(o);
                    if (_selected == o)
                        SelectOrder(o, false);
                }
            }
        }

        // 到期的恢复锁自动解除，有解除的就唤醒工作线程。
        private void ExpireRestoreLocks()
        {
            if (_orders.Count == 0) return;
            bool anyUnlocked = false;
            OrderInfo[] snap = _orders.ToArray();
            foreach (OrderInfo o in snap)
            {
                // Orders that are not locked, or are locked with no end time (MinValue), are
                // skipped; only an end time already passed unlocks.
                if (!o.PendingLocked || o.PendingLockUntil == DateTime.MinValue) continue;
                if (DateTime.Now < o.PendingLockUntil) continue;
                UnlockRestore(o, "还原保护期结束，已自动转入「等待中」参与派单");
                anyUnlocked = true;
            }
            // Workers are woken once per tick, however many orders were unlocked.
            if (anyUnlocked) WakeWorkers();
        }

        private void UnlockRestore(OrderInfo o, string reason)
        {
            if (o == null) return;
            o.PendingLocked = false;
            o.PendingLockUntil = DateTime.MinValue;
            // 把「就绪」订单的 LastChangedAt 往前推 31 秒，让它立即可被派单
            if (o.Status == "就绪") o.LastChangedAt = DateTime.Now.AddSeconds(-31);
            // The cached display status is updated here, so RefreshDerivedStatuses does not repeat
            // the card update on its next tick.
            _lastDisplayStatus[o] = DisplayStatus(o);
            UpdateOrderCard(o);
            if (_selected == o) SelectOrder(o, false);
            try { OrderStateStore.Record(o, _cfg.ListeningFolder, IsPending(o)); } catch { }
            // A null or empty reason writes no log line.
            if (!string.IsNullOrEmpty(reason))
                PrintEngine.LogLine("订单 [" + o.Id + "] " + reason + "（当前：" + DisplayStatus(o) + "）");
        }

        // 每 6 秒在后台线程检查一次订单目录是否还在（不阻塞 UI），
        // 结果交给 ApplyMissingOrders：连续 3 次不在才真的从列表移除。
        private void PurgeMissingOrders()
        {
            // _existChecking blocks a second background check while one is pending;
            // ApplyMissingOrders clears it.
            if (_orders.Count == 0 || _existChecking) return;
            if ((DateTime.Now - _lastExistCheck).TotalSeconds < 6) return;
            _lastExistCheck = DateTime.Now;
            _existChecking = true;
            // The background check reads a snapshot, so _orders is never enumerated off the UI
            // thread.
            OrderInfo[] snapshot = _orders.ToArray();
            System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                List<OrderInfo> missing = null;
                try
                {
                    foreach (OrderInfo o in snapshot)
                    {
                        // Orders whose folder was removed by archiving, and orders without a
                        // folder, are never reported as missing.
                        if (o.FolderRemovedByArchive) continue;
                        if (string.IsNullOrEmpty(o.FolderPath)) continue;
                        bool exists;
                        try { exists = Directory.Exists(o.FolderPath); }
                        catch { exists = true; }
                        if (!exists)
                        {
                            if (missing == null) missing = new List<OrderInfo>();
                            missing.Add(o);
                        }
                    }
                }
                catch { }
                finally
                {
                    // Posted from finally, so _existChecking is always reset even if the loop
                    // throws; missing stays null when nothing was missing.
                    PostOnUi(() => ApplyMissingOrders(missing));
                }
            });
        }

        private void ApplyMissingOrders(List<OrderInfo> missing)
        {
            _existChecking = false;
            if (IsDisposed) return;
            // A null list means nothing is missing, which resets every order's counter.
            HashSet<OrderInfo> missingSet = new HashSet<OrderInfo>(missing ?? new List<OrderInfo>());
            OrderInfo[] snap = _orders.ToArray();
            foreach (OrderInfo o in snap)
            {
                if (o.FolderRemovedByArchive) { _missingTicks.Remove(o); continue; }
                // Any check that finds the folder resets the count, so only three consecutive
                // misses remove an order, at least twelve seconds after the first miss given the
                // six-second spacing.
                if (!missingSet.Contains(o)) { _missingTicks.Remove(o); continue; }
                int ticks;
                _missingTicks.TryGetValue(o, out ticks);
                ticks++;
                if (ticks < 3) { _missingTicks[o] = ticks; continue; }
                _missingTicks.Remove(o);
                PrintEngine.LogLine("订单 [" + o.Id + "] 的目录已被外部删除，从列表移除：" + o.FolderPath);
                // deleteFiles is false because the folder is already gone; only list state is
                // cleared.
                RemoveOrderFromList(o, false);
            }
        }

        private void RemoveOrderFromList(OrderInfo o, bool deleteFiles)
        {
            if (o == null) return;
            // The removed state is reported before any bookkeeping is cleared, while the order
            // still has its data.
            ReportOrderState(o, "已删除", o.Problem, -1, -1);
            _reportSnap.Remove(o);
            // 正在打印的订单先请求中断
            if (o.Status == "打印中") PrintEngine.RequestCancelOrder(o);
            // In bulk removal the caller has already cancelled all targets' jobs in one call, so
            // the per-order cancel is skipped.
            if (!_bulkRemoving) PrintEngine.CancelOrderJobs(o.Id);
            // A folder is queued for background deletion only when deleteFiles is true and the
            // folder exists.
            if (deleteFiles && !string.IsNullOrEmpty(o.FolderPath) && Directory.Exists(o.FolderPath))
            {
                _deletingFolders.Add(o.FolderPath);
                // 单张移除也走后台线程，防止 UI 卡死
                QueueFolderDelete(new List<string> { o.FolderPath });
            }

            _orders.Remove(o);
            if (!string.IsNullOrEmpty(o.FolderPath)) _orderByFolder.Remove(o.FolderPath);
            ClearPrinterReservation(o);
            DropJumpJobs(o);

            // Searches from the end and stops at the first card tagged with this order; the card
            // is disposed because removing it from the collection does not dispose it.
            for (int i = flpOrders.Controls.Count - 1; i >= 0; i--)
            {
                if (flpOrders.Controls[i].Tag == o)
                {
                    Control card = flpOrders.Controls[i];
                    flpOrders.Controls.RemoveAt(i);
                    card.Dispose();
                    break;
                }
            }
            // Every per-order map and set drops the order, so no stale entry refers to it after
            // removal.
            _photoLoadedMap.Remove(o);
            _lastDisplayStatus.Remove(o);
            _resumeOrders.Remove(o);
            _missingTicks.Remove(o);
            _progressSavedAt.Remove(o);
            _checkedOrders.Remove(o);

            // Saved print records, reprint log and order state for the order are removed under the
            // listening folder.
            PrintRecordStore.Remove(o, _cfg.ListeningFolder);
            ReprintLogStore.Remove(o, _cfg.ListeningFolder);
            OrderStateStore.Remove(o, _cfg.ListeningFolder);

            if (_selected == o) ClearOrderDetail();
            // Outside bulk removal, the count, filter and directory info refresh for this one
            // order; bulk callers refresh once after their loop.
            if (!_bulkRemoving)
            {
                SetQueueCount();
                ApplyStatusFilter();
                _lastDirInfo = DateTime.MinValue;
                UpdateDirInfo();
            }
        }
    }
}
