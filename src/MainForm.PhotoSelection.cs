/*
 * Staff use this part of the main form to manage reprints and printer changes for the selected
 * order. Each photo card shows its reprint history in place. Multi-select mode keeps a set of
 * chosen photos across card reloads and sends only those to a printer, either as a queue jump or
 * as a direct reprint. Paused or failed orders can be rebound to another free printer with the
 * same paper size, then optionally dispatched right away. All of these read shared form state such
 * as _selected, _selectedPhotos, _multiSelect and the _dispatching / _reprinting flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Printer
{
    public partial class MainForm
    {
        /// <summary>重打说明：这张照片最近几次重打的时间、打印机和结果。</summary>
        private string ReprintLogTooltip(OrderInfo o, SheetUnit unit)
        {
            // The list is empty for a photo that has never been reprinted, which gets a fixed
            // sentence. The header shows the full count of entries, but only the first six are
            // listed, so the tooltip stays short.
            var logs = ReprintLogsOf(o, unit);
            if (logs.Count == 0)
            {
                return "这张照片还没有重打过。";
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("重打记录（最近 " + logs.Count + " 次）：");
            foreach (var r in logs.Take(6))
            {
                // A blank printer name is shown as an unknown printer, and an empty result adds
                // nothing, so each line is at least the time plus a name.
                sb.AppendLine(r.Time + "  " + (string.IsNullOrWhiteSpace(r.Printer) ? "未知打印机" : r.Printer)
                              + (string.IsNullOrEmpty(r.Result) ? "" : "  " + r.Result));
            }

            // TrimEnd drops the newline that AppendLine leaves after the last entry, so the
            // tooltip has no trailing blank line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>把「2026-07-18 14:05」压成「07-18 14:05」，省出宽度给机器名。</summary>
        private static string ShortLogTime(string t)
        {
            // A null or empty time is shown as "--" so the card never renders an empty slot.
            if (string.IsNullOrEmpty(t)) return "--";
            // Only strings of at least 16 characters lose their first five, so a "yyyy-MM-dd
            // HH:mm" value drops its "yyyy-" prefix. Shorter or oddly formatted times are returned
            // unchanged rather than cut mid-field.
            return t.Length >= 16 ? t.Substring(5) : t;
        }

        /// <summary>「重打这版」显示用的短名：按显示宽度截断，过长时加省略号。</summary>
        private static string ShortMachine(string name)
        {
            // Blank names fall back to the same unknown-printer text the tooltip uses.
            if (string.IsNullOrWhiteSpace(name)) return "未知打印机";
            var s = name.Trim();
            int w = 0;
            for (int i = 0; i < s.Length; i++)
            {
                // This is a rough pixel estimate: characters above 0x2E80, which include Chinese
                // characters, count 11 and narrower ones count 7. The budget is 58. Eight Latin
                // letters give 56 and fit; a ninth gives 63, so the result is the first eight plus
                // "…". Five Chinese characters give 55; a sixth gives 66, so five are kept.
                w += s[i] > 0x2E80 ? 11 : 7;
                if (w > 58)
                {
                    // Substring(0, i) excludes the character that went over the budget, and the
                    // ellipsis is appended after it.
                    return s.Substring(0, i) + "…";
                }
            }

            return s;
        }

        // 只改动这一张卡片上的重打状态，不重灌整页。
        private void ApplyReprintLog(Panel card, OrderInfo o, SheetUnit unit)
        {
            // Cards without a photo unit or order are ignored, so callers can pass any control
            // cast to Panel without checking first.
            if (card == null || o == null || unit == null)
            {
                return;
            }

            var log = card.Controls["repLog"] as Label;
            if (log == null)
            {
                return; // 卡片上没有这一行
            }

            var text = ReprintLogText(o, unit);
            // Anything other than NoReprintText counts as reprinted, which switches the line to
            // the bold font and the reprint color.
            var done = text != NoReprintText;
            var font = done ? CardFont8B : CardFont8;
            var fore = done ? ReprintColor : Gray;
            // Both text and color are compared. A change of either alone still re-measures and
            // repaints.
            if (string.Equals(log.Text, text, StringComparison.Ordinal) && log.ForeColor == fore)
            {
                return; // 状态没变就不动：无闪烁，而且不会反复把卡片撑高、顶动下方的按钮
            }

            var oldH = log.Height;
            // The height is measured at the label's current width with word wrap, so long
            // histories grow the label downward rather than widening the card.
            var need = TextRenderer.MeasureText(text, font, new Size(log.Width, 0),
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            // A floor of 30 keeps short texts at a fixed height, and 6 pixels of padding are
            // added. For example, old height 30 and a measured 40 give a new height of 46 and a
            // delta of 16.
            var newH = Math.Max(30, need.Height + 6);
            var delta = newH - oldH;

            log.Text = text;
            log.Font = font;
            log.ForeColor = fore;
            log.Height = newH;

            var title = card.Controls["repTitle"] as Label;
            if (title != null)
            {
                title.ForeColor = done ? ReprintColor : Dark;
            }

            // The reprint button and the card both move by the same delta, so the button stays
            // below the log line. A negative delta shrinks the card when the text gets shorter.
            if (delta != 0)
            {
                var btn = card.Controls["reprint"] as Button;
                if (btn != null)
                {
                    btn.Top += delta;
                }

                card.Height += delta;
            }

            // 悬停说明：重打记录明细
            if (_statusTip != null)
            {
                // The tooltip is attached to both the log line and the title, so hovering either
                // shows the history.
                var tip = ReprintLogTooltip(o, unit);
                if (!string.IsNullOrEmpty(tip))
                {
                    _statusTip.SetToolTip(log, tip);
                    if (title != null)
                    {
                        _statusTip.SetToolTip(title, tip);
                    }
                }
            }
        }

        // 就地刷新照片列表里每张卡片上的重打状态。
        private void RefreshReprintLogs()
        {
            // This uses _photoViewOrder, the order whose photos are on screen, rather than
            // _selected.
            var o = _photoViewOrder;
            if (o == null || flpPhotos == null || flpPhotos.IsDisposed)
            {
                return;
            }

            // Layout is suspended so the height changes on many cards cause one reflow. Resuming
            // it in finally keeps the panel from staying frozen if a card throws.
            flpPhotos.SuspendLayout();
            try
            {
                foreach (Control c in flpPhotos.Controls)
                {
                    // Only controls tagged with a SheetUnit are photo cards. Other children of the
                    // panel are skipped.
                    var unit = c.Tag as SheetUnit;
                    if (unit != null)
                    {
                        ApplyReprintLog(c as Panel, o, unit);
                    }
                }
            }
            finally
            {
                flpPhotos.ResumeLayout();
            }
        }

        // 缩略图在后台线程读取，读完回到界面线程显示
        private void RequestThumbnail(OverlayPictureBox pb, PhotoPage page, bool landscape)
        {
            // The callback arrives off the UI thread, and PostOnUi hands it back before any
            // control is touched.
            ThumbnailService.Enqueue(page, landscape, (p, bmp, err) =>
                PostOnUi(() =>
                {
                    // The form or this picture box may have been closed while the file was
                    // loading, so the result is dropped instead of writing to a disposed control.
                    if (IsDisposed || pb.IsDisposed)
                    {
                        return;
                    }

                    if (bmp != null)
                    {
                        pb.Image = bmp;
                        pb.FitToImage();
                    }

                    // The placeholder is cleared on success and set on failure, so a retried load
                    // that succeeds removes an earlier failure text.
                    pb.Placeholder = bmp != null ? "" : "读取失败";
                    if (bmp == null && _statusTip != null)
                    {
                        _statusTip.SetToolTip(pb, string.IsNullOrEmpty(err)
                            ? "这张照片打不开（文件可能损坏，或还在拷贝中）"
                            : "这张照片打不开：" + err);
                    }

                    pb.Invalidate();
                }));
        }

        // ===== 多选打印：点「多选打印」开关，进入选照片模式 =====
        private void btnMultiSelect_Click(object sender, EventArgs e)
        {
            // EnsureUnlocked has to succeed before multi-select can be toggled, as it must before
            // selected photos are printed.
            if (!EnsureUnlocked())
            {
                return;
            }
            if (_selected == null)
            {
                UiMsg.Show("请先在左侧订单列表里选择一个订单。",
                    "多选打印", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Each click flips the mode, so the same button both enters and leaves multi-select.
            SetMultiSelect(!_multiSelect);
        }

        private void SetMultiSelect(bool on)
        {
            _multiSelect = on;
            if (!on)
            {
                // Leaving multi-select clears the set, so entering again always starts with
                // nothing selected.
                _selectedPhotos.Clear();
            }
            if (btnMultiSelect != null)
            {
                btnMultiSelect.Text = on ? "退出多选" : "多选打印";
                btnMultiSelect.BackColor = on ? Dark : SelPurple;
            }
            // The bar is built lazily here and may still be null if the order header does not
            // exist yet, hence the null checks that follow.
            EnsureMultiBar();
            if (_multiBar != null)
            {
                _multiBar.Visible = on;
            }
            RefreshMultiBar();
            // Every card is redrawn so the selection badges and the enabled state of the reprint
            // and skip buttons follow the new mode.
            UpdatePhotoCards();
            if (on)
            {
                lblStatus.Text = "多选打印：点击照片卡片勾选 / 取消；可「继续加载」后接着选，跨批次不会丢失；选好点「打印选中」。打印中也能直接提交——会插队到该单的原打印机，当前这一单打完就立刻出片，出完继续打印其它订单。";
            }
        }

        // 懒建多选工具栏（要等头部 Panel 建好才有位置可放）
        private void EnsureMultiBar()
        {
            // If the header is not built yet nothing happens, and a later call will create the bar
            // once it exists. An existing bar is never rebuilt.
            if (_multiBar != null || orderHeader == null)
            {
                return;
            }
            _multiBar = new Panel
            {
                Name = "multiBar",
                Location = new Point(14, 88),
                Size = new Size(700, 24),
                BackColor = Color.Transparent,
                Visible = false
            };
            // Shared factory for the flat white-text buttons on the bar; only the name, text,
            // color and width differ.
            Func<string, string, Color, int, Button> mkBtn = (name, text, color, w) => new Button
            {
                Name = name, Text = text, Size = new Size(w, 23), Top = 0,
                BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 8f, FontStyle.Bold), FlatAppearance = { BorderSize = 0 }
            };

            var all = mkBtn("selAll", "全选", SelPurple, 96);
            all.Click += (s, ev) =>
            {
                if (_selected == null) return;
                // Select all adds every page of the order, including pages whose cards have not
                // been loaded yet.
                foreach (var p in _selected.Pages)
                {
                    _selectedPhotos.Add(p);
                }
                RefreshPhotoSelection();
            };

            var none = mkBtn("selNone", "清空选择", Gray, 80);
            none.Click += (s, ev) => { _selectedPhotos.Clear(); RefreshPhotoSelection(); };

            var count = new Label
            {
                Name = "selCount", Text = "已选 0 张",
                Size = new Size(190, 23), TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent, ForeColor = Dark,
                Font = new Font("Microsoft YaHei", 8f, FontStyle.Bold)
            };

            var print = mkBtn("selPrint", "打印选中 0 张", Blue, 120);
            print.Click += (s, ev) => PrintSelectedPhotos();

            var exit = mkBtn("selExit", "退出多选", Gray, 80);
            exit.Click += (s, ev) => SetMultiSelect(false);

            int lx = 0;
            // The controls are placed left to right with 8 pixel gaps. With widths 96, 80, 190,
            // 120 and 80 the left edges are 0, 104, 192, 390 and 518, ending at 598 inside the 700
            // wide bar.
            foreach (var c in new Control[] { all, none, count, print, exit })
            {
                c.Left = lx;
                lx += c.Width + 8;
                _multiBar.Controls.Add(c);
            }

            orderHeader.Controls.Add(_multiBar);
        }

        private void RefreshPhotoSelection()
        {
            UpdatePhotoCards();
            RefreshMultiBar();
        }

        // 刷新「已选 N 张」计数；含不在当前展示页上的（选完继续加载会展开更多）
        private void RefreshMultiBar()
        {
            if (_multiBar == null)
            {
                return;
            }

            // Only selected photos that belong to the current order are counted, so leftovers from
            // another order do not inflate the total.
            int total = _selected == null
                ? 0
                : _selectedPhotos.Count(p => _selected.Pages.Contains(p));

            int hidden = 0;
            // The scan of the cards is skipped unless multi-select is on and something is
            // selected.
            if (_multiSelect && total > 0)
            {
                var visible = new HashSet<PhotoPage>();
                foreach (Control c in flpPhotos.Controls)
                {
                    if (c.Tag is SheetUnit u)
                    {
                        foreach (var p in u.Photos)
                        {
                            visible.Add(p);
                        }
                    }
                }

                // Hidden counts selected photos that appear on none of the cards now in the panel,
                // such as pages selected through select all before more cards were loaded.
                hidden = _selectedPhotos.Count(p => _selected.Pages.Contains(p) && !visible.Contains(p));
            }

            if (_multiBar.Controls["selAll"] is Button all && _selected != null)
            {
                all.Text = "全选 " + _selected.Pages.Count + " 张";
            }
            if (_multiBar.Controls["selCount"] is Label lbl)
            {
                lbl.Text = "已选 " + total + " 张" + (hidden > 0 ? "（含未展开 " + hidden + " 张）" : "");
            }
            if (_multiBar.Controls["selPrint"] is Button pb)
            {
                pb.Text = "打印选中 " + total + " 张";
                // Printing is blocked while a dispatch or a reprint is running, even if photos are
                // selected.
                pb.Enabled = total > 0 && !_dispatching && !_reprinting;
            }
        }

        // 多选模式下单击照片卡片 = 切换选中；卡片上的所有照片一起切换
        private void PhotoCard_Click(object sender, EventArgs e)
        {
            if (!_multiSelect)
            {
                return;
            }
            var node = sender as Control;
            // A click can land on the picture or a badge label inside the card. The loop climbs
            // parents until it reaches the control tagged with the SheetUnit, or null if there is
            // none.
            while (node != null && !(node.Tag is SheetUnit))
            {
                node = node.Parent; // 可能点在图片或角标 Label 上，沿父节点找到卡片
            }
            SheetUnit unit;
            if (node == null || (unit = node.Tag as SheetUnit) == null || unit.Photos.Count == 0)
            {
                return;
            }

            // A card counts as selected only when all of its photos are. If any photo is missing,
            // the click adds all of them; otherwise it removes all. For a two-photo card with one
            // selected, one click selects both and the next clears both.
            bool add = unit.Photos.Any(p => !_selectedPhotos.Contains(p));
            foreach (var p in unit.Photos)
            {
                if (add) _selectedPhotos.Add(p);
                else _selectedPhotos.Remove(p);
            }

            // Only this card is redrawn, not the whole list, and the counter is updated after it.
            ApplyPhotoSelection(node, unit);
            RefreshMultiBar();
        }

        // 卡片底色：打印中 / 已打印 / 失败 / 跳过；选中态为另一套底色
        private static Color CardColorOf(SheetUnit unit)
        {
            if (unit == null)
            {
                return Color.White;
            }

            // Order sets priority: printing wins over all done, then failed, then skipped. A card
            // with one photo printing and one failed is shown with PrintBg.
            return unit.AnyPrinting ? PrintBg
                : unit.AllDone ? DoneBg
                : unit.AnyFailed ? FailBg
                : unit.AnySkipped ? SkipBg
                : Color.White;
        }

        // 把照片的选中状态反映到单张卡片上（底色 + 「已选中」角标 + 补打/跳过按钮开关）
        private void ApplyPhotoSelection(Control card, SheetUnit unit)
        {
            if (card == null || unit == null || unit.Photos.Count == 0)
            {
                return;
            }

            // Outside multi-select nothing is drawn as chosen, even if the set still holds photos.
            bool chosen = _multiSelect && unit.Photos.All(p => _selectedPhotos.Contains(p));

            if (card.Controls["sel"] is Label sel)
            {
                sel.Visible = _multiSelect;
                sel.Text = chosen ? "✓ 已选中" : "□ 点击选中";
                sel.ForeColor = chosen ? SelPurple : Gray;
            }
            if (card.Controls["reprint"] is Button reprint)
            {
                // The per-card reprint and skip buttons are disabled during multi-select so a
                // click on the card only toggles selection.
                reprint.Enabled = !_multiSelect;
            }
            if (card.Controls["skip"] is Button skip)
            {
                skip.Enabled = !_multiSelect;
            }

            // The selection color replaces the status color; leaving multi-select restores the
            // status color from CardColorOf.
            card.BackColor = chosen ? SelectBg : CardColorOf(unit);
            SyncCardBackground(card);
        }

        // ===== 打印选中照片：只把勾选的那几张走一遍打印流程 =====
        private void PrintSelectedPhotos()
        {
            if (!EnsureUnlocked())
            {
                return;
            }
            var order = _selected;
            if (order == null)
            {
                return;
            }
            // A second batch cannot start while a reprint is still running; the user is told to
            // wait and click again.
            if (_reprinting)
            {
                UiMsg.Show("上一笔补打还在出片，请等它打完后再次点「打印选中」。",
                    "打印选中照片", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only photos of the current order are kept, in page order, so the output order does
            // not depend on the order they were clicked.
            var chosen = _selectedPhotos
                .Where(p => p != null && order.Pages.Contains(p))
                .OrderBy(p => p.Index)
                .ToList();
            if (chosen.Count == 0)
            {
                UiMsg.Show("请先点击照片卡片勾选要打印的照片。",
                    "打印选中照片", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 照片文件已不存在时跳过
            var gone = chosen.Where(p => string.IsNullOrEmpty(p.FilePath) || !File.Exists(p.FilePath)).ToList();
            // Missing files are dropped before paper is counted, and the warning lists at most
            // five page numbers followed by "等".
            foreach (var p in gone)
            {
                chosen.Remove(p);
            }
            if (gone.Count > 0)
            {
                UiMsg.Show("有 " + gone.Count + " 张照片的文件已不存在（可能已归档或被删除），本次已跳过：\r\n"
                           + string.Join("、", gone.Take(5).Select(p => "第 " + p.Index + " 页").ToArray())
                           + (gone.Count > 5 ? " 等" : ""),
                    "打印选中照片", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            if (chosen.Count == 0)
            {
                return;
            }

            // The paper count uses ceiling division. With 2 photos per sheet and 5 chosen photos,
            // (5 + 1) / 2 = 3 sheets, and because 5 % 2 is not 0 the message adds the note about
            // the half-empty last sheet.
            var ppp = SizeProfiles.GetPhotosPerSheet(order.Size);
            if (ppp < 1) ppp = 1;
            int sheets = (chosen.Count + ppp - 1) / ppp;
            // Photos whose status is already "打印完成" are counted so the confirmation can say they
            // will be printed again.
            int printed = chosen.Count(p => p.Status == "打印完成");
            if (UiMsg.Show(
                    "将打印选中的 " + chosen.Count + " 张照片：\r\n"
                    + (ppp > 1
                        ? "每 2 张上下拼 1 张 " + SizeProfiles.GetPaperKey(order.Size) + " 相纸，共需 " + sheets + " 张相纸。"
                        : "每张单独 1 张 " + SizeProfiles.GetPaperKey(order.Size) + " 相纸，共需 " + sheets + " 张相纸。")
                    + ((ppp > 1 && chosen.Count % ppp != 0)
                        ? "\r\n注意：尾数不足 " + ppp + " 张，最后 1 张会单独占 1 张相纸、下半格留空。"
                        : "")
                    + (printed > 0 ? "\r\n其中 " + printed + " 张已打印过，本次会重新出片。" : "")
                    + "\r\n\r\n未勾选的照片不会打印，也不重复打印分拣标签；请确认纸盒里已装好 "
                    + SizeProfiles.GetPaperKey(order.Size) + " 相纸。",
                    "打印选中照片", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }

            // 多选提交也走插队：能插队时交给插队处理，不在这里直接出片
            if (TryEnqueueJump(order, chosen, false, true, "打印选中"))
            {
                return; // 已记入插队
            }

            // When no printer can be picked, the user sees the reason from NoPrinterReason and
            // nothing is printed.
            var printer = PickPrinter(order);
            if (printer == null)
            {
                UiMsg.Show(NoPrinterReason(order), "无法打印", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ExecuteReprint(order, chosen, printer, false, true, false);
        }

        // ===== 更换打印机：暂停或失败的订单可改用别的打印机，继续打印从该机器补打缺的照片 =====

        private void RefreshChangePrinterButton()
        {
            if (btnChangePrinter == null)
            {
                return;
            }

            // Only the color shows whether a printer change is allowed. The button stays
            // clickable, and the click handler checks the status again.
            bool can = _selected != null &&
                       (_selected.Status == "已暂停" || _selected.Status == "失败");
            btnChangePrinter.BackColor = can ? Teal : Gray;
            btnChangePrinter.ForeColor = Color.White;
        }

        private void btnChangePrinter_Click(object sender, EventArgs e)
        {
            var o = _selected;
            if (o == null)
            {
                UiMsg.Show("请先在左侧订单列表里选择一个订单。",
                    "更换打印机", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only paused or failed orders can change printer; any other status gets an
            // explanation and returns.
            if (o.Status != "已暂停" && o.Status != "失败")
            {
                UiMsg.Show("只有「暂停打印」或「异常处理」状态的订单才能更换打印机。\r\n"
                           + "请先点该订单卡片上的暂停按钮（打印中会在打完当前相纸后停手），再点「更换打印机」。",
                    "更换打印机", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 只能换到尺寸配置相同的打印机（照片必须用订单的相纸尺寸）
            var need = SizeProfiles.GetPrinterSizeKey(o.Size);
            string pick = ShowChangePrinterDialog(o, need);
            if (string.IsNullOrEmpty(pick))
            {
                return;
            }

            // 先放掉旧机器的登记，再绑定新机
            ClearPrinterReservation(o);
            // Both the forced name and the current printer name are set, so later dispatch of this
            // order uses the chosen machine.
            o.ForcedPrinterName = pick;
            o.PrinterName = pick;
            // 暂停中的订单把新机器登记给它
            if (o.Status == "已暂停")
            {
                ReservePrinter(pick, o);
            }

            PrintEngine.LogLine("订单 [" + o.Id + "] 更换打印机为 [" + pick + "]（" + need + " 相纸），恢复打印后从该机器继续打剩余照片。");
            UpdateOrderCard(o);
            RefreshPrinterCards();
            SelectOrder(o, false);

            var newPrinter = PrinterByName(pick);
            var show = newPrinter == null || string.IsNullOrWhiteSpace(newPrinter.Alias) ? pick : newPrinter.Alias;
            lblStatus.Text = "订单 [" + o.Id + "] 已改由 [" + show + "] 打印；点订单卡片上的「开始」将从这台机器继续打印剩余照片。";

            // If the chosen name cannot be found among the configured printers, the binding is
            // kept and nothing is sent now.
            if (newPrinter == null)
            {
                return;
            }

            if (UiMsg.Show(
                    "订单 [" + o.Id + "] 已改由 [" + show + "] 打印。\r\n\r\n"
                    + "是否现在就派送到这台打印机，继续打印剩余照片？\r\n\r\n"
                    + "选「否」= 保持「" + DisplayStatus(o) + "」，等您点订单卡片上的 ▶ 再继续。",
                    "更换打印机", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // A global pause or stop keeps the order bound but not dispatched until printing is
            // resumed from the top bar.
            if (_paused || _stoppedAll)
            {
                lblStatus.Text = "订单 [" + o.Id + "] 已绑定到 [" + show + "]；当前处于全局暂停，点顶部「继续打印」后才派送。";
                return;
            }

            // If the new printer cannot take the order now, the status line gives the reason from
            // BoundBusyReason, and the order waits for the card's ▶ button.
            if (!TryResumeOnBoundPrinter(o, newPrinter))
            {
                lblStatus.Text = "订单 [" + o.Id + "] 已绑定到 [" + show + "]，但它现在"
                                 + BoundBusyReason(newPrinter, o) + "，暂不派送；恢复后再点卡片 ▶。";
                return;
            }

            // 换机后已派送：清掉原来的问题提示
            o.Problem = null;
            UpdateOrderCard(o);
            SelectOrder(o, false);
            RefreshPrinterCards();
            PrintEngine.LogLine("更换打印机后立即派送：订单 [" + o.Id + "] -> [" + pick + "]。");
        }

        // 弹窗选一台打印机：只列「配置尺寸 == 订单相纸尺寸」的机器
        // 禁用 / 脱机 / 正在打印 / 被其他订单占用的都不能选
        // 点「取消」返回 null，不改打印机
        private string ShowChangePrinterDialog(OrderInfo o, string need)
        {
            var printers = _cfg.Printers;
            if (printers == null || printers.Count == 0)
            {
                UiMsg.Show("还没有配置任何打印机，请先在「设置打印机」里添加。",
                    "更换打印机", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            // 只挑「配置尺寸 == 订单所需相纸尺寸」的机器
            var candidates = printers.Where(x => x != null && string.Equals(x.SupportedSize, need, StringComparison.Ordinal)).ToList();
            if (candidates.Count == 0)
            {
                UiMsg.Show("没有支持 " + need + " 相纸的打印机。\r\n"
                           + (string.Equals(need, o.Size, StringComparison.Ordinal) ? "" : o.Size + " 照片使用 " + need + " 相纸；")
                           + "请先在「设置打印机」里配置对应尺寸。",
                    "更换打印机", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            using (var dlg = new Form())
            {
                dlg.Text = "更换打印机 · 订单 " + o.Id;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.Font = CardFont9;
                dlg.BackColor = Color.White;
                // Up to eight rows set the dialog height: 3 candidates give 500 x 240 with a 124
                // pixel list; 8 or more give 390 high, and AutoScroll shows any rows beyond that.
                int rows = Math.Min(candidates.Count, 8);
                dlg.ClientSize = new Size(500, 150 + rows * 30);

                var tip = new Label
                {
                    Text = "当前订单处于「" + DisplayStatus(o) + "」，请选择一台 " + need + " 相纸的打印机。\r\n"
                           + "点订单卡片 ▶ 后，将从这台机器继续打印剩余照片（已打印的不重打）。",
                    Location = new Point(16, 12), Size = new Size(468, 40),
                    ForeColor = Dark
                };
                dlg.Controls.Add(tip);

                var gp = new Panel
                {
                    Location = new Point(16, 58),
                    Size = new Size(468, dlg.ClientSize.Height - 116),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White,
                    AutoScroll = true
                };
                dlg.Controls.Add(gp);

                int top = 8;
                RadioButton first = null;
                foreach (var pr in candidates)
                {
                    // The offline check is skipped in test mode, so printers that are not
                    // connected can still be picked there.
                    bool offline = !PrintEngine.TestMode && IsOffline(pr.Name);
                    bool busy = IsBusy(pr.Name);
                    // Owner is non-null when a printer is held by an order other than this one,
                    // and such printers are listed but cannot be chosen.
                    var owner = PrinterOwner(pr.Name, o); // 被其他订单占用
                    bool ok = pr.Enabled && !offline && !busy && owner == null;
                    // Only the first reason that applies is shown, in the order disabled, offline,
                    // printing, occupied.
                    var state = !pr.Enabled ? "已停用"
                              : offline ? "脱机"
                                        : busy ? "正在打印"
                                               : owner != null ? "被其他订单占用" : "可用";
                    string txt = (string.IsNullOrWhiteSpace(pr.Alias) ? pr.Name : pr.Alias)
                                 + "（" + pr.Name + "）  ·  " + state
                                 + (string.Equals(pr.Name, o.PrinterName, StringComparison.OrdinalIgnoreCase) ? "  [当前]" : "");
                    var rb = new RadioButton
                    {
                        Text = txt,
                        Location = new Point(10, top),
                        AutoSize = true,
                        Tag = pr,
                        Enabled = ok,
                        ForeColor = ok ? Dark : Gray,
                        Font = CardFont9
                    };
                    gp.Controls.Add(rb);
                    // The first selectable printer is checked by default so OK always returns a
                    // machine.
                    if (first == null && ok)
                    {
                        first = rb;
                    }

                    top += 30;
                }

                // If every candidate is unavailable, the dialog is never shown and null is
                // returned.
                if (first == null)
                {
                    UiMsg.Show("符合 " + need + " 相纸的打印机当前都不可用（已停用 / 脱机 / 正在打印 / 被其他暂停订单占用）。\r\n请先启用或释放一台机器，再更换打印机。",
                        "更换打印机", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }

                first.Checked = true;

                var bok = new Button
                {
                    Text = "确定",
                    DialogResult = DialogResult.OK,
                    Location = new Point(dlg.ClientSize.Width - 186, dlg.ClientSize.Height - 44),
                    Size = new Size(80, 30),
                    BackColor = Blue,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                bok.FlatAppearance.BorderSize = 0;
                var bcancel = new Button
                {
                    Text = "取消",
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(dlg.ClientSize.Width - 96, dlg.ClientSize.Height - 44),
                    Size = new Size(80, 30),
                    FlatStyle = FlatStyle.Flat
                };
                dlg.Controls.Add(bok);
                dlg.Controls.Add(bcancel);
                dlg.AcceptButton = bok;
                dlg.CancelButton = bcancel;

                // Any result other than OK, including closing the dialog, returns null and leaves
                // the order's printer unchanged.
                if (Shade.ShowDialog(dlg, this) != DialogResult.OK)
                {
                    return null;
                }

                // The choice is read from the Tag of the checked radio button, which holds the
                // printer's PrinterConfig.
                var ck = gp.Controls.OfType<RadioButton>().FirstOrDefault(r => r.Checked);
                var prc = ck == null ? null : ck.Tag as PrinterConfig;
                return prc == null ? null : prc.Name;
            }
        }

        /// <summary>兜底派发：自动运行时叫醒工作线程，手动运行中不处理，否则派发一次。</summary>
        private void ProcessPending()
        {
            // In auto-run mode the workers are woken to pick up the work instead of dispatching on
            // this thread.
            if (_autoRunning)
            {
                WakeWorkers();
                return;
            }
            if (_manualRunning)
            {
                return; // 手动派发进行中，不打断
            }
            // Otherwise one dispatch pass runs directly on the UI thread.
            DispatchOrders(false);
        }
    }
}
