/*
 * Shows either past print jobs or the orders of the current run in one grid, with a log pane below
 * that follows the selected row. Reload rebuilds the grid from PrintHistoryStore or from the
 * order-provider delegate, filtered by the search text and, for history, by RangeFrom. It then
 * calls RefreshLog, which filters the in-memory lines that LoadLog read. The log-day dropdown,
 * RefreshLogDayItems, SwitchLogTo and EnsureLogDayFor all share _logFile and use _switchingLog so
 * that changes made by the code do not loop back. All work runs on the UI thread through Windows
 * Forms timers: a 300 ms debounce for the search box and a 3 s tick that reloads only while
 * something is printing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Printer
{
    /// <summary>
    /// 「查看历史」窗口：
    ///   1) 数据源在「打印历史记录」与「本次运行订单」之间切换；都可模糊搜索（历史：订单号/机器/备注；本次运行：订单号/打印机）。
    ///   2) 打印历史记录：按时间范围查询。
    ///   3) 选中某行时底部日志只显示该订单的记录（print-yyyy-MM-dd.log 按天滚动）。
    ///   时间范围 / 数据源 / 搜索框改动后自动更新；有订单正在打印时每 3 秒自动刷新。
    /// </summary>
    internal sealed class HistoryForm : Form
    {
        /// <summary>
        /// Row cap passed to PrintHistoryStore.Query; when a query returns this many records, the
        /// count label asks the user to narrow the date range instead of reporting a total.
        /// </summary>
        private const int MaxRows = 5000;

        /// <summary>
        /// Called on each reload in current-run mode to fetch a fresh order list; it may be null,
        /// in which case that mode shows an empty grid.
        /// </summary>
        private readonly Func<List<OrderInfo>> _orderProvider;
        private readonly TextBox _txtSearch;
        private readonly ComboBox _cmbRange;
        private readonly ComboBox _cmbSource;
        private readonly Label _lblCount;
        private readonly Label _lblFile;
        private readonly DataGridView _grid;
        private readonly Label _lblLog;
        private readonly TextBox _boxLog;
        private readonly Timer _timer;
        private readonly Timer _searchTimer;     // 搜索框防抖
        /// <summary>
        /// Held for the whole of Reload, so both re-entry and the RefreshLog calls driven by
        /// SelectionChanged are skipped until the rebuild ends.
        /// </summary>
        private bool _reloading;                  // 防止重入重排

        // 底部日志当前展示的那个文件，以及所在文件夹（便于打开 / 按天找同一个文件）
        private string _logFolder;
        /// <summary>
        /// The log file currently shown; it starts as the constructor's path, but
        /// RefreshLogDayItems replaces it with the newest dated file when that path is not among
        /// the listed files.
        /// </summary>
        private string _logFile;
        private ComboBox _cmbLogDay;              // 底部「打印日志」日期下拉
        private bool _switchingLog;               // 程序改日志下拉时防回环

        private readonly Font _boldFont;
        private readonly ToolTip _tip;

        /// <summary>0=打印历史记录  1=本次运行订单</summary>
        private int Mode { get { return _cmbSource == null || _cmbSource.SelectedIndex <= 0 ? 0 : 1; } }

        /// <summary>
        /// The last lines of _logFile as read by LoadLog, at most 20000; RefreshLog filters from
        /// this cache, so the file is reread only on load, refresh, day switch or an auto-refresh
        /// tick.
        /// </summary>
        private string[] _logLines = new string[0];

        public HistoryForm(string logPath, Func<List<OrderInfo>> orderProvider)
        {
            _logFile = logPath;
            // GetDirectoryName can throw on a malformed path; the exception is swallowed and
            // _logFolder stays null, which leaves the log-day list empty and makes the open-log
            // button skip its folder fallback.
            try { _logFolder = string.IsNullOrEmpty(logPath) ? null : Path.GetDirectoryName(logPath); }
            catch { }
            _orderProvider = orderProvider;

            Text = "查看历史 - 打印记录";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1140, 660);
            MinimumSize = new Size(880, 520);
            MinimizeBox = false; MaximizeBox = true;
            Font = new Font("Microsoft YaHei", 9f);
            _boldFont = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
            BackColor = Color.White;

            // ── 工具行：搜索框 + 时间范围 ──
            var lblSearch = new Label { Text = "订单号：", Location = new Point(12, 14), Size = new Size(64, 22), TextAlign = ContentAlignment.MiddleLeft };
            _txtSearch = new TextBox { Location = new Point(76, 10), Size = new Size(220, 25), Font = new Font("Microsoft YaHei", 9.5f) };
            _searchTimer = new Timer { Interval = 300 };
            // Every keystroke restarts the 300 ms timer, so typing several characters quickly
            // triggers one Reload 300 ms after the last key; selection is not kept because the
            // filtered row set changes.
            _searchTimer.Tick += delegate { _searchTimer.Stop(); Reload(false); };
            _txtSearch.TextChanged += delegate { _searchTimer.Stop(); _searchTimer.Start(); };
            _tip = new ToolTip();
            _tip.SetToolTip(_txtSearch, "支持模糊查询：输入订单号的一部分即可，也能搜机器名 / 打印机名 / 备注。\r\n搜索范围是上面「时间」选中的那一段；范围越大翻的文件越多，查很早的单请先选「近 1 年 / 全部」。");

            var lblRange = new Label { Text = "时间：", Location = new Point(310, 14), Size = new Size(44, 22), TextAlign = ContentAlignment.MiddleLeft };
            _cmbRange = new ComboBox { Location = new Point(356, 10), Size = new Size(100, 25), DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbRange.Items.AddRange(new object[] { "全部", "今天", "近 3 天", "近 7 天", "近 30 天", "近 90 天", "近 1 年" });
            // Index 4 is the 30-day range; it is set before the handler is attached, so
            // construction does not trigger a Reload.
            _cmbRange.SelectedIndex = 4;
            _cmbRange.SelectedIndexChanged += delegate { Reload(true); };

            _cmbSource = new ComboBox { Location = new Point(462, 10), Size = new Size(150, 25), DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbSource.Items.AddRange(new object[] { "打印历史记录", "本次运行订单" });
            _cmbSource.SelectedIndex = 0;
            // Current-run orders have no date filter, so the range combo is disabled while that
            // source is selected.
            _cmbSource.SelectedIndexChanged += delegate { _cmbRange.Enabled = Mode == 0; Reload(true); };

            _lblCount = new Label { Location = new Point(624, 14), Size = new Size(240, 22), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(90, 90, 90) };

            var lblLogDay = new Label { Text = "日志：", Location = new Point(866, 14), Size = new Size(44, 22), TextAlign = ContentAlignment.MiddleLeft };
            _cmbLogDay = new ComboBox { Location = new Point(912, 10), Size = new Size(150, 25), DropDownStyle = ComboBoxStyle.DropDownList };
            // Ignored while the code itself fills or changes the dropdown, so only a user's pick
            // reaches SwitchLogTo.
            _cmbLogDay.SelectedIndexChanged += delegate { if (_switchingLog) return; SwitchLogTo(_cmbLogDay.SelectedItem as LogDayItem); };

            // ── 订单列表 ──
            _grid = new DataGridView
            {
                Location = new Point(12, 44),
                Size = new Size(1116, 340),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                ColumnHeadersHeight = 30,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                EnableHeadersVisualStyles = false
            };
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 244, 248);
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
            _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.RowTemplate.Height = 25;
            _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 252);
            // Column order here must match the positional values that AddHistoryRow and
            // AddOrderRow pass to Rows.Add, which fills cells by index.
            AddColumn("colId", "订单号", 150, DataGridViewContentAlignment.MiddleLeft);
            AddColumn("colSize", "尺寸", 74, DataGridViewContentAlignment.MiddleCenter);
            AddColumn("colMachine", "加工机器", 118, DataGridViewContentAlignment.MiddleLeft);
            AddColumn("colStart", "开始时间", 140, DataGridViewContentAlignment.MiddleCenter);
            AddColumn("colEnd", "结束时间", 140, DataGridViewContentAlignment.MiddleCenter);
            AddColumn("colCost", "耗时", 72, DataGridViewContentAlignment.MiddleRight);
            // ★ 总张数（订单整单照片总数）和 本次（本次送打的）分清，免得误解成「印刷份数」或「多印一份」
            AddColumn("colOrderTotal", "总张数", 56, DataGridViewContentAlignment.MiddleRight);
            AddColumn("colTotal", "本次", 52, DataGridViewContentAlignment.MiddleRight);
            AddColumn("colOk", "成功", 50, DataGridViewContentAlignment.MiddleRight);
            AddColumn("colFail", "失败", 50, DataGridViewContentAlignment.MiddleRight);
            AddColumn("colStatus", "状态", 78, DataGridViewContentAlignment.MiddleCenter);
            var colRemark = new DataGridViewTextBoxColumn
            {
                Name = "colRemark",
                HeaderText = "备注",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 90,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            colRemark.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            _grid.Columns.Add(colRemark);
            _grid.Columns["colOrderTotal"].ToolTipText = "订单整单照片总数（含之前已打过的）";
            _grid.Columns["colTotal"].ToolTipText = "本次实际送打的照片数（续打 / 多选 / 补打只算这一部分）";
            // Fires on every row change, including during Reload's Clear and Add; RefreshLog
            // returns early while _reloading is set, and Reload calls it once at the end.
            _grid.SelectionChanged += delegate { RefreshLog(); };
            _grid.CellDoubleClick += delegate { CopyOrderId(); };

            // ── 底部日志区 ──
            _lblLog = new Label
            {
                Text = "打印日志",
                Location = new Point(12, 392),
                Size = new Size(1116, 20),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Color.FromArgb(110, 110, 110),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _boxLog = new TextBox
            {
                Location = new Point(12, 414),
                Size = new Size(1116, 202),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Multiline = true,
                ReadOnly = true,
                WordWrap = false,
                ScrollBars = ScrollBars.Both,
                BackColor = Color.FromArgb(252, 252, 252),
                Font = new Font("Consolas", 9f)
            };

            // ── 底部按钮 ──
            var btnClear = new Button { Text = "清空历史", Location = new Point(12, 626), Size = new Size(96, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            btnClear.Click += delegate { ClearHistory(); };
            var btnRefresh = new Button { Text = "刷新", Location = new Point(116, 626), Size = new Size(76, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            // Same sequence as on Load: rescan the log days, reread the chosen file, update the
            // folder label, then rebuild the grid, which ends by redrawing the log pane.
            btnRefresh.Click += delegate { RefreshLogDayItems(); LoadLog(); UpdateFileLabel(); Reload(false); };
            var btnLog = new Button { Text = "打开日志文件", Location = new Point(200, 626), Size = new Size(108, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            btnLog.Click += delegate { OpenLogFile(); };
            _lblFile = new Label
            {
                Text = "历史记录目录：" + PrintHistoryStore.CurrentFolder,
                Location = new Point(316, 630),
                Size = new Size(640, 20),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Color.FromArgb(150, 150, 150),
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            var btnClose = new Button { Text = "关闭", Location = new Point(1028, 626), Size = new Size(100, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnClose.Click += delegate { Close(); };

            Controls.AddRange(new Control[] { lblSearch, _txtSearch, lblRange, _cmbRange, _cmbSource, _lblCount, lblLogDay, _cmbLogDay, _grid, _lblLog, _boxLog, btnClear, btnRefresh, btnLog, _lblFile, btnClose });
            AcceptButton = null;   // 不设回车默认键，防止回车关窗

            // ── 自动刷新：每 3 秒一次，无打印就跳过 ──
            _timer = new Timer { Interval = 3000 };
            _timer.Tick += delegate { TickAutoRefresh(); };
            _timer.Start();

            // RefreshLogDayItems must run before LoadLog because it may switch _logFile to the
            // newest dated file; Reload comes last and draws the log pane from the lines just
            // loaded.
            Load += delegate { RefreshLogDayItems(); LoadLog(); UpdateFileLabel(); Reload(false); };
            // Timers are stopped and disposed first so that no tick can run against the closed
            // form.
            FormClosed += delegate
            {
                _timer.Stop();
                _timer.Dispose();
                _searchTimer.Stop();
                _searchTimer.Dispose();
                _boldFont.Dispose();
                _tip.Dispose();
            };
        }

        private void UpdateFileLabel()
        {
            if (_lblFile == null) return;
            try
            {
                // DayCount can throw while reading the folder; the catch falls back to showing the
                // folder path without the day count.
                _lblFile.Text = "历史记录目录：" + PrintHistoryStore.CurrentFolder
                    + "（按天一个文件 printhistory-yyyy-MM-dd.xml，现有 " + PrintHistoryStore.DayCount() + " 天）";
            }
            catch { _lblFile.Text = "历史记录目录：" + PrintHistoryStore.CurrentFolder; }
        }

        /// <summary>
        /// Every column added here is non-sortable, so rows stay in the order in which the data
        /// source returned them.
        /// </summary>
        private void AddColumn(string name, string header, int width, DataGridViewContentAlignment align)
        {
            var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable };
            col.DefaultCellStyle.Alignment = align;
            _grid.Columns.Add(col);
        }

        // ────────────── 数据加载 ──────────────

        /// <summary>按「时间范围」算出起始日期（全部 返回 null =「不限天数」）。</summary>
        private DateTime? RangeFrom()
        {
            // Each start date counts today as one of the days, so 近 7 天 starts six days before
            // today and spans seven calendar days including today.
            switch (_cmbRange.SelectedIndex)
            {
                case 1: return DateTime.Today;                  // 今天
                case 2: return DateTime.Today.AddDays(-2);      // 近 3 天
                case 3: return DateTime.Today.AddDays(-6);      // 近 7 天
                case 4: return DateTime.Today.AddDays(-29);     // 近 30 天
                case 5: return DateTime.Today.AddDays(-89);     // 近 90 天
                case 6: return DateTime.Today.AddDays(-364);    // 近 1 年
                default: return null;                            // 全部
            }
        }

        /// <summary>重新把当前数据源 + 搜索 + 时间范围 装进表格。keepSelection：尽量保持刚才选中的那一行。</summary>
        private void Reload(bool keepSelection = true)
        {
            // The flag also blocks a timer tick or combo change that arrives while a long query is
            // showing the wait cursor.
            if (_reloading || _grid == null) return;
            _reloading = true;
            _grid.SuspendLayout();
            Cursor oldCursor = Cursor;
            try
            {
                Cursor = Cursors.WaitCursor;
                // The key must be read before Rows.Clear, which drops the selection.
                string keepKey = keepSelection ? SelectedKey() : null;
                _grid.Rows.Clear();

                if (Mode == 0)
                {
                    // 按天只读用户指定的时间段对应的文件 + 订单号/机器/备注搜索
                    List<PrintHistoryRecord> list = PrintHistoryStore.Query(_txtSearch.Text, RangeFrom(), MaxRows);
                    foreach (PrintHistoryRecord r in list) AddHistoryRow(r);
                    // Counts records still marked 打印中, for the label only; the auto-refresh asks
                    // the store separately.
                    int printing = list.Count(x => x.Status == "打印中");
                    // Only the count is checked, so exactly 5000 returned records are reported as
                    // truncated even if no more exist.
                    bool truncated = list.Count >= MaxRows;
                    if (list.Count == 0)
                        _lblCount.Text = "没有符合条件的记录" + (RangeFrom() == null && string.IsNullOrWhiteSpace(_txtSearch.Text) ? "（打印一次后这里就会有记录，也可切到「本次运行订单」看当前单）" : "");
                    else if (truncated)
                        _lblCount.Text = "最近 " + list.Count + " 条（请缩小时间范围）";
                    else
                        _lblCount.Text = "共 " + list.Count + " 条记录" + (printing > 0 ? "，正在打印 " + printing + " 条" : "");
                }
                else
                {
                    List<OrderInfo> orders = _orderProvider == null ? new List<OrderInfo>() : _orderProvider();
                    string kw = (_txtSearch.Text ?? "").Trim();
                    if (kw.Length > 0)
                        orders = orders.Where(o => (o.Id ?? "").IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0 || (o.PrinterName ?? "").IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    foreach (OrderInfo o in orders) AddOrderRow(o);
                    _lblCount.Text = "本次运行共 " + orders.Count + " 单";
                }

                // If the kept key is no longer present, this call selects nothing.
                if (keepKey != null) SelectByKey(keepKey);
            }
            finally
            {
                Cursor = oldCursor;
                _grid.ResumeLayout();
                _reloading = false;
            }
            // Runs after _reloading is cleared, so the log pane is drawn once for the final
            // selection.
            RefreshLog();
        }

        private void AddHistoryRow(PrintHistoryRecord r)
        {
            string start = r.StartTime.ToString("yyyy-MM-dd HH:mm:ss");
            // Unfinished jobs show a dash for the end time; the duration column still uses
            // r.Duration.
            string end = r.Ended ? r.EndTime.ToString("yyyy-MM-dd HH:mm:ss") : "—";
            string dur = FormatDuration(r.Duration);
            string size = (r.Laminate ? "塑封 " : "") + r.Size;
            // ★ 总张数（订单整单照片总数）和本次（本次送打的照片数）分清楚。
            // 例：本次只续打 26 张但订单有 28 张 → 总张数 28 / 本次 26，明细就一目了然。
            string orderTotal = r.OrderTotalPages > 0 ? r.OrderTotalPages.ToString() : "—";
            // The machine column falls back to the printer name when no machine name was recorded.
            int idx = _grid.Rows.Add(r.OrderId, size,
                string.IsNullOrWhiteSpace(r.MachineName) ? r.PrinterName : r.MachineName,
                start, end, dur, orderTotal, r.TotalPages, r.PrintedPages, r.FailedPages, r.Status, r.Remark);
            DataGridViewRow row = _grid.Rows[idx];
            // Key is the record Id, used to reselect the row after a reload. OrderId has its
            // suffixes stripped so that log lines match it. Day is the start date, used to switch
            // the log to that day's file.
            row.Tag = new RowTag { Key = r.Id, OrderId = BaseOrderId(r.OrderId), Day = r.StartTime.Date };
            row.Cells["colStatus"].Style.ForeColor = HistoryStatusColor(r.Status);
            row.Cells["colStatus"].Style.Font = _boldFont;
            if (r.FailedPages > 0) row.Cells["colFail"].Style.ForeColor = Color.FromArgb(198, 40, 40);
            // One tooltip text is shared by the machine, status and total cells; the problem and
            // remark lines are appended only when present.
            string tip = "打印机：" + r.PrinterName + "\r\n订单目录：" + r.FolderKey + "\r\n总张数 " + (r.OrderTotalPages > 0 ? r.OrderTotalPages.ToString() : "?")
                + " 张，本次送打 " + r.TotalPages + " 张（成功 " + r.PrintedPages + " / 失败 " + r.FailedPages + "）";
            if (!string.IsNullOrWhiteSpace(r.Problem)) tip += "\r\n说明：" + r.Problem;
            if (!string.IsNullOrWhiteSpace(r.Remark)) tip += "\r\n备注：" + r.Remark;
            row.Cells["colMachine"].ToolTipText = tip;
            row.Cells["colStatus"].ToolTipText = tip;
            row.Cells["colOrderTotal"].ToolTipText = tip;
            // 备注列也给一份提示：完整显示备注内容。
            row.Cells["colRemark"].ToolTipText = r.Remark ?? "";
        }

        private void AddOrderRow(OrderInfo o)
        {
            // Orders with no printer yet show 待分配.
            string machine = string.IsNullOrWhiteSpace(o.PrinterName) ? "待分配" : o.PrinterName;
            // Counts come from the order's page list, and a null list gives zeros; the page total
            // goes into the 总张数 column while 本次 shows a dash.
            int total = o.Pages == null ? 0 : o.Pages.Count;
            int done = o.Pages == null ? 0 : o.Pages.Count(p => p.Status == "打印完成");
            int fail = o.Pages == null ? 0 : o.Pages.Count(p => p.Status == "打印失败");
            int idx = _grid.Rows.Add(o.Id, (o.Laminate ? "塑封 " : "") + o.Size, machine, "—", "—", "—",
                total, "—", done, fail, OrderStatusText(o), o.Remark);
            DataGridViewRow row = _grid.Rows[idx];
            // The "order:" prefix marks the key as folder-based; Day stays null, so selecting an
            // order never switches the log day.
            row.Tag = new RowTag { Key = "order:" + o.FolderPath, OrderId = BaseOrderId(o.Id), Day = null };
            row.Cells["colStatus"].Style.ForeColor = OrderStatusColor(o.Status);
            row.Cells["colStatus"].Style.Font = _boldFont;
            if (fail > 0) row.Cells["colFail"].Style.ForeColor = Color.FromArgb(198, 40, 40);
            row.Cells["colMachine"].ToolTipText = "订单目录：" + o.FolderPath;
            row.Cells["colStatus"].ToolTipText = string.IsNullOrWhiteSpace(o.Problem) ? "" : o.Problem;
        }

        /// <summary>
        /// Hours and minutes are truncated, not rounded: 3725 seconds gives 1时2分, 75 seconds gives
        /// 1分15秒, and 42.9 seconds gives 42秒; negative spans reach the last branch and show 0秒.
        /// </summary>
        private static string FormatDuration(TimeSpan d)
        {
            if (d.TotalHours >= 1)
                return (int)d.TotalHours + "时" + d.Minutes + "分";
            if (d.TotalMinutes >= 1)
                return (int)d.TotalMinutes + "分" + d.Seconds + "秒";
            return Math.Max(0, (int)d.TotalSeconds) + "秒";
        }

        /// <summary>
        /// History records use 打印结束 for the finished state where run orders use 已完成, so each source
        /// has its own colour map; any other status is grey.
        /// </summary>
        private static Color HistoryStatusColor(string status)
        {
            switch (status)
            {
                case "打印中": return Color.FromArgb(21, 101, 192);
                case "打印结束": return Color.FromArgb(46, 125, 50);
                case "失败": return Color.FromArgb(198, 40, 40);
                case "已暂停": return Color.FromArgb(230, 108, 0);
                default: return Color.FromArgb(120, 120, 120);
            }
        }

        private static Color OrderStatusColor(string status)
        {
            switch (status)
            {
                case "打印中": return Color.FromArgb(21, 101, 192);
                case "已完成": return Color.FromArgb(46, 125, 50);
                case "失败": return Color.FromArgb(198, 40, 40);
                case "已暂停": return Color.FromArgb(230, 108, 0);
                default: return Color.FromArgb(120, 120, 120);
            }
        }

        /// <summary>
        /// A ready order shows 待处理 while it is pending-locked with either no expiry (MinValue) or
        /// an expiry still in the future, and 等待中 otherwise; unknown states are shown as they are.
        /// </summary>
        private static string OrderStatusText(OrderInfo o)
        {
            if (o == null) return "";
            switch (o.Status)
            {
                case "就绪":
                    return o.PendingLocked && (o.PendingLockUntil == DateTime.MinValue || DateTime.Now < o.PendingLockUntil) ? "待处理" : "等待中";
                case "打印中": return "打印中";
                case "已完成": return "已完成";
                case "已暂停": return "暂停打印";
                case "失败": return "异常处理";
                default: return o.Status;
            }
        }

        /// <summary>当前选中行的稳定 Key（记录 Id / 订单目录），刷新后按它重新选回，免得一刷新就跳回第一行。</summary>
        private string SelectedKey()
        {
            // MultiSelect is off, so there is at most one selected row and index 0 is the
            // selection.
            if (_grid.SelectedRows.Count == 0) return null;
            RowTag t = _grid.SelectedRows[0].Tag as RowTag;
            return t == null ? null : t.Key;
        }

        /// <summary>
        /// Stops at the first row whose key is ordinally equal; when none matches, the selection is
        /// left as the grid set it.
        /// </summary>
        private void SelectByKey(string key)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                RowTag t = row.Tag as RowTag;
                if (t != null && string.Equals(t.Key, key, StringComparison.Ordinal)) { row.Selected = true; return; }
            }
        }

        // ────────────── 底部日志（按天滚动的 print-yyyy-MM-dd.log） ──────────────

        /// <summary>列出日志目录下所有 print-*.log，填进日志日期下拉。</summary>
        private void RefreshLogDayItems()
        {
            if (_cmbLogDay == null) return;
            var items = new List<LogDayItem>();
            try
            {
                // Without a usable log folder the list stays empty, and the dropdown is still
                // cleared below.
                if (!string.IsNullOrEmpty(_logFolder) && Directory.Exists(_logFolder))
                {
                    foreach (string f in Directory.GetFiles(_logFolder, "print-*.log"))
                    {
                        string name = Path.GetFileNameWithoutExtension(f);   // print-2026-07-07
                        // Names must be longer than the six-character "print-" prefix, and the
                        // remainder must parse exactly as yyyy-MM-dd; other files matching
                        // print-*.log are skipped.
                        if (name.Length <= 6) continue;
                        DateTime day;
                        if (DateTime.TryParseExact(name.Substring(6), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out day))
                            items.Add(new LogDayItem { Day = day, Path = f, Text = day.ToString("yyyy-MM-dd") + (day == DateTime.Today ? "（今天）" : "") });
                    }
                    // Sorted before the legacy entry is appended, so the comparer never sees its
                    // null Day.
                    items.Sort((a, b) => b.Day.Value.CompareTo(a.Day.Value));   // 新 → 旧
                    // 兜底：旧的汇总日志 print.log（如果有）也能选
                    string legacy = Path.Combine(_logFolder, "print.log");
                    if (File.Exists(legacy)) items.Add(new LogDayItem { Day = null, Path = legacy, Text = "print.log（旧）" });
                }
            }
            catch { }
            _cmbLogDay.BeginUpdate();
            // Set so that the Items.Clear and SelectedIndex changes below do not reach
            // SwitchLogTo.
            _switchingLog = true;
            try
            {
                _cmbLogDay.Items.Clear();
                foreach (LogDayItem it in items) _cmbLogDay.Items.Add(it);
                int idx = items.FindIndex(it => string.Equals(it.Path, _logFile, StringComparison.OrdinalIgnoreCase));
                // When the current file is not listed, the newest entry is chosen and becomes
                // _logFile; with no items at all, _logFile is left unchanged and nothing is
                // selected.
                if (idx < 0 && items.Count > 0) { idx = 0; _logFile = items[0].Path; }
                if (idx >= 0) _cmbLogDay.SelectedIndex = idx;
            }
            finally { _switchingLog = false; _cmbLogDay.EndUpdate(); }
        }

        private void SwitchLogTo(LogDayItem item)
        {
            if (item == null || _switchingLog) return;
            // Reselecting the file already shown does nothing, which avoids a reread.
            if (string.Equals(item.Path, _logFile, StringComparison.OrdinalIgnoreCase)) return;
            // The flag is held while RefreshLog runs, so its call to EnsureLogDayFor returns at
            // once instead of changing the dropdown again.
            _switchingLog = true;
            try { _logFile = item.Path; LoadLog(); RefreshLog(); }
            finally { _switchingLog = false; }
        }

        /// <summary>
        /// Moves the dropdown to the dated log of the given day; rows without a day, days with no
        /// log file and the legacy entry leave the current log in place.
        /// </summary>
        private void EnsureLogDayFor(DateTime? day)
        {
            if (day == null || _cmbLogDay == null || _switchingLog) return;
            for (int i = 0; i < _cmbLogDay.Items.Count; i++)
            {
                LogDayItem it = _cmbLogDay.Items[i] as LogDayItem;
                if (it == null || it.Day == null || it.Day.Value.Date != day.Value.Date) continue;
                if (string.Equals(it.Path, _logFile, StringComparison.OrdinalIgnoreCase)) return;
                // Because _switchingLog is false here, the handler passes the item on to
                // SwitchLogTo, which reloads _logLines before this method returns.
                _cmbLogDay.SelectedIndex = i;   // 会触发 SelectedIndexChanged → SwitchLogTo
                return;
            }
        }

        private void LoadLog()
        {
            try
            {
                // A missing file empties the cache instead of keeping the lines of the previously
                // shown day.
                if (string.IsNullOrEmpty(_logFile) || !File.Exists(_logFile)) { _logLines = new string[0]; return; }
                var q = new Queue<string>();
                // FileShare.ReadWrite lets the file be opened while another writer still holds it
                // open for writing.
                using (var fs = new FileStream(_logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        q.Enqueue(line);
                        // The queue keeps only the last 20000 lines, so a large file costs one
                        // full pass but only bounded memory.
                        if (q.Count > 20000) q.Dequeue();
                    }
                }
                // A read error replaces the cache with a single message line, which RefreshLog
                // shows unless a filter hides it.
                _logLines = q.ToArray();
            }
            catch (Exception ex) { _logLines = new string[] { "读取日志失败：" + ex.Message }; }
        }

        /// <summary>订单号去掉「-多选 / -补打」等后缀，得到能和日志对上的原始 id。</summary>
        private static string BaseOrderId(string id)
        {
            if (string.IsNullOrEmpty(id)) return id;
            int i = id.IndexOf("-多选", StringComparison.Ordinal);
            if (i < 0) i = id.IndexOf("-补打", StringComparison.Ordinal);
            // Cuts at the first -多选, or at -补打 if that is absent: "A123-补打2" gives "A123"; a
            // suffix at position 0 is not stripped, and the id is returned unchanged.
            return i > 0 ? id.Substring(0, i) : id;
        }

        /// <summary>底部日志面板：选中行时只看该订单相关的日志行；没选中就按窗口上方搜索框的内容筛选。</summary>
        private void RefreshLog()
        {
            // Skipped during Reload; Reload calls it once afterwards.
            if (_boxLog == null || _reloading) return;
            string filter = null;
            DateTime? rowDay = null;
            if (_grid.SelectedRows.Count > 0)
            {
                RowTag t = _grid.SelectedRows[0].Tag as RowTag;
                // A selected row filters by its base order id; a selected row without an id falls
                // back to the search text below.
                if (t != null && !string.IsNullOrEmpty(t.OrderId)) filter = t.OrderId;
                if (t != null) rowDay = t.Day;
            }
            // Runs before filtering, because a day change goes through SwitchLogTo and reloads
            // _logLines, so the loop below already reads the right file.
            EnsureLogDayFor(rowDay);     // 选中某天的记录 → 底部日志自动切到当天的日志
            if (filter == null && !string.IsNullOrWhiteSpace(_txtSearch.Text)) filter = _txtSearch.Text.Trim();

            // Scanning from the end keeps the newest matches, at most 800 lines unfiltered or 2000
            // when filtering; Reverse then restores file order.
            int maxShow = filter == null ? 800 : 2000;
            var keep = new List<string>();
            for (int i = _logLines.Length - 1; i >= 0 && keep.Count < maxShow; i--)
            {
                string line = _logLines[i];
                if (filter == null || line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) keep.Add(line);
            }
            keep.Reverse();   // 恢复时间顺序

            int kept = keep.Count;
            var sb = new StringBuilder();
            foreach (string s in keep) sb.AppendLine(s);
            string fname = string.IsNullOrEmpty(_logFile) ? "日志" : Path.GetFileName(_logFile);
            _lblLog.Text = filter == null
                ? "打印日志（" + fname + "）：显示最近 " + kept + " 行；点选上方某一行可只看该订单的记录"
                : "打印日志（" + fname + "）：筛选「" + filter + "」，共 " + kept + " 行";
            // The empty-pane message tells an empty or unreadable cache apart from a filter with
            // no hits.
            if (kept == 0) sb.AppendLine(_logLines.Length == 0 ? "暂无打印日志。" : "该订单暂无相关日志。");
            _boxLog.Text = sb.ToString();
            // Moving the caret to the end and scrolling to it shows the newest lines.
            if (_boxLog.TextLength > 0) { _boxLog.SelectionStart = _boxLog.TextLength; _boxLog.ScrollToCaret(); }
        }

        private void OpenLogFile()
        {
            try
            {
                // Process.Start with a file path opens the file in its associated program; without
                // the file, Explorer opens the log folder, and without either a message is shown.
                if (!string.IsNullOrEmpty(_logFile) && File.Exists(_logFile)) Process.Start(_logFile);
                else if (!string.IsNullOrEmpty(_logFolder) && Directory.Exists(_logFolder)) Process.Start("explorer.exe", "\"" + _logFolder + "\"");
                else UiMsg.Show("暂无日志文件。", "日志", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { UiMsg.Show("打开日志失败：" + ex.Message, "日志", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void CopyOrderId()
        {
            if (_grid.SelectedRows.Count == 0) return;
            // Copies the displayed id, including any -多选 or -补打 suffix, not the base id used for
            // log filtering.
            string id = Convert.ToString(_grid.SelectedRows[0].Cells["colId"].Value);
            if (string.IsNullOrEmpty(id)) return;
            // Clipboard errors are swallowed, and no message is shown.
            try { Clipboard.SetText(id); UiMsg.Show("已复制订单号：" + id, "查看历史", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
        }

        private void ClearHistory()
        {
            // Only a Yes answer proceeds; any other result returns before anything is deleted.
            if (UiMsg.Show("确定清空全部打印历史记录吗？\r\n（会删除历史目录里所有按天文件 printhistory-*.xml，不影响照片文件与打印进度）", "清空历史", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            PrintHistoryStore.ClearAll();
            // Refreshed so that the day count in the label matches the cleared folder.
            UpdateFileLabel();
            Reload(false);
            UiMsg.Show("打印历史已清空。", "查看历史", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>3 秒定时器：仅在显示打印历史记录且有「正在打印」的记录时重读日志并刷新表格，否则完全跳过。</summary>
        private void TickAutoRefresh()
        {
            // Hidden windows and the run-orders view are skipped; the run-orders view reloads only
            // on user actions.
            if (!Visible || Mode != 0) return;
            try
            {
                if (!PrintHistoryStore.AnyPrinting()) return;       // 无打印 → 完全跳过
                // The log is reread before Reload so that lines written since the last read
                // appear, and Reload ends by redrawing the log pane; any exception is swallowed so
                // later ticks keep running.
                LoadLog();
                Reload(true);
            }
            catch { }
        }

        /// <summary>
        /// Per-row data kept in Row.Tag for reselection, log filtering and log-day switching.
        /// </summary>
        private sealed class RowTag
        {
            public string Key;       // 历史记录行：记录 Id；本次运行订单行："order:<订单目录>"——自动刷新后尽量把选中状态留在原订单上
            public string OrderId;   // 去掉 -多选/-补打 后缀的原始订单号（用于过滤日志）
            public DateTime? Day;    // 这条记录属于哪一天（本次运行订单行 = null，不切换日志日期）
        }

        /// <summary>
        /// One entry of the log-day dropdown; ToString supplies the text that the combo displays.
        /// </summary>
        private sealed class LogDayItem
        {
            public DateTime? Day;    // null = 旧的 print.log
            public string Path;
            public string Text;
            public override string ToString() { return Text; }
        }
    }
}
