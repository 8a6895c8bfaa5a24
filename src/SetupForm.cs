/*
 * Runs a two-step setup dialog that fills an AppConfig. Step one takes the watched order folder
 * and whether order folders sit under size folders. Step two builds a printer grid from saved
 * entries and a background discovery, and on finish it writes only the rows marked as added. The
 * constructor starts at step one, while LoadConfig jumps to step two and, in printer-only mode,
 * queues a search that OnShown starts once the window is visible. The grid rows are the working
 * state: searches snapshot them, merge in discovered names and rebuild them, and btnFinish_Click
 * validates them and copies them into Config.Printers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Printer
{
    public class SetupForm : Form
    {
        /// <summary>
        /// Holds the result the caller reads after DialogResult.OK. LoadConfig and SeedExisting
        /// replace it with the caller's own object, so edits and the rebuilt printer list land in
        /// that object.
        /// </summary>
        public AppConfig Config { get; private set; } = new AppConfig();
        /// <summary>
        /// Set only by LoadConfig. It switches titles, button texts and the zero-printer prompt to
        /// the printer-only wording.
        /// </summary>
        private bool _printerOnly;

        private int _step = 1;

        // 我们自己画的「添加 / 移除」按钮沿用的配色
        private static readonly Color JoinBlue      = Color.FromArgb(47, 128, 237);
        private static readonly Color JoinIdle      = Color.FromArgb(238, 241, 246);
        private static readonly Color JoinIdleBorder= Color.FromArgb(205, 212, 222);
        private static readonly Color JoinIdleText  = Color.FromArgb(95, 101, 112);

        // 第一步：订单文件夹结构（平铺 / 按尺寸分组），控件在构造函数里画
        private GroupBox grpStruct;
        private RadioButton rbFlat, rbGrouped;

        /// <summary>
        /// True from StartSearch until ApplySearchResult runs. It blocks a second overlapping
        /// search and is the only reentry guard.
        /// </summary>
        private bool _searching;
        /// <summary>
        /// Set by LoadConfig in printer-only mode and consumed once in OnShown. LoadSavedPrinters
        /// also reads it to pick which hint to show.
        /// </summary>
        private bool _autoSearchPending;

        // 打印机状态：已添加 / 未添加
        private const string Joined = "已添加";
        /// <summary>
        /// These two strings are both the visible cell text of the status column and the stored
        /// flag. IsJoined compares the cell value against Joined exactly, so any other value counts
        /// as not added.
        /// </summary>
        private const string NotJoined = "未添加";

        private IContainer components;
        private Label lblStep;
        private Panel pnlStep1;
        private TextBox txtFolder;
        private Button btnBrowse;
        private Button btnNext;
        private Panel pnlStep2;
        private DataGridView dgvPrinters;
        private Button btnSearch;
        private Button btnAddPrinter;
        private Button btnPrefs;
        private Button btnFinish;
        private Button btnCancel;
        private Label lblHint;
        private DataGridViewTextBoxColumn colName;
        private DataGridViewTextBoxColumn colJoin;
        private DataGridViewTextBoxColumn colAlias;
        private DataGridViewComboBoxColumn colSize;
        private DataGridViewComboBoxColumn colStatus;

        public SetupForm()
        {
            InitializeComponent();
            // A fresh form gets an empty list so btnFinish_Click can always call Clear and Add on
            // Config.Printers.
            Config.Printers = new List<PrinterConfig>();
            // Must run after InitializeComponent, because it adds to pnlStep1 and moves btnNext,
            // which exist only from then on.
            BuildStructOptions();
            ShowStep(1);
        }

        /// <summary>在「浏览…」那一行下面补上「订单文件夹结构」选项。</summary>
        private void BuildStructOptions()
        {
            grpStruct = new GroupBox();
            grpStruct.Text = "订单文件夹结构（决定程序怎么在监听目录里找订单）";
            grpStruct.Location = new Point(24, 96);
            grpStruct.Size = new Size(706, 164);

            rbFlat = new RadioButton();
            rbFlat.Text = "平铺：监听目录\\5寸=123456\\照片 —— 尺寸写在订单文件夹名里（原来的用法）";
            rbFlat.Location = new Point(16, 30);
            rbFlat.Size = new Size(670, 22);
            rbFlat.FlatStyle = FlatStyle.System;
            // Both radios share one GroupBox, so checking one unchecks the other. Flat is the
            // default until a loaded config says otherwise.
            rbFlat.Checked = true;

            rbGrouped = new RadioButton();
            rbGrouped.Text = "按尺寸分组：监听目录\\4寸\\111111\\照片 —— 先按尺寸分文件夹，订单文件夹放在里面";
            rbGrouped.Location = new Point(16, 58);
            rbGrouped.Size = new Size(670, 22);
            rbGrouped.FlatStyle = FlatStyle.System;

            Label hint = new Label();
            hint.Text = "支持 3寸 / 4寸 / 5寸 / 6寸 / 7寸 / 8寸 / 10寸 / A4。分组时一级目录名必须带尺寸（如「4寸」「7寸塑封」）。\r\n里面的订单文件夹随便起名（111111、A订单…）；两种结构可以同时存在，程序都认得。\r\n以后要改：主界面「设置 → 存储位置 → 订单文件夹结构」。";
            hint.Location = new Point(16, 86);
            hint.Size = new Size(680, 66);
            hint.ForeColor = Color.FromArgb(120, 130, 145);

            grpStruct.Controls.Add(rbFlat);
            grpStruct.Controls.Add(rbGrouped);
            grpStruct.Controls.Add(hint);

            pnlStep1.Controls.Add(grpStruct);
            btnNext.Location = new Point(24, 274);    // 下移一截，给结构选项让位
        }

        /// <summary>传入已有配置，用于再次配置；只设打印机时打开后自动搜索</summary>
        public void LoadConfig(AppConfig cfg, bool printerOnly = false)
        {
            // Set before ShowStep(2) so the step label picks the printer-only title.
            _printerOnly = printerOnly;

            // A null argument gives an empty config, so the folder box and the grid start blank.
            Config = cfg ?? new AppConfig();
            if (Config.Printers == null)
            {
                Config.Printers = new List<PrinterConfig>();
            }

            txtFolder.Text = Config.ListeningFolder ?? "";
            if (rbFlat != null && rbGrouped != null)
            {
                rbFlat.Checked = !Config.FolderGroupedBySize;
                rbGrouped.Checked = Config.FolderGroupedBySize;
            }

            if (_printerOnly)
            {
                Text = "设置打印机 - 照片批量打印";
                btnFinish.Text = "保存设置";
                btnSearch.Text = "重新搜索";
                // Set before LoadSavedPrinters so its hint says a search is starting. OnShown
                // clears the flag and runs the search.
                _autoSearchPending = true;
            }

            ShowStep(2);
            LoadSavedPrinters();
        }

        /// <summary>把已加载的配置挂上（不换页）</summary>
        public void SeedExisting(AppConfig cfg)
        {
            // A null config is ignored, and the current Config stays in place.
            if (cfg == null)
            {
                return;
            }
            if (cfg.Printers == null)
            {
                cfg.Printers = new List<PrinterConfig>();
            }
            Config = cfg;
            if (rbFlat != null && rbGrouped != null)
            {
                rbFlat.Checked = !Config.FolderGroupedBySize;
                rbGrouped.Checked = Config.FolderGroupedBySize;
            }
            txtFolder.Text = Config.ListeningFolder ?? "";
            // Unlike LoadConfig, this leaves the visible step and the printer-only mode unchanged.
            LoadSavedPrinters();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Running the search here rather than in LoadConfig means the grid and hint are
            // already on screen when the controls are disabled.
            if (_autoSearchPending)
            {
                _autoSearchPending = false;
                StartSearch();
            }
        }

        private void LoadSavedPrinters()
        {
            // Every saved printer is shown as added, because only added rows were ever written to
            // the config. The saved Enabled flag maps to the normal or stopped status choice.
            dgvPrinters.Rows.Clear();
            int n = 0;
            foreach (PrinterConfig p in Config.Printers)
            {
                // Entries that are null or have a blank name are skipped and not counted in n.
                if (p != null && !string.IsNullOrWhiteSpace(p.Name))
                {
                    dgvPrinters.Rows.Add(p.Name, Joined, p.Alias ?? "", NormalizeSize(p.SupportedSize ?? ""), p.Enabled ? "正常" : "停用");
                    n++;
                }
            }

            lblHint.Text = _autoSearchPending
                ? "已载入 " + n + " 台已保存的打印机，正在自动搜索局域网内的全部打印机…"
                : "已载入 " + n + " 台已保存的打印机；可点「重新搜索」发现新设备。";
        }

        #region 步骤切换
        private void ShowStep(int step)
        {
            _step = step;
            pnlStep1.Visible = step == 1;
            pnlStep2.Visible = step == 2;

            lblStep.Text = _printerOnly && step == 2 ? "设置打印机 · 局域网打印机（打开时自动搜索）"
                                     : step == 1 ? "步骤 1 / 2 ：选择监听文件夹与订单文件夹结构"
                                     : "步骤 2 / 2 ：搜索并配置打印机";
            btnNext.Visible = step == 1;
            btnFinish.Visible = step == 2;
        }
        #endregion

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择监听目录（订单文件夹放在这里：平铺如 6寸=编号、7寸=编号塑封；或按尺寸分组 6寸\\编号。具体用哪种在下面选）";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    txtFolder.Text = dlg.SelectedPath;
                }
            }
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            // Only an existing directory passes, so a typed path that does not exist keeps the
            // dialog on step one.
            if (string.IsNullOrWhiteSpace(txtFolder.Text) || !System.IO.Directory.Exists(txtFolder.Text))
            {
                UiMsg.Show("请先选择有效的监听文件夹。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Config.ListeningFolder = txtFolder.Text;
            // The structure choice is stored together with the folder at this point, before any
            // printer exists.
            Config.FolderGroupedBySize = rbGrouped != null && rbGrouped.Checked;
            // Cleared so the StartSearch call below is the only search this transition starts.
            _autoSearchPending = false;
            ShowStep(2);
            StartSearch();
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            StartSearch();
        }

        #region 列出局域网 / 系统打印机
        /// <summary>在后台线程搜索打印机，不阻塞主界面</summary>
        private void StartSearch()
        {
            // The guard is reset only in ApplySearchResult, so clicks during a search do nothing.
            if (_searching)
            {
                return;
            }
            _searching = true;
            btnSearch.Enabled = false;
            btnAddPrinter.Enabled = false;
            btnFinish.Enabled = false;
            // The grid stays disabled until the result is applied, so no edit can fall between the
            // snapshot below and the rebuild.
            dgvPrinters.Enabled = false;
            lblHint.Text = "正在搜索局域网打印机，请稍候…";
            Cursor = Cursors.WaitCursor;

            // 先把表格里已经填写的内容记下来
            Dictionary<string, PrinterConfig> snapshot = new Dictionary<string, PrinterConfig>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> states = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in dgvPrinters.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                string name = (row.Cells[colName.Index].Value ?? "").ToString().Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                // When two rows share a name ignoring case, the later row overwrites the earlier
                // one, so the rebuild keeps one row per name.
                snapshot[name] = new PrinterConfig
                {
                    Name = name,
                    Alias = (row.Cells[colAlias.Index].Value ?? "").ToString().Trim(),
                    SupportedSize = NormalizeSize((row.Cells[colSize.Index].Value ?? "").ToString()),
                    Enabled = (row.Cells[colStatus.Index].Value ?? "正常").ToString() != "停用"
                };
                states[name] = IsJoined(row) ? Joined : NotJoined;
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                List<string> names = null;
                string err = null;
                try
                {
                    names = PrinterDiscovery.GetPrinters();
                }
                catch (Exception ex)
                {
                    // A thrown discovery leaves names null. ApplySearchResult uses that to tell a
                    // failure apart from an empty result.
                    err = ex.Message;
                }

                if (IsDisposed)
                {
                    return;
                }
                try
                {
                    // BeginInvoke moves the merge back to the UI thread. If the call throws, the
                    // catch drops the result.
                    BeginInvoke(new Action(delegate { ApplySearchResult(names, err, snapshot, states); }));
                }
                catch { }
            });
        }

        /// <summary>把搜索到的打印机填回表格（保留用户已经填的状态 / 别名 / 尺寸）</summary>
        private void ApplySearchResult(List<string> names, string err,
                                       Dictionary<string, PrinterConfig> snapshot,
                                       Dictionary<string, string> states)
        {
            if (IsDisposed)
            {
                return;
            }
            // Every control that StartSearch disabled is enabled again, whether the search
            // succeeded or failed.
            _searching = false;
            btnSearch.Enabled = true;
            btnAddPrinter.Enabled = true;
            btnFinish.Enabled = true;
            dgvPrinters.Enabled = true;
            Cursor = Cursors.Default;

            // The comparer is passed again because this copy constructor would otherwise use the
            // default case-sensitive comparer.
            Dictionary<string, PrinterConfig> merged = new Dictionary<string, PrinterConfig>(snapshot, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> mergedState = new Dictionary<string, string>(states, StringComparer.OrdinalIgnoreCase);

            if (names != null)
            {
                foreach (string n in names)
                {
                    // Discovered names already in the grid keep the user's alias, size, status and
                    // added state. New names arrive as not added with empty fields, and saved
                    // printers that discovery missed stay in the grid.
                    if (!string.IsNullOrWhiteSpace(n) && !merged.ContainsKey(n))
                    {
                        merged[n] = new PrinterConfig { Name = n, Alias = "", SupportedSize = "", Enabled = true };
                        mergedState[n] = NotJoined;
                    }
                }
            }

            dgvPrinters.Rows.Clear();
            foreach (KeyValuePair<string, PrinterConfig> kv in merged)
            {
                dgvPrinters.Rows.Add(kv.Key,
                                    mergedState.ContainsKey(kv.Key) ? mergedState[kv.Key] : NotJoined,
                                    kv.Value.Alias ?? "",
                                    NormalizeSize(kv.Value.SupportedSize),
                                    kv.Value.Enabled ? "正常" : "停用");
            }

            // An empty list from a successful search adds no prefix, so only a thrown error
            // produces the failure text.
            RefreshJoinSummary(names == null ? "搜索失败：" + err + "（可点「添加打印机」手动填写）。" : "");
        }
        #endregion

        /// <summary>统一打印机支持尺寸的写法。</summary>
        private static string NormalizeSize(string size)
        {
            // The grid, the saved entries and the finish check all go through this one call. A
            // value that normalizes to an empty string counts as no size chosen.
            return SizeProfiles.NormalizePrinterSize(size);
        }

        // 行是否「已添加」
        private bool IsJoined(DataGridViewRow row)
        {
            if (row == null || row.IsNewRow)
            {
                return false;
            }
            return (row.Cells[colJoin.Index].Value ?? NotJoined).ToString() == Joined;
        }

        /// <summary>「添加」「移除」两颗按钮在「状态」单元格里的位置</summary>
        private static Rectangle[] GetJoinButtonRects(Rectangle cell)
        {
            // The height stays between 16 and 22 and the buttons are centred vertically. For a
            // 150×24 cell, h = 16, top = 4 and w = (150−15)/2 = 67, giving rectangles (5,4,67,16)
            // and (77,4,67,16).
            int h = Math.Max(16, Math.Min(22, cell.Height - 8));
            int top = (cell.Height - h) / 2;
            int w = (cell.Width - 10 - 5) / 2;
            return new Rectangle[]
            {
                new Rectangle(5, top, w, h),
                new Rectangle(5 + w + 5, top, w, h)
            };
        }

        /// <summary>
        /// The rectangles are built relative to the cell so clicks can test them directly. Painting
        /// shifts them by the cell's screen position through this helper.
        /// </summary>
        private static Rectangle Shift(Rectangle r, Point p)
        {
            return new Rectangle(r.X + p.X, r.Y + p.Y, r.Width, r.Height);
        }

        /// <summary>「状态」单元格自己画：两颗彩色小按钮，选中状态一眼可见</summary>
        private void dgvPrinters_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.ColumnIndex != colJoin.Index || e.RowIndex < 0)
            {
                return;
            }
            // This skips header cells and rows outside the current row range. The Rows.Count check
            // guards the indexer below.
            if (e.RowIndex >= dgvPrinters.Rows.Count || dgvPrinters.Rows[e.RowIndex].IsNewRow)
            {
                return;
            }

            e.PaintBackground(e.CellBounds, true);

            bool joined = IsJoined(dgvPrinters.Rows[e.RowIndex]);
            // Exactly one button is highlighted: "添加" when the row is added, "移除" otherwise.
            Rectangle[] rs = GetJoinButtonRects(new Rectangle(0, 0, e.CellBounds.Width, e.CellBounds.Height));
            DrawJoinButton(e.Graphics, Shift(rs[0], e.CellBounds.Location), "添加", joined);
            DrawJoinButton(e.Graphics, Shift(rs[1], e.CellBounds.Location), "移除", !joined);

            // Marking the cell handled stops the grid from also drawing the status text over the
            // buttons.
            e.Handled = true;
        }

        private void DrawJoinButton(Graphics g, Rectangle r, string text, bool active)
        {
            // Very narrow columns give zero or negative widths, for example when the cell is under
            // 15 pixels wide. Such buttons are skipped instead of drawn.
            if (r.Width <= 0 || r.Height <= 0)
            {
                return;
            }
            using (SolidBrush br = new SolidBrush(active ? JoinBlue : JoinIdle))
            {
                g.FillRectangle(br, r);
            }
            using (Pen pen = new Pen(active ? JoinBlue : JoinIdleBorder))
            {
                // One pixel is taken from the width and height because DrawRectangle draws one
                // pixel past the given size, so the border stays inside r.
                g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
            }
            TextRenderer.DrawText(g, text, dgvPrinters.Font, r,
                                  active ? Color.White : JoinIdleText,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>点中「状态」单元格里的「添加」/「移除」按钮时切换状态</summary>
        private void dgvPrinters_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex != colJoin.Index || e.RowIndex < 0 || e.Button != MouseButtons.Left)
            {
                return;
            }

            DataGridViewRow row = dgvPrinters.Rows[e.RowIndex];
            if (row.IsNewRow)
            {
                return;
            }

            // The X and Y values of this event are relative to the cell, so the rectangles from
            // GetJoinButtonRects are tested without any offset. Clicks between or around the two
            // buttons change nothing.
            Rectangle cell = dgvPrinters.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
            Rectangle[] rs = GetJoinButtonRects(new Rectangle(0, 0, cell.Width, cell.Height));
            bool clickAdd = rs[0].Contains(e.X, e.Y);
            bool clickRemove = rs[1].Contains(e.X, e.Y);
            if (!clickAdd && !clickRemove)
            {
                return;
            }

            string name = (row.Cells[colName.Index].Value ?? "").ToString().Trim();
            // Adding needs a name, because finish skips nameless rows. Removing works even on a
            // blank row.
            if (clickAdd && name.Length == 0)
            {
                UiMsg.Show("请先填写打印机名称，再点「添加」。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 状态列直接看得见选中哪个
            row.Cells[colJoin.Index].Value = clickAdd ? Joined : NotJoined;
            // Removing also resets the status to normal, so a row that is added again later starts
            // as taking jobs.
            if (clickRemove)
            {
                // 移除时把接单状态复位为「正常」
                row.Cells[colStatus.Index].Value = "正常";
                dgvPrinters.InvalidateCell(colStatus.Index, e.RowIndex);
            }
            // Repaints the custom-drawn cell so the highlighted button follows the new value.
            dgvPrinters.InvalidateCell(e.ColumnIndex, e.RowIndex);
            RefreshJoinSummary(clickRemove
                ? "已移除 [" + name + "]，接单状态已复位为「正常」。"
                : "");
        }

        /// <summary>更新提示行的已添加数量</summary>
        private void RefreshJoinSummary(string prefix = "")
        {
            int total = 0, joined = 0;
            foreach (DataGridViewRow row in dgvPrinters.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                // Rows without a name, such as a freshly added blank row, are left out of both
                // counts.
                if ((row.Cells[colName.Index].Value ?? "").ToString().Trim().Length == 0)
                {
                    continue;
                }
                total++;
                if (IsJoined(row))
                {
                    joined++;
                }
            }
            lblHint.Text = prefix + "共 " + total + " 台，已添加 " + joined + " 台；只有「添加」的打印机会被程序操作，保存设置后生效。";
        }

        private void btnAddPrinter_Click(object sender, EventArgs e)
        {
            // A manual row starts as added and taking jobs, with no size. Until it gets a name,
            // the finish check and the save both skip it.
            dgvPrinters.Rows.Add("", Joined, "", "", "正常");
            RefreshJoinSummary("");
        }

        private void btnPrefs_Click(object sender, EventArgs e)
        {
            string name = null;
            DataGridViewRow cur = dgvPrinters.CurrentRow;
            // The current row's name is preferred even when that printer is not marked as added.
            if (cur != null && !cur.IsNewRow)
            {
                name = Convert.ToString(cur.Cells[colName.Index].Value);
            }
            // 没选中任何行时，只有一台「已添加」的才自动取它
            if (string.IsNullOrWhiteSpace(name))
            {
                name = null;
                foreach (DataGridViewRow row in dgvPrinters.Rows)
                {
                    if (row.IsNewRow || !IsJoined(row))
                    {
                        continue;
                    }
                    string n = Convert.ToString(row.Cells[colName.Index].Value);
                    if (!string.IsNullOrWhiteSpace(n))
                    {
                        // The first added, named row fills in name. A second one sets it back to
                        // null and stops the loop, so an automatic pick happens only when exactly
                        // one printer is added.
                        name = name == null ? n : null;
                        if (name == null)
                        {
                            break;
                        }
                    }
                }
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                lblHint.Text = "请先在上面的列表里选中一台打印机，再点「打印机首选项」。";
                return;
            }

            try
            {
                // 打开 printui.dll 的打印首选项页
                Process.Start("rundll32.exe", "printui.dll,PrintUIEntry /e /n \"" + name.Replace("\"", "") + "\"");
                lblHint.Text = "已打开 [" + name + "] 的打印首选项：把「无边距打印」勾上、介质类型选「照片纸」后确定。设好一次，本程序以后出片就满幅了。";
            }
            catch (Exception ex)
            {
                lblHint.Text = "打开打印机首选项失败：" + ex.Message;
            }
        }

        private void btnFinish_Click(object sender, EventArgs e)
        {
            // 「已添加」的打印机必须选好「支持尺寸」，否则无法派单。
            List<DataGridViewRow> missingSize = new List<DataGridViewRow>();
            foreach (DataGridViewRow row in dgvPrinters.Rows)
            {
                if (row.IsNewRow || !IsJoined(row))
                {
                    continue;
                }
                if ((row.Cells[colName.Index].Value ?? "").ToString().Trim().Length == 0)
                {
                    continue;
                }
                if (NormalizeSize((row.Cells[colSize.Index].Value ?? "").ToString()).Length == 0)
                {
                    missingSize.Add(row);
                }
            }
            if (missingSize.Count > 0)
            {
                List<string> names = new List<string>();
                foreach (DataGridViewRow m in missingSize)
                {
                    names.Add((m.Cells[colName.Index].Value ?? "").ToString().Trim());
                }

                try
                {
                    // Moves the cursor to the first offending size cell. Any failure there is
                    // ignored so the message below still appears.
                    dgvPrinters.CurrentCell = missingSize[0].Cells[colSize.Index];
                    dgvPrinters.Focus();
                }
                catch { }

                UiMsg.Show("还有 " + missingSize.Count + " 台已添加的打印机没有选择「支持尺寸(相纸)」：\r\n\r\n    " +
                          string.Join("\r\n    ", names.ToArray()) +
                          "\r\n\r\n程序无法给它们派单。请逐台选好纸张后再点「保存设置」。\r\n\r\n可选尺寸：" + string.Join(" / ", SizeProfiles.PrinterSizes) +
                          "\r\n（3寸照片走 5寸、4寸走 6寸；8寸 / 10寸 / A4 都是单图一纸。）\r\n\r\n如果其中某台暂时不用，请在「状态」列点「移除」，它就不会被写入配置。",
                          "还不能保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 只有「已添加」的才写进配置（确认后才写回 Config.Printers）
            List<PrinterConfig> joined = new List<PrinterConfig>();
            foreach (DataGridViewRow row in dgvPrinters.Rows)
            {
                if (row.IsNewRow || !IsJoined(row))
                {
                    continue;
                }
                string name = (row.Cells[colName.Index].Value ?? "").ToString().Trim();
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                string alias = (row.Cells[colAlias.Index].Value ?? "").ToString().Trim();
                string size = NormalizeSize((row.Cells[colSize.Index].Value ?? "").ToString());
                string status = (row.Cells[colStatus.Index].Value ?? "正常").ToString();
                joined.Add(new PrinterConfig
                {
                    Name = name,
                    Alias = alias,
                    SupportedSize = size,
                    Enabled = status != "停用"
                });
            }

            // Saving with no printers needs an explicit Yes. Any other answer returns and keeps
            // the dialog open.
            if (joined.Count == 0)
            {
                if (UiMsg.Show(_printerOnly ? "尚未添加任何打印机，仍要保存设置吗？" : "尚未添加任何打印机，仍要完成初始化吗？", "提示",
                              MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
            }
            Config.Printers.Clear();
            Config.Printers.AddRange(joined);

            // Setting DialogResult before Close is what tells the caller to read Config.
            // Cancelling goes through the form's CancelButton, which leaves Config.Printers as it
            // was.
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            lblStep = new Label();
            pnlStep1 = new Panel();
            txtFolder = new TextBox();
            btnBrowse = new Button();
            btnNext = new Button();
            pnlStep2 = new Panel();
            btnSearch = new Button();
            btnAddPrinter = new Button();
            btnPrefs = new Button();
            dgvPrinters = new DataGridView();
            colName = new DataGridViewTextBoxColumn();
            colJoin = new DataGridViewTextBoxColumn();
            colAlias = new DataGridViewTextBoxColumn();
            colSize = new DataGridViewComboBoxColumn();
            colStatus = new DataGridViewComboBoxColumn();
            btnFinish = new Button();
            btnCancel = new Button();
            lblHint = new Label();
            pnlStep1.SuspendLayout();
            pnlStep2.SuspendLayout();
            ((ISupportInitialize)dgvPrinters).BeginInit();
            SuspendLayout();

            lblStep.Dock = DockStyle.Top;
            lblStep.Height = 34;
            lblStep.TextAlign = ContentAlignment.MiddleLeft;
            lblStep.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);

            pnlStep1.Dock = DockStyle.Fill;
            txtFolder.Location = new Point(24, 56);
            txtFolder.Size = new Size(620, 23);
            btnBrowse.Location = new Point(650, 54);
            btnBrowse.Size = new Size(80, 27);
            btnBrowse.Text = "浏览...";
            btnBrowse.Click += btnBrowse_Click;
            btnNext.Location = new Point(24, 110);
            btnNext.Size = new Size(110, 34);
            btnNext.Text = "下一步 >";
            btnNext.Click += btnNext_Click;
            pnlStep1.Controls.Add(txtFolder);
            pnlStep1.Controls.Add(btnBrowse);
            pnlStep1.Controls.Add(btnNext);

            pnlStep2.Dock = DockStyle.Fill;
            btnSearch.Location = new Point(24, 56);
            btnSearch.Size = new Size(150, 34);
            btnSearch.Text = "搜索局域网打印机";
            btnSearch.Click += btnSearch_Click;
            btnAddPrinter.Location = new Point(184, 56);
            btnAddPrinter.Size = new Size(120, 34);
            btnAddPrinter.Text = "添加打印机";
            btnAddPrinter.Click += btnAddPrinter_Click;
            btnPrefs.Location = new Point(314, 56);
            btnPrefs.Size = new Size(170, 34);
            btnPrefs.Text = "打印机首选项(无边距)";
            btnPrefs.Click += btnPrefs_Click;

            dgvPrinters.Location = new Point(24, 104);
            dgvPrinters.Size = new Size(752, 300);
            dgvPrinters.AllowUserToAddRows = false;
            colName.HeaderText = "打印机名称";
            colName.Width = 220;
            colJoin.HeaderText = "状态";
            colJoin.Width = 150;
            colJoin.ReadOnly = true;
            colAlias.HeaderText = "机器编号";
            colAlias.Width = 100;
            colSize.HeaderText = "支持尺寸(相纸)";
            colSize.Items.AddRange(SizeProfiles.PrinterSizes);
            colSize.Width = 120;
            colStatus.HeaderText = "接单状态";
            colStatus.Items.AddRange(new object[] { "正常", "停用" });
            colStatus.Width = 100;
            dgvPrinters.Columns.AddRange(new DataGridViewColumn[] { colName, colJoin, colAlias, colSize, colStatus });
            dgvPrinters.CellPainting += dgvPrinters_CellPainting;
            dgvPrinters.CellMouseClick += dgvPrinters_CellMouseClick;

            btnFinish.Location = new Point(672, 424);
            btnFinish.Size = new Size(100, 34);
            btnFinish.Text = "完成";
            btnFinish.Click += btnFinish_Click;
            btnCancel.Location = new Point(562, 424);
            btnCancel.Size = new Size(100, 34);
            btnCancel.Text = "取消";
            btnCancel.DialogResult = DialogResult.Cancel;

            lblHint.Location = new Point(24, 418);
            lblHint.Size = new Size(520, 36);
            lblHint.ForeColor = Color.FromArgb(90, 101, 119);
            lblHint.Text = "正在搜索局域网打印机，请稍候…";

            pnlStep2.Controls.Add(btnSearch);
            pnlStep2.Controls.Add(btnAddPrinter);
            pnlStep2.Controls.Add(btnPrefs);
            pnlStep2.Controls.Add(dgvPrinters);
            pnlStep2.Controls.Add(lblHint);
            pnlStep2.Controls.Add(btnCancel);
            pnlStep2.Controls.Add(btnFinish);

            ClientSize = new Size(800, 520);
            Controls.Add(pnlStep2);
            Controls.Add(pnlStep1);
            Controls.Add(lblStep);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "初始化 - 照片批量打印";
            CancelButton = btnCancel;

            pnlStep1.ResumeLayout(false);
            pnlStep1.PerformLayout();
            pnlStep2.ResumeLayout(false);
            pnlStep2.PerformLayout();
            ((ISupportInitialize)dgvPrinters).EndInit();
            ResumeLayout(false);
        }
    }
}
