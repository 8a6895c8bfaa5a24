/*
 * Shows a modal dialog that loads storage folders, history retention, order-folder layout and
 * fault-alert switches from an AppConfig, lets staff edit them, and hands the results back through
 * read-only properties. The constructor builds all controls first and only then fills them, so
 * every field it touches must already exist. Save runs ValidateAll, which compares the effective
 * folders for sameness, nesting and landing in a scanned position; blank archive and backup
 * resolve under the listening folder. It then copies control values into the properties, creates
 * the folders and closes with DialogResult.OK. A failed check or failed folder creation keeps the
 * dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Printer
{
    /// <summary>
    /// The caller reads the public properties after ShowDialog. The folder properties stay null
    /// unless a save succeeded, while retention, layout and alert properties already hold the
    /// loaded values from the constructor.
    /// </summary>
    public class PathSettingsForm : Form
    {
        /// <summary>
        /// Set only in OnSave, after ValidateAll has rejected an empty value, so after OK it is
        /// never empty.
        /// </summary>
        public string ListeningFolder { get; private set; }
        /// <summary>
        /// Null after OK when NormalizeRoot returns null for the box; inside this form that case
        /// stands for the Archive subfolder of the listening folder.
        /// </summary>
        public string ArchiveFolder { get; private set; }
        /// <summary>
        /// Null after OK when NormalizeRoot returns null for the box; inside this form that case
        /// stands for the backup subfolder of the listening folder.
        /// </summary>
        public string OriginalBackupFolder { get; private set; }
        /// <summary>打印历史单文件目录；留空时为 null（使用默认位置）。</summary>
        public string HistoryFolder { get; private set; }
        /// <summary>历史记录保留天数；0 = 永久。</summary>
        public int HistoryKeepDays { get; private set; }
        /// <summary>订单文件夹结构：true=按尺寸分组（尺寸\订单），false=平铺（订单\相机图）。</summary>
        public bool GroupedBySize { get; private set; }
        /// <summary>故障语音播报。</summary>
        public bool VoiceEnabled { get; private set; }
        /// <summary>故障弹窗。</summary>
        public bool PopupEnabled { get; private set; }

        /// <summary>
        /// Created in BuildUi. txtListen and txtHistory are read-only when the listening folder is
        /// locked; txtArchive and txtBackup never are.
        /// </summary>
        private TextBox txtListen, txtArchive, txtBackup, txtHistory;
        private NumericUpDown numKeepDays;
        /// <summary>
        /// Handoff slot: AddRow stores its new text box here and BuildUi copies it out through
        /// LastBox. Each copy must stay directly after its matching AddRow, or boxes get swapped.
        /// </summary>
        private TextBox _lastBox;
        /// <summary>
        /// When true, the listening folder, the history folder and both layout radio buttons cannot
        /// be changed, though their Open buttons still work.
        /// </summary>
        private readonly bool _lockListen;
        private CheckBox chkVoice, chkPopup;
        private RadioButton rbFlat, rbGrouped;
        private Label lblVoice;

        /// <summary>
        /// Unlocked by default.
        /// </summary>
        public PathSettingsForm(AppConfig cfg) : this(cfg, false) { }

        public PathSettingsForm(AppConfig cfg, bool lockListeningFolder)
        {
            // Must be set before BuildUi, which reads it to decide read-only rows and disabled
            // radio buttons.
            _lockListen = lockListeningFolder;
            BuildUi();
            txtListen.Text = cfg == null ? "" : (cfg.ListeningFolder ?? "");
            txtArchive.Text = cfg == null ? "" : (cfg.ArchiveFolder ?? "");
            txtBackup.Text = cfg == null ? "" : (cfg.OriginalBackupFolder ?? "");
            txtHistory.Text = cfg == null ? "" : (cfg.HistoryFolder ?? "");

            // Stored values outside the spinner's 0..3650 range are clamped, because Value rejects
            // them. For example 5000 becomes 3650 and -1 becomes 0. A missing config gives 730.
            int keep = cfg == null ? 730 : cfg.HistoryKeepDays;
            if (keep < (int)numKeepDays.Minimum) keep = (int)numKeepDays.Minimum;
            if (keep > (int)numKeepDays.Maximum) keep = (int)numKeepDays.Maximum;
            numKeepDays.Value = keep;
            HistoryKeepDays = keep;

            // A missing config or a missing Alerts section turns both alerts on.
            var alerts = cfg == null ? null : cfg.Alerts;
            chkVoice.Checked = alerts == null || alerts.VoiceEnabled;
            chkPopup.Checked = alerts == null || alerts.PopupEnabled;
            VoiceEnabled = chkVoice.Checked;
            PopupEnabled = chkPopup.Checked;

            // Flat layout unless a config explicitly asks for grouping; exactly one radio button
            // ends up checked.
            GroupedBySize = cfg != null && cfg.FolderGroupedBySize;
            rbFlat.Checked = !GroupedBySize;
            rbGrouped.Checked = GroupedBySize;

            // Runs last so the label shows the voice currently reported by
            // SpeechAlerts.DescribeVoice.
            UpdateVoiceInfo();
        }

        private void UpdateVoiceInfo()
        {
            // Guards a call made before BuildUi has created the label.
            if (lblVoice == null) return;
            lblVoice.Text = "播报节奏：首次立即报，之后每 60 秒一次、最多 5 次；故障恢复或人工点卡片状态标签「忽略告警」后立即停止。  当前语音：" + SpeechAlerts.DescribeVoice();
        }

        /// <summary>
        /// Every control sits at a fixed pixel position in a fixed-size client area. Folder rows
        /// start at 26, 98, 170 and 242, 72 pixels apart, so each caption, box and hint line fits.
        /// </summary>
        private void BuildUi()
        {
            Text = "设置 - 存储位置 / 故障提醒";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Microsoft YaHei", 9F);
            BackColor = ColorTranslator.FromHtml("#f4f6fa");
            ClientSize = new Size(744, 682);

            Color ok = ColorTranslator.FromHtml("#2d3a4b");
            Color dim = ColorTranslator.FromHtml("#8a94a6");
            Color blue = ColorTranslator.FromHtml("#2f80ed");
            Font small = new Font("Microsoft YaHei", 8.0F);

            var grp = new GroupBox { Text = "存储位置", Location = new Point(12, 10), Size = new Size(720, 440),
                                     BackColor = Color.White, ForeColor = ok, Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold) };
            Controls.Add(grp);
            // The listening-folder row passes allowDefault false and gets no restore-default
            // button: an empty value has no fallback, and ValidateAll rejects it.
            AddRow(grp, _lockListen ? "监听目录（订单根目录）· 打印中暂不可改" : "监听目录（订单根目录）", "订单放哪由下面的「订单文件夹结构」决定：平铺「5寸=123456」，或按尺寸分组「4寸\\111111」。", 26, false, _lockListen, 680);
            txtListen = LastBox;
            AddRow(grp, "归档目录（打印完成后照片移到这里）", "留空 = 监听目录\\Archive。归档时会在其下按「归档当天」建 yyyy-MM-dd 文件夹，再按订单目录名分子文件夹。", 98, true);
            txtArchive = LastBox;
            AddRow(grp, "原图备份目录（方向纠正前的原件）", "留空 = 监听目录\\_原图备份。只在照片方向被程序旋转纠正时才写入，按当天日期分文件夹，可整天删除。", 170, true);
            txtBackup = LastBox;
            // The history hint is narrowed to 440 pixels so it ends before the retention label and
            // spinner, which share its y of 292 from x 460 onward.
            AddRow(grp, _lockListen ? "历史记录目录 · 打印中暂不可改" : "历史记录目录（查看历史里的打印记录）", "留空 = %AppData%\\PhotoPrinter。按天分文件保存，换盘整批复制，历史不丢。", 242, true, _lockListen, 440);
            txtHistory = LastBox;

            // 历史记录保留天数（在「历史记录目录」那一行的右边）
            var lKeep = new Label { Text = "自动保留", Location = new Point(460, 292), Size = new Size(60, 18),
                                    ForeColor = dim, Font = small, TextAlign = ContentAlignment.MiddleLeft };
            grp.Controls.Add(lKeep);
            // Each click steps 30 days; 0 stays a valid value meaning keep forever.
            numKeepDays = new NumericUpDown
            {
                Location = new Point(520, 286), Size = new Size(74, 26),
                Minimum = 0, Maximum = 3650, Increment = 30, Value = 730,
                TextAlign = HorizontalAlignment.Right, Font = new Font("Microsoft YaHei", 9F),
                BackColor = Color.White
            };
            grp.Controls.Add(numKeepDays);
            var lKeepUnit = new Label { Text = "天（0 = 永久）", Location = new Point(596, 292), Size = new Size(110, 18),
                                        ForeColor = dim, Font = small, TextAlign = ContentAlignment.MiddleLeft };
            grp.Controls.Add(lKeepUnit);

            // —— 订单文件夹结构（打印中禁改：迁移会造成相对路径/进度/归档全面错位）
            var grpRules = new Label { Text = "订单文件夹结构（决定程序怎么在监听目录里找订单）" + (_lockListen ? " · 打印中暂不可改" : ""),
                                       Location = new Point(14, 316), Size = new Size(560, 20), ForeColor = ok,
                                       Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold) };
            grp.Controls.Add(grpRules);
            // Disabled under the lock together with rbGrouped; the constructor checks exactly one
            // of the two.
            rbFlat = new RadioButton
            {
                Text = "平铺：监听目录\\5寸=123456\\照片 —— 尺寸写在订单文件夹名里（原来的用法）",
                Location = new Point(28, 340), Size = new Size(670, 22), ForeColor = ok, FlatStyle = FlatStyle.System,
                Enabled = !_lockListen
            };
            grp.Controls.Add(rbFlat);
            rbGrouped = new RadioButton
            {
                Text = "按尺寸分组：监听目录\\4寸\\111111\\照片 —— 先按尺寸分文件夹，订单文件夹放在里面",
                Location = new Point(28, 366), Size = new Size(670, 22), ForeColor = ok, FlatStyle = FlatStyle.System,
                Enabled = !_lockListen
            };
            grp.Controls.Add(rbGrouped);
            var grpRulesHint = new Label
            {
                Text = "支持 3寸 / 4寸 / 5寸 / 6寸 / 7寸 / 8寸 / 10寸 / A4。分组时一级目录名必须带尺寸（如「4寸」「7寸塑封」），\r\n" +
                       "里面的订单文件夹随便起名（111111、A订单…）；两种结构可以同时存在，程序都认得。",
                Location = new Point(28, 392), Size = new Size(680, 40), ForeColor = dim, Font = small
            };
            grp.Controls.Add(grpRulesHint);

            var note = new Label
            {
                Text = "「归档 / 原图备份 / 历史记录」指到别的盘，监听目录只留待打印的订单，看起来更清爽。\r\n" +
                       "四个目录不能相同、不能互相嵌套；归档 / 备份也不能落在程序会扫描成订单的位置里。\r\n" +
                       "改「监听目录」或「结构」后立即重新扫描：打印进度按相对路径记录，换了之后旧进度不再对应。",
                Location = new Point(14, 456), Size = new Size(716, 54), ForeColor = dim, Font = small
            };
            Controls.Add(note);

            var grpAlert = new GroupBox { Text = "故障提醒（只在本机有打印任务时触发）", Location = new Point(12, 516), Size = new Size(720, 118),
                                          BackColor = Color.White, ForeColor = ok, Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold) };
            Controls.Add(grpAlert);
            chkVoice = new CheckBox
            {
                Text = "语音播报：出现缺纸 / 卡纸 / 门未关 / 脱机时朗读提醒（用系统自带的中文语音，不需要联网）",
                Location = new Point(20, 26), Size = new Size(676, 22), ForeColor = ok, FlatStyle = FlatStyle.System
            };
            grpAlert.Controls.Add(chkVoice);
            chkPopup = new CheckBox
            {
                Text = "弹窗提示：同时在屏幕右下角弹一个小窗（不挡操作，故障消失后自动收起）",
                Location = new Point(20, 52), Size = new Size(676, 22), ForeColor = ok, FlatStyle = FlatStyle.System
            };
            grpAlert.Controls.Add(chkPopup);
            lblVoice = new Label
            {
                Text = "",
                Location = new Point(20, 78), Size = new Size(676, 34), ForeColor = dim, Font = small
            };
            grpAlert.Controls.Add(lblVoice);

            var btnCancel = new Button
            {
                Text = "取消", Location = new Point(534, 642), Size = new Size(92, 32),
                BackColor = Color.White, ForeColor = ok, FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };
            btnCancel.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            Controls.Add(btnCancel);

            var btnSave = new Button
            {
                Text = "保存设置", Location = new Point(636, 642), Size = new Size(96, 32),
                BackColor = blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 9F)
            };
            btnSave.FlatAppearance.BorderSize = 0;
            // The save button has no DialogResult of its own, so the dialog closes only when
            // OnSave decides to.
            btnSave.Click += (s, e) => OnSave();
            Controls.Add(btnSave);

            // Enter runs OnSave through the save button. Escape uses the cancel button, whose
            // DialogResult closes the dialog without touching the properties.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
        }

        private TextBox LastBox { get { return _lastBox; } }

        /// <summary>
        /// Adds one folder row at offset y: a bold caption, a path box at y+22, Browse and Open, an
        /// optional restore-default button, and a hint at y+50. It then records the box in
        /// _lastBox. readOnly greys the box and disables Browse and restore-default but leaves Open
        /// usable.
        /// </summary>
        private void AddRow(Control host, string caption, string hint, int y, bool allowDefault, bool readOnly = false, int noteWidth = 680)
        {
            Color ok = ColorTranslator.FromHtml("#2d3a4b");
            Color dim = ColorTranslator.FromHtml("#8a94a6");
            Font norm = new Font("Microsoft YaHei", 9F);
            Font small = new Font("Microsoft YaHei", 8.0F);

            var lblCap = new Label { Text = caption, Location = new Point(14, y), Size = new Size(560, 20), ForeColor = ok, Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold) };
            host.Controls.Add(lblCap);

            var txt = new TextBox { Location = new Point(14, y + 22), Size = new Size(430, 24), Font = norm,
                                    ReadOnly = readOnly, BackColor = readOnly ? ColorTranslator.FromHtml("#f2f4f8") : Color.White };
            host.Controls.Add(txt);

            var btnBrowse = new Button
            {
                Text = "浏览…", Location = new Point(452, y + 21), Size = new Size(72, 26),
                BackColor = Color.White, ForeColor = ok, FlatStyle = FlatStyle.Flat, Font = norm, Enabled = !readOnly
            };
            btnBrowse.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            // Each lambda captures its own row's txt, so the shared handler code always acts on
            // the right box.
            btnBrowse.Click += (s, e) => Browse(txt);
            host.Controls.Add(btnBrowse);

            var btnOpen = new Button
            {
                Text = "打开", Location = new Point(530, y + 21), Size = new Size(64, 26),
                BackColor = Color.White, ForeColor = ok, FlatStyle = FlatStyle.Flat, Font = norm
            };
            btnOpen.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            // The path is resolved at click time, so a blank archive box opens the default
            // subfolder of whatever the listening box holds now.
            btnOpen.Click += (s, e) => OpenFolder(EffectivePath(txt));
            host.Controls.Add(btnOpen);

            if (allowDefault)
            {
                var btnDef = new Button
                {
                    Text = "恢复默认", Location = new Point(600, y + 21), Size = new Size(86, 26),
                    BackColor = Color.White, ForeColor = ColorTranslator.FromHtml("#8a94a6"), FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 8.5F), Enabled = !readOnly
                };
                btnDef.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
                // Clearing the box selects the default: when NormalizeRoot returns null,
                // EffectivePath and ValidateAll both fall back to the default location.
                btnDef.Click += (s, e) => { txt.Text = ""; txt.Focus(); };
                host.Controls.Add(btnDef);
            }

            var lblHint = new Label { Text = hint, Location = new Point(14, y + 50), Size = new Size(noteWidth, 18), ForeColor = dim, Font = small };
            host.Controls.Add(lblHint);

            _lastBox = txt;
        }

        /// <summary>
        /// Returns the folder a box actually stands for. That is the normalized text when present,
        /// else the history store default for the history box, else a default under the listening
        /// folder. With listen D:\Orders, a blank archive gives D:\Orders\Archive. With listen also
        /// blank it gives null.
        /// </summary>
        private string EffectivePath(TextBox txt)
        {
            string p = AppConfig.NormalizeRoot(txt.Text);
            if (p != null) return p;
            if (txt == txtHistory) return PrintHistoryStore.DefaultFolder;
            string root = AppConfig.NormalizeRoot(txtListen == null ? "" : txtListen.Text);
            if (string.IsNullOrEmpty(root)) return null;
            if (txt == txtArchive) return System.IO.Path.Combine(root, "Archive");
            if (txt == txtBackup) return System.IO.Path.Combine(root, "_原图备份");
            // Reached only for the listening-folder box.
            return root;
        }

        private void Browse(TextBox txt)
        {
            string start = EffectivePath(txt);
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择文件夹（可直接在弹出的窗口里新建文件夹）";
                dlg.ShowNewFolderButton = true;
                // Preselects the effective folder only when it exists on disk; otherwise the
                // picker opens at its own starting point.
                if (!string.IsNullOrEmpty(start) && System.IO.Directory.Exists(start)) dlg.SelectedPath = start;
                // Cancelling the picker leaves the box unchanged.
                if (dlg.ShowDialog(this) == DialogResult.OK) txt.Text = dlg.SelectedPath;
            }
        }

        private void OpenFolder(string path)
        {
            // Null means there is nothing to open yet, for example a blank listening folder, so
            // the click is ignored.
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (!System.IO.Directory.Exists(path))
                {
                    UiMsg.Show(this, "这个目录还不存在：\r\n\r\n" + path +
                        "\r\n\r\n点「保存设置」后程序会自动创建它。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Quotes keep a path containing spaces as one argument to explorer.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                // A failure starting explorer is shown as a warning instead of escaping the click
                // handler.
                UiMsg.Show(this, "打开目录失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OnSave()
        {
            string err;
            // Validation runs before any property changes, so a rejected save leaves the
            // properties as they were.
            if (!ValidateAll(out err))
            {
                UiMsg.Show(this, err, "还不能保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Properties are stored before the folders are created. If creation fails they keep
            // the new values, but DialogResult is not OK.
            ListeningFolder = AppConfig.NormalizeRoot(txtListen.Text);
            ArchiveFolder = AppConfig.NormalizeRoot(txtArchive.Text);
            OriginalBackupFolder = AppConfig.NormalizeRoot(txtBackup.Text);
            HistoryFolder = AppConfig.NormalizeRoot(txtHistory.Text);
            HistoryKeepDays = numKeepDays == null ? 730 : (int)numKeepDays.Value;
            VoiceEnabled = chkVoice.Checked;
            PopupEnabled = chkPopup.Checked;
            GroupedBySize = rbGrouped.Checked;
            try
            {
                // ValidateAll guarantees a non-empty rooted listening folder here. CreateDirectory
                // also makes missing parents and does nothing for an existing folder. Null
                // archive, backup or history entries mean defaults and are not created here.
                System.IO.Directory.CreateDirectory(ListeningFolder);
                if (ArchiveFolder != null) System.IO.Directory.CreateDirectory(ArchiveFolder);
                if (OriginalBackupFolder != null) System.IO.Directory.CreateDirectory(OriginalBackupFolder);
                if (HistoryFolder != null) System.IO.Directory.CreateDirectory(HistoryFolder);
            }
            catch (Exception ex)
            {
                UiMsg.Show(this, "无法创建目录：\r\n" + ex.Message + "\r\n\r\n请换一个有写入权限的位置，或用管理员身份运行后重试。",
                    "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Setting DialogResult to OK before Close is what tells the ShowDialog caller the save
            // succeeded.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>四个目录必须各不相同、互不嵌套，归档/备份绝不能落在监听目录里（否则会反复扫到自己）。
        /// 还要避开「程序会当成订单来扫的位置」：平铺下是顶层一级目录，分组下是「尺寸一级」。</summary>
        private bool ValidateAll(out string err)
        {
            err = null;
            string listen = AppConfig.NormalizeRoot(txtListen.Text);
            // Checks run in a fixed order and stop at the first failure, returning its message in
            // err: presence and rootedness, then sameness, then nesting, then the scanned-position
            // checks.
            if (string.IsNullOrEmpty(listen)) { err = "请先选择「监听目录」。"; return false; }
            if (!System.IO.Path.IsPathRooted(listen)) { err = "「监听目录」要填完整路径，例如 D:\\照片订单。"; return false; }

            string archive = AppConfig.NormalizeRoot(txtArchive.Text);
            string backup = AppConfig.NormalizeRoot(txtBackup.Text);
            if (archive != null && !System.IO.Path.IsPathRooted(archive)) { err = "「归档目录」要填完整路径，或者留空使用默认位置。"; return false; }
            if (backup != null && !System.IO.Path.IsPathRooted(backup)) { err = "「原图备份目录」要填完整路径，或者留空使用默认位置。"; return false; }
            string hist = AppConfig.NormalizeRoot(txtHistory.Text);
            if (hist != null && !System.IO.Path.IsPathRooted(hist)) { err = "「历史记录文件目录」要填完整路径，例如 D:\\打印记录；或者留空使用默认位置。"; return false; }

            // Blank archive and backup are compared as their default locations, matching
            // EffectivePath, so the defaults pass the same overlap rules.
            string archiveP = archive ?? System.IO.Path.Combine(listen, "Archive");
            string backupP  = backup  ?? System.IO.Path.Combine(listen, "_原图备份");

            if (SameDir(archiveP, listen))
            { err = "「归档目录」不能和「监听目录」相同：\r\n归档文件会和待打印订单混在一个目录里。"; return false; }
            if (SameDir(backupP, listen))
            { err = "「原图备份目录」不能和「监听目录」相同：\r\n备份的原件会被当成订单照片扫描。"; return false; }
            if (SameDir(archiveP, backupP))
            { err = "「归档目录」和「原图备份目录」不能是同一个文件夹。"; return false; }

            // Nesting is checked both ways, so D:\A\B and D:\A fail whichever of the two fields
            // holds the longer path.
            if (IsUnder(archiveP, backupP) || IsUnder(backupP, archiveP))
            { err = "「归档目录」和「原图备份目录」不能互相嵌套（例如一个放在另一个里面）。"; return false; }
            // Archive and backup may sit inside the listening folder, as their defaults do, but
            // the listening folder may not sit inside either of them.
            if (IsUnder(listen, archiveP) || IsUnder(listen, backupP))
            { err = "「监听目录」不能放在归档或原图备份目录里面。"; return false; }
            // A set history folder may neither be one of the other three nor nest with any of them.
            if (hist != null)
                foreach (string other in new[] { listen, archiveP, backupP })
                    if (SameDir(hist, other) || IsUnder(hist, other) || IsUnder(other, hist))
                    { err = "「历史记录文件目录」不能和监听、归档、原图备份目录相同或互相嵌套。"; return false; }

            // The live radio selection is used, so changing layout and folders together is checked
            // against the new layout.
            bool grouped = rbGrouped.Checked;
            // Only the first segment below the listening folder matters. With listen D:\Orders and
            // archive D:\Orders\Sizes\Old this is Sizes, judged by OrderFolders.IsScannedTopFolder
            // under the chosen layout. Null is passed when the folder lies outside the listening
            // folder.
            string insideArchive = FirstSegmentUnder(archiveP, listen);
            if (OrderFolders.IsScannedTopFolder(insideArchive, grouped))
            { err = "「归档目录」落在了监听目录的「" + insideArchive + "」里。\r\n" +
                "这个位置会被程序当成订单来扫描，归档进去的照片会被再打一遍。\r\n\r\n请换一个位置（默认的 Archive 就没问题）。"; return false; }
            string insideBackup = FirstSegmentUnder(backupP, listen);
            if (OrderFolders.IsScannedTopFolder(insideBackup, grouped))
            { err = "「原图备份目录」落在了监听目录的「" + insideBackup + "」里。\r\n" +
                "这个位置会被程序当成订单来扫描，备份的原件会被当成待打印照片。\r\n\r\n请换一个位置（默认的 _原图备份 就没问题）。"; return false; }

            return true;
        }

        private static string Full(string p)
        {
            // GetFullPath resolves relative parts and trailing separators are trimmed, so
            // D:\Orders\ and D:\Orders compare equal. A drive root D:\ becomes D:, which still
            // matches its children through the separator added in IsUnder. If GetFullPath throws,
            // the raw text is trimmed instead and null becomes empty.
            try { return System.IO.Path.GetFullPath(p).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar); }
            catch { return (p ?? "").TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar); }
        }
        /// <summary>
        /// Case-insensitive, as Windows paths are.
        /// </summary>
        private static bool SameDir(string a, string b)
        { return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase); }
        private static bool IsUnder(string child, string parent)
        {
            string c = Full(child), p = Full(parent);
            // Empty or equal paths are never nested; equality is left to SameDir.
            if (c.Length == 0 || p.Length == 0 || string.Equals(c, p, StringComparison.OrdinalIgnoreCase)) return false;
            // Appending the separator stops sibling prefixes from matching: D:\Orders2 is not
            // under D:\Orders.
            return c.StartsWith(p + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>path 位于 root 下面时，返回它的第一级路径段；否则返回 null。</summary>
        private static string FirstSegmentUnder(string path, string root)
        {
            string p = Full(path), r = Full(root);
            if (!p.StartsWith(r + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            // Example: path D:\Orders\Sizes\Old with root D:\Orders gives rel Sizes\Old and
            // returns Sizes. A folder directly inside returns its whole name, and the root itself
            // or anything outside returns null.
            string rel = p.Substring(r.Length + 1);
            int i = rel.IndexOf(System.IO.Path.DirectorySeparatorChar);
            return i < 0 ? rel : rel.Substring(0, i);
        }
    }
}
