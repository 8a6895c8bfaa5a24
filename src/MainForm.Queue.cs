/*
 * Scans the listening folder on a thread-pool thread and hands the results back to the UI thread
 * in batches. There, known folders get their photo lists refreshed and new folders get order
 * cards. A generation counter, _scanGen, ties every posted batch and the final FinishScan to the
 * scan that started it, so results from a superseded scan are dropped. Card visibility comes from
 * ApplyStatusFilter, which combines the search keyword with the selected status button and then
 * updates counts, the no-result hint and the batch bar. Starring orders renumbers and reorders
 * both _orders and the card flow so starred orders come first, and wakes dispatch when auto
 * printing is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Printer
{
    /// <summary>
    /// 后台扫描 / 订单队列 / 自动派单。
    /// </summary>
    public partial class MainForm
    {
        #region 后台扫描 + 自动打印

        /// <summary>列出监听目录下的订单文件夹（按文件夹名倒序），交给后台线程扫描后补进队列。</summary>
        private void ScanExisting()
        {
            // With no configured folder there is nothing to scan, and the existing cards are left
            // untouched.
            string root = _cfg.ListeningFolder;
            if (string.IsNullOrEmpty(root)) { return; }
            // A scan already running over the same root (compared case-insensitively) is left to
            // finish. A different root falls through and supersedes it through the generation bump
            // below.
            if (_scanning
                && string.Equals(_scanRoot, root, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string[] dirs;
            try
            {
                // A missing root ends the scan early. Clearing _lastDirInfo and then calling
                // UpdateDirInfo is the same pair of steps used after every batch and at scan end.
                if (!Directory.Exists(root))
                {
                    _lastDirInfo = DateTime.MinValue;
                    UpdateDirInfo();
                    return;
                }

                // Folder names are sorted descending and case-insensitively, so "B1", "a200",
                // "A100" arrive in that order. FinishScan keeps this order unless a starred order
                // forces a rebuild.
                dirs = OrderFolders.EnumerateOrderFolders(
                        root, _cfg.FolderGroupedBySize)
                    .OrderByDescending(
                        d => Path.GetFileName(d),
                        StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch
            {
                // Any failure while listing abandons this scan before the scanning flags are
                // touched, so a later call can simply try again.
                return;
            }

            // Incrementing _scanGen invalidates batches still queued from an earlier scan, because
            // their callbacks compare gen against this new value and do nothing.
            int gen = ++_scanGen;
            _scanRoot = root;
            _scanning = true;
            // _scanTotal and _scanDone drive the progress text. _scanDone is advanced once per
            // folder in ApplyScanBatch.
            _scanTotal = dirs.Length;
            _scanDone = 0;
            lblDirInfo.Text = "正在扫描 0 / " + _scanTotal + " 个订单目录…";

            // With no folders the worker is skipped and the scan finishes at once, so _scanning
            // never stays set.
            if (_scanTotal == 0)
            {
                FinishScan(gen);
                return;
            }

            // The worker receives this array and gen by value, so a later scan cannot change which
            // folders it walks or which generation it reports to.
            ThreadPool.QueueUserWorkItem(_ => ScanFoldersWorker(dirs, gen));
        }

        /// <summary>后台线程扫描照片文件，分批 Post 回 UI 建卡。</summary>
        private void ScanFoldersWorker(string[] dirs, int gen)
        {
            // ListPhotos runs here, off the UI thread. Results are grouped into lists of
            // PhotoBatchSize so the UI applies them in chunks rather than once per folder.
            var batch = new List<KeyValuePair<string, string[]>>(PhotoBatchSize);
            try
            {
                foreach (string dir in dirs)
                {
                    batch.Add(new KeyValuePair<string, string[]>(dir, ListPhotos(dir)));
                    if (batch.Count < PhotoBatchSize) { continue; }
                    // The full list goes to the callback and a fresh list is started, so the
                    // posted closure never sees later additions. With 25 folders and a batch size
                    // of 10, the UI receives 10, 10 and then 5 entries.
                    var payload = batch;
                    batch = new List<KeyValuePair<string, string[]>>(PhotoBatchSize);
                    // The gen check runs on the UI thread when the callback executes, not when it
                    // is posted, so a scan started in between wins.
                    PostOnUi(() => { if (gen == _scanGen) { ApplyScanBatch(payload); } });
                }

                // The leftover partial batch, if any, is posted after the loop.
                if (batch.Count > 0)
                {
                    var payload = batch;
                    PostOnUi(() => { if (gen == _scanGen) { ApplyScanBatch(payload); } });
                }
            }
            catch (Exception ex)
            {
                // An exception stops the walk. Batches already posted still apply, and the
                // remaining folders wait for a later scan.
                PrintEngine.LogLine("扫描订单目录失败：" + ex.Message);
            }
            finally
            {
                // Posting FinishScan from finally means even a failed walk clears _scanning for
                // its generation.
                PostOnUi(() => { if (gen == _scanGen) { FinishScan(gen); } });
            }
        }

        /// <summary>主线程应用一批扫描结果：已有订单刷新照片，新订单建卡。</summary>
        private void ApplyScanBatch(List<KeyValuePair<string, string[]>> batch)
        {
            // A batch can arrive after the form has closed; it is dropped in that case.
            if (IsDisposed) { return; }
            // Layout is suspended so that adding many cards causes one relayout in the finally
            // block instead of one per card.
            flpOrders.SuspendLayout();
            try
            {
                foreach (var item in batch)
                {
                    // Progress is counted before the lookup, so every folder in the batch advances
                    // it whether it is new or already known.
                    _scanDone++;
                    OrderInfo existing;
                    // _orderByFolder is keyed by folder path, so a folder seen before keeps its
                    // OrderInfo and only its photo list changes.
                    if (_orderByFolder.TryGetValue(item.Key, out existing))
                    {
                        RefreshOrderPhotos(existing, item.Value);
                    }
                    else
                    {
                        CreateOrder(item.Key, item.Value);
                    }
                }
            }
            finally
            {
                flpOrders.ResumeLayout();
            }

            // 卡片可能增减，刷新筛选
            ApplyStatusFilter();
            // After the filter pass, which makes new cards follow the current search and status
            // right away, the folder info line is redrawn after every batch.
            _lastDirInfo = DateTime.MinValue;
            UpdateDirInfo();
        }

        /// <summary>扫描结束：刷新统计、按需重排、记录订单状态并唤醒派单。</summary>
        private void FinishScan(int gen)
        {
            // A stale FinishScan from a superseded scan returns here and leaves the newer scan's
            // flags alone.
            if (gen != _scanGen) { return; }
            _scanning = false;
            // Counters are reset before the disposed check, so even a closed form ends with no
            // scan marked as running.
            _scanDone = _scanTotal = 0;
            if (IsDisposed) { return; }

            _lastDirInfo = DateTime.MinValue;
            UpdateDirInfo();
            // Now that _scanning is false, this filter pass can show the no-result hint, which
            // stays hidden while a scan runs.
            ApplyStatusFilter();

            // 文件名排序已在 ScanExisting 中完成；仅在存在优先单时重排
            if (HasPriorityOrder())
            {
                // Without a starred order, the descending folder-name order from ScanExisting is
                // kept. A rebuild would instead sort unstarred orders by OrderIdKey.
                RebuildOrderQueue();
            }

            try
            {
                // IsPending is passed as the predicate for recording state. Any failure is
                // swallowed so that printing still proceeds.
                OrderStateStore.RecordAll(_orders, _cfg.ListeningFolder, IsPending);
            }
            catch { /* 记录失败不影响打印 */ }

            RefreshPrinterCards();
            // Workers are woken only after the whole scan has been applied and the queue
            // reordered.
            WakeWorkers();
        }

        /// <summary>状态栏基础文字：运行模式 · 当前用户名 · 监听目录。</summary>
        private string BaseStatusText
        {
            get
            {
                // The mode prefix differs between test mode and real printing. Both forms are
                // followed by the Windows user name and the listening folder.
                return (PrintEngine.TestMode ? "TEST MODE（虚拟打印 · 不出纸） · " : "PRINTING · ")
                    + Environment.UserName + " · " + _cfg.ListeningFolder;
            }
        }

        /// <summary>
        /// Builds a track panel holding a child named barFill with zero starting width. SetBar
        /// finds the fill by that name, so the two names must agree.
        /// </summary>
        private static Panel MakeBar(string name, int width, int height)
        {
            var track = new Panel { Name = name, Width = width, Height = height, BackColor = Track };
            track.Controls.Add(new Panel { Name = "barFill", Location = new Point(0, 0),
                                            Size = new Size(0, height), BackColor = Blue });
            return track;
        }

        /// <summary>按 done/total 把条形填充宽度设给 parent[barName] 轨道内的填充块。</summary>
        private static void SetBar(Control parent, string barName, int done, int total)
        {
            // Both lookups go by control name and silently do nothing if the bar was never built.
            Control track = parent.Controls[barName];
            if (track == null) { return; }
            Control fill = track.Controls["barFill"];
            if (fill == null) { return; }
            // done is capped at total and the scaling is done in double before truncating: a
            // 200-pixel track with 3 of 8 done gives 200*3/8 = 75. A total of zero or less yields
            // an empty bar instead of a division by zero.
            int w = total <= 0 ? 0 : (int)((double)track.Width * Math.Min(done, total) / total);
            // The final clamp keeps the width within 0..track width, for example when done is
            // negative.
            fill.Width = Math.Max(0, Math.Min(track.Width, w));
        }

        /// <summary>
        /// 按当前筛选显示「命中 / 总数」（未筛选时只显示总数）。
        /// 筛选按钮显示搜索词命中范围内各状态的数量。
        /// </summary>
        private void SetQueueCount()
        {
            // Counts are taken over _orders rather than over the cards, so orders whose cards are
            // hidden still count.
            string keyword = SearchKeyword();
            var counts = new Dictionary<string, int>();
            foreach (string name in StatusFilterNames)
            {
                // Every status button except All starts at zero, so a status with no orders still
                // shows 0.
                if (name != FilterAll) { counts[name] = 0; }
            }

            int total = 0;
            int matched = 0;
            if (_orders != null)
            {
                foreach (OrderInfo o in _orders)
                {
                    // Orders that miss the keyword are left out of both the per-status counts and
                    // the All total, so the buttons show how the search result splits by status.
                    if (!OrderMatchesKeyword(o, keyword)) { continue; }
                    total++;
                    string display = DisplayStatus(o);
                    // A display status that has no filter button still adds to the All total but
                    // to no individual button.
                    if (counts.ContainsKey(display)) { counts[display]++; }
                    // matched additionally requires the selected status; the keyword test already
                    // passed above.
                    if (StatusMatches(o)) { matched++; }
                }
            }

            foreach (KeyValuePair<Button, string> pair in _statusButtons)
            {
                // The All button shows the keyword-matched total; every other button shows its own
                // status count.
                int count = pair.Value == FilterAll
                    ? total
                    : (counts.TryGetValue(pair.Value, out int one) ? one : 0);
                string text = pair.Value + " " + count;
                // Text is assigned only when it differs, to avoid repainting buttons whose text
                // has not changed.
                if (pair.Key.Text != text) { pair.Key.Text = text; }
            }
            LayoutStatusFilterButtons();

            // Either a keyword or a non-All status counts as filtering. The label then reads
            // matched/total, such as 7/40; otherwise it shows just 40.
            bool filtered = keyword != null || _statusFilter != FilterAll;
            string queue = filtered ? matched + "/" + _orders.Count : _orders.Count.ToString();
            lblQueueCount.Text = queue;

            // 右侧数量标签按内容收缩，让长单号显示最多
            int textWidth = TextRenderer.MeasureText(queue, lblQueueCount.Font).Width + 12;
            if (textWidth < 26) { textWidth = 26; }
            if (textWidth > 76) { textWidth = 76; }
            if (lblQueueCount.Width != textWidth)
            {
                lblQueueCount.AutoEllipsis = true;
                lblQueueCount.Width = textWidth;
            }
            if (_statusTip != null)
            {
                _statusTip.SetToolTip(lblQueueCount,
                    filtered ? ("当前筛选命中 " + matched + " 单，共 " + _orders.Count + " 单") : ("共 " + _orders.Count + " 单"));
            }

            // The group title always shows the unfiltered total.
            grpQueue.Text = "订单队列 (" + _orders.Count + ")";
        }

        /// <summary>订单是否满足当前状态筛选。</summary>
        private bool StatusMatches(OrderInfo o)
        {
            // A null order never matches. With All selected, every non-null order matches.
            return o != null && (_statusFilter == FilterAll || DisplayStatus(o) == _statusFilter);
        }

        /// <summary>搜索框内容（空、占位提示均视为未搜索）。</summary>
        private string SearchKeyword()
        {
            // While the box shows its placeholder, its text is never treated as a search term.
            if (txtSearch == null || _searchShowingPlaceholder) { return null; }
            // Surrounding spaces are trimmed. A blank box returns null, which every caller here
            // treats as no search.
            string text = (txtSearch.Text ?? "").Trim();
            return text.Length == 0 ? null : text;
        }

        /// <summary>订单是否命中搜索词：单号 / 打印尺寸 / 原始文件夹名，一律不分大小写模糊匹配。</summary>
        private static bool OrderMatchesKeyword(OrderInfo o, string keyword)
        {
            // An empty keyword matches every order, including null.
            if (string.IsNullOrEmpty(keyword)) { return true; }
            if (o == null) { return false; }
            // Id, then Size, then the folder's own name are each tried as a case-insensitive
            // substring match. The first hit returns true.
            if (!string.IsNullOrEmpty(o.Id)
                && o.Id.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            if (!string.IsNullOrEmpty(o.Size)
                && o.Size.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            // Path.GetFileName keeps only the last path segment, so parent directory names never
            // produce a match.
            string folder = string.IsNullOrEmpty(o.FolderPath) ? null : Path.GetFileName(o.FolderPath);
            return folder != null && folder.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// 静默期：最近 30 秒内有变动、未被锁定的就绪单视为「摄入中」，不参与扫描派单，
        /// 避免复制中的残缺订单被打印。
        /// </summary>
        private static bool IsPending(OrderInfo o)
        {
            // Uses the local clock: a ready, unlocked order changed 12 seconds ago is pending,
            // while one changed 30 or more seconds ago is not. The change happens the next time
            // this is evaluated, with no event involved.
            return o != null && o.Status == "就绪" && !o.PendingLocked
                && (DateTime.Now - o.LastChangedAt).TotalSeconds < PendingSeconds;
        }

        /// <summary>
        /// 订单仍处于保护期：已锁定且未设到期时间，或尚未到期。
        /// 保护期内不参与扫描派单；到期转入「等待中」自动派单。
        /// </summary>
        private static bool IsRestoreLocked(OrderInfo o)
        {
            // Only orders with PendingLocked set can be in the protection period.
            if (o == null || !o.PendingLocked) { return false; }
            // DateTime.MinValue as the end time means locked with no expiry. Any other value keeps
            // the lock until local time passes it.
            return o.PendingLockUntil == DateTime.MinValue
                || DateTime.Now < o.PendingLockUntil;
        }

        /// <summary>
        /// 展示状态为「待处理」的订单。
        /// </summary>
        private static bool IsPendingOrder(OrderInfo o)
        {
            // Because this goes through DisplayStatus, it covers both ready orders in the quiet
            // period and ready orders under a restore lock.
            return DisplayStatus(o) == "待处理";
        }

        /// <summary>
        /// 「待处理」订单先不参与派单：处于静默期或保护期时在状态栏给出提示并返回 true。
        /// </summary>
        private bool GuardPendingDispatch(OrderInfo o)
        {
            if (o == null) { return false; }
            // An order that is neither lock-protected nor shown as pending can be dispatched.
            // Otherwise the status bar explains why, and true tells the caller to skip the order.
            if (!IsRestoreLocked(o) && !IsPendingOrder(o)) { return false; }
            lblStatus.Text = "订单 [" + o.Id + "] 处于「待处理」，保护期内不参与派单；"
                + "点详情区「照片打印」可立即打印，或等 " + PendingSeconds + " 秒后自动转入「等待中」。";
            return true;
        }

        /// <summary>界面展示状态：就绪单在保护期或静默期内叫「待处理」，否则叫「等待中」。</summary>
        private static string DisplayStatus(OrderInfo o)
        {
            if (o == null) { return ""; }
            switch (o.Status)
            {
                // Only ready orders are split: protected or quiet ones show as pending, the rest
                // as waiting. Other known statuses are mapped to display names, and unknown ones
                // pass through unchanged.
                case "就绪": return (IsRestoreLocked(o) || IsPending(o)) ? "待处理" : "等待中";
                case "打印中": return "打印中";
                case "已完成": return "已完成";
                case "已暂停": return "暂停打印";
                case "失败": return "异常处理";
                default: return o.Status;
            }
        }

        /// <summary>单张照片打印失败，且文件实际是 WebP。</summary>
        private static bool IsPhotoAbnormalPage(PhotoPage p)
        {
            // Only pages marked print-failed are considered, and of those only the ones whose file
            // PrintEngine.IsWebpFile reports as WebP.
            if (p == null || p.Status != "打印失败") { return false; }
            return PrintEngine.IsWebpFile(p.FilePath);
        }

        /// <summary>
        /// 订单失败，且有照片因 WebP 格式问题打印失败（按文件本身或失败原因判断）。
        /// </summary>
        private static bool IsPhotoAbnormalOrder(OrderInfo o)
        {
            // Only failed orders that have a page list can be abnormal.
            if (o == null || o.Status != "失败" || o.Pages == null) { return false; }
            // byProblem is true when the problem text contains either of the two WebP phrasings.
            // In that case any failed page qualifies, even if its file check does not.
            bool byProblem = !string.IsNullOrEmpty(o.Problem)
                && (o.Problem.IndexOf("实际是 WebP", StringComparison.OrdinalIgnoreCase) >= 0
                    || o.Problem.IndexOf("WebP 格式", StringComparison.OrdinalIgnoreCase) >= 0);
            foreach (PhotoPage p in o.Pages)
            {
                if (p != null && p.Status == "打印失败"
                    && (IsPhotoAbnormalPage(p) || byProblem))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 界面用的「实时展示状态」：在基础状态之上叠加两类派生标记。
        /// <list type="bullet">
        /// <item><description><b>暂停打印</b> — 内存仍「打印中」但该单已被取消。</description></item>
        /// <item><description><b>异常订单</b> — 失败且有照片因 WebP 格式问题打印失败。</description></item>
        /// </list>
        /// </summary>
        private static string DisplayStatusLive(OrderInfo o)
        {
            if (o == null) { return ""; }
            // These overlays take precedence over DisplayStatus. A printing order that PrintEngine
            // reports as cancelled shows as paused, and a failed order with WebP failures shows as
            // abnormal.
            if (o.Status == "打印中" && PrintEngine.IsOrderCancelled(o)) { return "暂停打印"; }
            if (o.Status == "失败" && IsPhotoAbnormalOrder(o)) { return "异常订单"; }
            return DisplayStatus(o);
        }

        /// <summary>展示状态对应的颜色。</summary>
        private static Color StatusColor(string display)
        {
            // Keys are display texts, so callers must pass a DisplayStatus or DisplayStatusLive
            // result. Waiting and any unlisted text fall through to gray.
            switch (display)
            {
                case "已完成": return Green;
                case "异常处理": return Red;
                case "异常订单": return PhotoAbnormalColor;
                case "打印中": return Orange;
                case "暂停打印": return Orange;
                case "待处理": return Orange;
                default: return Gray;
            }
        }

        /// <summary>
        /// 在订单队列顶栏生成状态筛选按钮。
        /// </summary>
        private void BuildStatusFilterButtons()
        {
            // Old buttons are disposed and the map is cleared so that rebuilding does not
            // accumulate buttons.
            ClearAndDispose(pnlStatusFilter);
            _statusButtons.Clear();
            foreach (string name in StatusFilterNames)
            {
                var btn = new Button
                {
                    Text = name,
                    Tag = name,
                    FlatStyle = FlatStyle.Flat,
                    Font = FilterFont,
                    BackColor = ColorTranslator.FromHtml("#f1f4f9"),
                    ForeColor = Dark,
                    Cursor = Cursors.Hand,
                    AutoEllipsis = true,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Margin = new Padding(0)
                };
                btn.FlatAppearance.BorderSize = 0;
                btn.Click += StatusFilterButton_Click;
                pnlStatusFilter.Controls.Add(btn);
                // _statusButtons maps each button to its filter name. Tag holds the same name,
                // which the click handler reads.
                _statusButtons[btn] = name;
            }
            pnlStatusFilter.Resize += (s, e) => LayoutStatusFilterButtons();

            _statusTextWidth = 0;
            foreach (string name in StatusFilterNames)
            {
                // The width is sized for the widest filter name followed by a three-digit count in
                // the bold font.
                _statusTextWidth = Math.Max(_statusTextWidth,
                    TextRenderer.MeasureText(name + " 999", FilterFontBold).Width);
            }
            RefreshStatusFilterButtons();
            LayoutStatusFilterButtons();
        }

        /// <summary>筛选按钮固定 4 列（名称 数量），留边后自动换行。</summary>
        private void LayoutStatusFilterButtons()
        {
            if (pnlStatusFilter == null || pnlStatusFilter.IsDisposed
                || _statusButtons.Count == 0)
            {
                return;
            }
            // Worked example with a client width of 400: cell = (400-16-12)/4 = 93. With
            // _statusTextWidth 60, desired = max(78, 74) = 78 and w = min(78, max(64, 93)) = 78.
            // Since 93-78 = 15 <= 24, w snaps to 93 so the row is filled.
            int desired = Math.Max(78, _statusTextWidth + 14);
            int cell = (pnlStatusFilter.ClientSize.Width - 16 - 12) / 4;
            int w = Math.Min(desired, Math.Max(64, cell));
            if (w < cell && cell - w <= 24) { w = cell; }
            // Rows round up over four columns: six buttons give 2 rows and a height of 12 + 48 + 4
            // = 64.
            int rows = (_statusButtons.Count + 4 - 1) / 4;
            int height = 12 + rows * 24 + (rows - 1) * 4;
            var first = pnlStatusFilter.Controls.Count > 0
                ? pnlStatusFilter.Controls[0] as Button : null;
            // Returns early when the first button already has this size and the panel this height,
            // which avoids relaying out on every resize.
            if (first != null && first.Width == w && first.Height == 24
                && pnlStatusFilter.Height == height)
            {
                return;
            }
            if (pnlStatusFilter.Height != height) { pnlStatusFilter.Height = height; }
            int i = 0;
            foreach (Control control in pnlStatusFilter.Controls)
            {
                if (!(control is Button btn)) { continue; }
                btn.Size = new Size(w, 24);
                // Buttons start 8 pixels from the left and 6 from the top, with 4-pixel gaps.
                // Button index 5 lands in column 1, row 1, at y = 34.
                btn.Location = new Point(
                    8 + (i % 4) * (w + 4),
                    6 + (i / 4) * 28);
                i++;
            }
        }

        /// <summary>点击状态筛选按钮：再点当前选中项恢复「全部」。</summary>
        private void StatusFilterButton_Click(object sender, EventArgs e)
        {
            var btn = sender as Button;
            string name = btn == null ? null : btn.Tag as string;
            if (string.IsNullOrEmpty(name)) { return; }

            // Clicking the selected status returns to All, and clicking All while on All stays on
            // All.
            _statusFilter = (_statusFilter == name && name != FilterAll) ? FilterAll : name;
            RefreshStatusFilterButtons();
            // Batch selections are cleared before the filter changes which cards are visible.
            ClearCheckedOrders();
            ApplyStatusFilter();
            ScrollOrderListToTop();   // 分类切换后从头看
        }

        /// <summary>刷新筛选按钮的选中态（当前选中项高亮、加粗）。</summary>
        private void RefreshStatusFilterButtons()
        {
            foreach (KeyValuePair<Button, string> pair in _statusButtons)
            {
                bool selected = pair.Value == _statusFilter;
                pair.Key.BackColor = selected ? Blue : ColorTranslator.FromHtml("#f1f4f9");
                pair.Key.ForeColor = selected ? Color.White : Dark;
               pair.Key.Font = selected ? FilterFontBold : FilterFont;
            }
        }

        /// <summary>筛选切换后，把卡片流滚回顶部。</summary>
        private void ScrollOrderListToTop()
        {
            if (flpOrders == null || flpOrders.IsDisposed) { return; }
            // Layout is forced first so the scroll range reflects the newly shown and hidden cards
            // before the position is reset.
            flpOrders.PerformLayout();
            if (flpOrders.AutoScrollPosition.Y != 0)
            {
                flpOrders.AutoScrollPosition = new Point(0, 0);
            }
        }

        /// <summary>按搜索框 + 状态筛选同时决定卡片显示；两个条件可叠加。</summary>
        private void ApplyStatusFilter()
        {
            if (flpOrders == null || flpOrders.IsDisposed) { return; }
            string keyword = SearchKeyword();
            int visible = 0;
            flpOrders.SuspendLayout();
            try
            {
                // Controls without an OrderInfo tag, such as the no-result label, are skipped and
                // keep their visibility.
                foreach (Control c in flpOrders.Controls)
                {
                    var o = c.Tag as OrderInfo;
                    if (o == null) { continue; }
                    bool show = StatusMatches(o) && OrderMatchesKeyword(o, keyword);
                    c.Visible = show;
                    if (show) { visible++; }
                }
            }
            finally
            {
                // ResumeLayout(true) applies the pending layout immediately, so the count, hint
                // and batch bar below work against the updated flow.
                flpOrders.ResumeLayout(true);
            }
            SetQueueCount();
            UpdateNoResultHint(visible, keyword);
            RefreshBatchBar();
        }

        /// <summary>队列里存在单子但筛选后一单都显示不出来时，在空白处给个明确说明。</summary>
        private void UpdateNoResultHint(int visible, string keyword)
        {
            if (flpOrders == null || flpOrders.IsDisposed) { return; }
            bool filterActive = keyword != null || _statusFilter != FilterAll;
            // The hint appears only when the queue is non-empty, no scan is running, a filter is
            // active and nothing is visible. An empty queue or a running scan never shows it.
            bool empty = visible == 0 && _orders != null && _orders.Count > 0
                         && !_scanning && filterActive;
            if (!empty)
            {
                if (_noResultLabel != null)
                {
                    // The field is cleared before the label is removed and disposed, so later
                    // calls create a new label instead of reusing a disposed one.
                    Label old = _noResultLabel;
                    _noResultLabel = null;
                    if (flpOrders.Controls.Contains(old)) { flpOrders.Controls.Remove(old); }
                    if (!old.IsDisposed) { old.Dispose(); }
                }
                return;
            }
            // The label is created once and then reused; only its text changes on later calls.
            if (_noResultLabel == null || _noResultLabel.IsDisposed)
            {
                _noResultLabel = new Label
                {
                    AutoSize = false,
                    Size = new Size(Math.Max(160, flpOrders.ClientSize.Width - 24), 56),
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Gray,
                    BackColor = Color.Transparent,
                    Font = CardFont9,
                    Margin = new Padding(2, 10, 2, 2)
                };
                flpOrders.Controls.Add(_noResultLabel);
            }
            // With a keyword, the message names it and, if a status is also selected, that status
            // too. With a status alone, it names only the status.
            _noResultLabel.Text = keyword != null
                ? ("没有匹配「" + keyword + "」的订单"
                    + (_statusFilter == FilterAll ? "" : "（当前限「" + _statusFilter + "」）"))
                : ("「" + _statusFilter + "」没有订单");
        }

        #region 排队批量选择（批量删除订单）

        /// <summary>
        /// 订单队列顶栏的「批量删除」按钮 + 批量操作蓝条（筛选框下方）。
        /// 搜索 + 状态 + 批量已选可叠加。
        /// </summary>
        private void SetupOrderBatchUi()
        {
            // Runs once: an existing _btnBatchMode or a missing header makes any later call a
            // no-op.
            if (pnlQueueHeader == null || _btnBatchMode != null) { return; }

            _btnBatchMode = new Button
            {
                Text = "批量删除",
                Size = new Size(74, 23),
                Location = new Point(200, 5),
                FlatStyle = FlatStyle.Flat,
                BackColor = ColorTranslator.FromHtml("#f1f4f9"),
                ForeColor = Dark,
                Font = FilterFont,
                Cursor = Cursors.Hand
            };
            _btnBatchMode.FlatAppearance.BorderSize = 0;
            // The header button toggles batch mode; the bar's finish button only turns it off.
            _btnBatchMode.Click += (s, e) => SetOrderBatchMode(!_orderBatchMode);
            if (_statusTip != null)
            {
                _statusTip.SetToolTip(_btnBatchMode, "批量删除：先按状态 / 单号筛选，再全选或逐个点选订单");
            }
            pnlQueueHeader.Controls.Add(_btnBatchMode);
            // The batch button is kept right-aligned whenever the header resizes.
            pnlQueueHeader.Resize += (s, e) => LayoutQueueHeader();
            LayoutQueueHeader();

            _pnlBatchBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 34,
                BackColor = ColorTranslator.FromHtml("#eaf2ff"),
                Visible = false
            };
            _lblBatchInfo = new Label
            {
                Text = "已选 0 单",
                Location = new Point(8, 9),
                AutoSize = false,
                Size = new Size(100, 18),
                ForeColor = Blue,
                Font = FilterFontBold,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            _btnBatchAll = MakeBatchButton("全选", "全选当前分类（状态筛选 + 搜索）里的订单");
            _btnBatchInvert = MakeBatchButton("反选", "把当前分类里已勾选 / 未勾选的订单互换");
            _btnBatchDelete = MakeBatchButton("删除", "删除已勾选的订单（文件夹一并删除）");
            _btnBatchExit = MakeBatchButton("完成", "退出批量选择");
            _btnBatchDelete.BackColor = FailBg;
            _btnBatchDelete.ForeColor = Red;
            _btnBatchDelete.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#f3c9c9");

            _btnBatchAll.Click += (s, e) => SelectAllVisibleOrders();
            _btnBatchInvert.Click += (s, e) => InvertVisibleOrders();
            _btnBatchDelete.Click += (s, e) => BatchDeleteCheckedOrders();
            _btnBatchExit.Click += (s, e) => SetOrderBatchMode(false);

            _pnlBatchBar.Controls.AddRange(new Control[]
            {
                _lblBatchInfo, _btnBatchAll, _btnBatchInvert, _btnBatchDelete, _btnBatchExit
            });
            _pnlBatchBar.Resize += (s, e) => LayoutBatchBar();
            grpQueue.Controls.Add(_pnlBatchBar);
            // Taking the filter panel's child index pushes the filter panel one step back in
            // z-order. Top-docked controls are laid out from the back, so the bar ends up just
            // below the filters.
            grpQueue.Controls.SetChildIndex(_pnlBatchBar, grpQueue.Controls.GetChildIndex(pnlStatusFilter));
            LayoutBatchBar();
        }

        /// <summary>
        /// Gives the batch bar buttons a shared look and tooltip; callers attach their own click
        /// handlers.
        /// </summary>
        private Button MakeBatchButton(string text, string tip)
        {
            var btn = new Button
            {
                Text = text,
                Size = new Size(46, 23),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Dark,
                Font = FilterFont,
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#c8d6ea");
            if (_statusTip != null) { _statusTip.SetToolTip(btn, tip); }
            return btn;
        }

        private void LayoutQueueHeader()
        {
            if (_btnBatchMode == null || pnlQueueHeader == null
                || pnlQueueHeader.IsDisposed) { return; }
            // The button sits 8 pixels from the right edge but never left of x = 110.
            int x = pnlQueueHeader.Width - _btnBatchMode.Width - 8;
            if (x < 110) { x = 110; }
            // Location is set only when it actually changes.
            if (_btnBatchMode.Location.X != x || _btnBatchMode.Location.Y != 5)
            {
                _btnBatchMode.Location = new Point(x, 5);
            }
        }

        #endregion

        #region 优先执行（☆/★ 切换）

        /// <summary>点 ☆/★：已优先则取消优先、回到普通排队顺序；否则设为最新（最高）优先。</summary>
        private void ToggleOrderPriority(OrderInfo o)
        {
            if (o == null || !_orders.Contains(o)) { return; }
            // Unstarring sets Priority to 0 and rebuilds the queue, which puts the order back
            // among unstarred orders sorted by OrderIdKey.
            if (o.Priority > 0)
            {
                o.Priority = 0;
                // 取消优先后按单号重新排队
                RebuildOrderQueue();
                PrintEngine.LogLine("订单 [" + o.Id + "] 取消优先。");
                lblStatus.Text = "订单 [" + o.Id + "] 已取消优先，回到普通排队顺序。";
            }
            else
            {
                // The new number exceeds both _prioritySeq and every existing priority, so the
                // latest star ranks first. Starring A, B, C in turn gives 1, 2, 3, and C ranks
                // first.
                int max = _prioritySeq;
                foreach (OrderInfo x in _orders)
                {
                    if (x != null && x.Priority > max) { max = x.Priority; }
                }
                // Near int.MaxValue the priorities are compacted before max + 1 is taken, so the
                // increment cannot overflow.
                if (max >= int.MaxValue - 1)
                {
                    RenumberPriorities();
                    max = _prioritySeq;
                }
                _prioritySeq = max + 1;
                o.Priority = _prioritySeq;
                RebuildOrderQueue();
                PrintEngine.LogLine("订单 [" + o.Id + "] 设为优先（优先号 " + o.Priority + "）。");
                lblStatus.Text = PriorityHint(o);
            }
            // The clicked card is updated directly; the rebuild above has already refreshed the
            // marks on all cards.
            UpdateOrderCard(o);
            // 自动打印运行中则立即唤醒派单
            if (_autoRunning) { WakeWorkers(); }
        }

        #endregion

        private string PriorityHint(OrderInfo o)
        {
            int rank = PriorityRank(o);
            string head = "订单 [" + o.Id + "] 已设为优先第 " + rank + " 位，有空闲打印机时先打它。";
            // Status-specific suffixes tell staff why a starred order may not print right away.
            if (o.Status == "打印中")
            {
                return head + "（该单正在打印）";
            }
            if (o.Status == "失败")
            {
                return head + "（该单是「异常处理」，需点 ▶ 或【照片打印】恢复后才会打）";
            }
            if (o.Status == "已暂停")
            {
                return head + "（该单已暂停，点 ▶ 恢复后才打）";
            }
            if (IsPendingOrder(o))
            {
                return head + "（该单处于「待处理」，30 秒静默期结束后才参与自动派单）";
            }
            return head;
        }

        /// <summary>优先单排第几位（1 = 优先级最高；0 = 不是优先单）。</summary>
        private int PriorityRank(OrderInfo o)
        {
            // Rank counts orders with a strictly higher priority, so equal numbers share a rank.
            // With priorities 5, 3, 3, both 3s rank 2.
            if (o == null || o.Priority <= 0) { return 0; }
            int higher = 0;
            foreach (OrderInfo x in _orders)
            {
                if (x != null && x.Priority > o.Priority) { higher++; }
            }
            return higher + 1;
        }

        private bool HasPriorityOrder()
        {
            foreach (OrderInfo x in _orders)
            {
                // Stops at the first starred order found.
                if (x != null && x.Priority > 0) { return true; }
            }
            return false;
        }

        /// <summary>
        /// 优先号接近 int 上限时，把优先单重新编号为 1..n。
        /// </summary>
        private void RenumberPriorities()
        {
            // Afterwards _prioritySeq equals n, the number of starred orders; the highest keeps the top number.
            var pri = _orders.Where(x => x != null && x.Priority > 0)
                             .OrderBy(x => x.Priority).ToList();
            _prioritySeq = 0;
            foreach (OrderInfo x in pri) { x.Priority = ++_prioritySeq; }
        }

        /// <summary>
        /// 按「当前优先度」对整队重拍：优先单压在前面且按优先号从高到低排，
        /// 其余单按单号倒序靠后。同时改 _orders 顺序 + 卡片顺序。
        /// </summary>
        private void RebuildOrderQueue()
        {
            if (IsDisposed || _orders.Count == 0) { return; }
            // Starred orders go first, highest number first. The rest follow by OrderIdKey in
            // descending order under NaturalIdComparer.
            var pri = _orders.Where(x => x != null && x.Priority > 0)
                             .OrderByDescending(x => x.Priority).ToList();
            var normals = _orders.Where(x => x == null || x.Priority <= 0)
                                 .OrderByDescending(OrderIdKey, NaturalIdComparer.Instance).ToList();
            // _orders is cleared and refilled in place, so any holder of the same list sees the
            // new order.
            _orders.Clear();
            _orders.AddRange(pri);
            _orders.AddRange(normals);
            // _prioritySeq is raised to the largest priority present, so the next star lands above
            // all of them.
            foreach (OrderInfo x in pri)
            {
                if (x.Priority > _prioritySeq) { _prioritySeq = x.Priority; }
            }
            // Cards are not moved during a scan. FinishScan calls this again after clearing
            // _scanning whenever a starred order exists.
            if (!_scanning) { ReorderOrderCards(); }
            // Every starred order's rank can shift, so all marks are refreshed rather than only
            // the changed card.
            RefreshPriorityMarks();
            ApplyStatusFilter();
        }

        /// <summary>就地刷新每张卡片的状态标签与 ☆/★（状态变了也会顺带更新）。</summary>
        private void RefreshPriorityMarks()
        {
            if (flpOrders == null || flpOrders.IsDisposed) { return; }
            foreach (Control c in flpOrders.Controls)
            {
                var o = c.Tag as OrderInfo;
                if (o == null) { continue; }
                // 状态框：优先单带排名；用实时展示状态
                Control status = c.Controls["status"];
                if (status != null)
                {
                    // Starred cards get a prefix made of the priority label, their rank and a
                    // separator before the live status text.
                    string baseText = DisplayStatusLive(o);
                    int rank = o.Priority > 0 ? PriorityRank(o) : 0;
                    string text = rank > 0 ? "优先" + rank + " · " + baseText : baseText;
                    if (status.Text != text) { status.Text = text; }
                }
                // Cards without a prio child still get the status update above, then are skipped.
                Control mark = c.Controls["prio"];
                if (mark == null) { continue; }
                bool high = o.Priority > 0;
                string t = high ? "★" : "☆";
                if (mark.Text != t) { mark.Text = t; }
                Color want = high ? Orange : Gray;
                if (mark.ForeColor != want) { mark.ForeColor = want; }
                if (_statusTip != null)
                {
                    _statusTip.SetToolTip(
                        mark,
                        high
                            ? ("优先第 " + PriorityRank(o) + " 位（点一下取消优先）")
                            : "点一下设为优先：空闲打印机会先打它。后点的更优先（C > B > A）。");
                }
            }
        }

        /// <summary>把卡片在 UI 流里的顺序摆成与 _orders 一致（只动展示，不动数据）。</summary>
        private void ReorderOrderCards()
        {
            if (flpOrders == null || flpOrders.IsDisposed) { return; }
            // Cards are indexed by their OrderInfo tag. If two cards share an order, only the
            // first one found is kept.
            var cards = new Dictionary<OrderInfo, Control>();
            foreach (Control c in flpOrders.Controls)
            {
                var o = c.Tag as OrderInfo;
                if (o != null && !cards.ContainsKey(o)) { cards[o] = c; }
            }
            if (cards.Count == 0) { return; }
            flpOrders.SuspendLayout();
            try
            {
                int index = 0;
                foreach (OrderInfo o in _orders)
                {
                    // index counts only orders that have a live card, so orders without a card
                    // leave no gaps. If the second order has no card, the third order's card goes
                    // to index 1.
                    if (!cards.TryGetValue(o, out Control c) || c.IsDisposed) { continue; }
                    if (flpOrders.Controls.GetChildIndex(c) != index)
                    {
                        flpOrders.Controls.SetChildIndex(c, index);
                    }
                    index++;
                }
            }
            finally
            {
                flpOrders.ResumeLayout();
            }
            // An explicit layout follows ResumeLayout so the new child order is arranged.
            flpOrders.PerformLayout();
        }

        /// <summary>订单号 / 文件夹名用于稳定排序的 key。</summary>
        private static string OrderIdKey(OrderInfo o)
        {
            if (o == null) { return ""; }
            // Falls back to the folder name when Id is empty. A path that Path.GetFileName rejects
            // yields an empty key instead of throwing, so the sort keeps going.
            if (!string.IsNullOrEmpty(o.Id)) { return o.Id; }
            try
            {
                return string.IsNullOrEmpty(o.FolderPath) ? "" : Path.GetFileName(o.FolderPath);
            }
            catch { return ""; }
        }

        #endregion
    }
}
