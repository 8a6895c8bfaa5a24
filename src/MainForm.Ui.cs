/*
 * Builds the main window in code: a top toolbar, a strip of printer cards, and a split view with
 * the order queue on the left and the selected order's header and photo grid on the right.
 * InitializeComponent creates every control and wires its click and change handlers, which live
 * elsewhere in the class. The order in which docked controls are added decides which one takes the
 * leftover space. Top-bar buttons are styled by SetupTopButton, which can attach an icon that
 * MakeGlyph draws from a single symbol. Header buttons are styled by SetupHeaderButton, and resize
 * handlers for the bars and the split are hooked last.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Printer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// WinForms docks controls in reverse order of addition, so each container adds its Fill
        /// control first. For example, the form adds split before printerStrip and topBar, so split
        /// fills what is left below the two top strips.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            Color bg = ColorTranslator.FromHtml("#f4f6fa");
            Color darkText = ColorTranslator.FromHtml("#2d3a4b");
            Color grayText = ColorTranslator.FromHtml("#8a94a6");
            Color blue = ColorTranslator.FromHtml("#2f80ed");
            Color line = ColorTranslator.FromHtml("#e6ebf2");
            Font f9 = new Font("Microsoft YaHei", 9F);
            Font f9b = new Font("Microsoft YaHei", 9F, FontStyle.Bold);

            // ---------------- Top bar ----------------
            this.topBar = new Panel();
            this.topBar.Dock = DockStyle.Top;
            this.topBar.Height = 50;
            this.topBar.BackColor = Color.White;

            this.lblStatus = new Label();
            this.lblStatus.Text = "PRINTING";
            this.lblStatus.Location = new Point(16, 15);
            this.lblStatus.AutoSize = false;
            this.lblStatus.Size = new Size(360, 20);
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.ForeColor = grayText;
            this.lblStatus.Font = f9;

            this.lblVersion = new Label();
            this.lblVersion.Text = "V1.0.0.0";
            this.lblVersion.Location = new Point(12, 15);
            this.lblVersion.AutoSize = true;
            this.lblVersion.ForeColor = grayText;
            this.lblVersion.Font = f9b;
            this.lblVersion.Cursor = Cursors.Hand;
            this.lblVersion.Click += new EventHandler(this.lblVersion_Click);

            this.btnConfig = new Button();
            this.btnMargin = new Button();
            this.btnStorage = new Button();
            this.btnLabel = new Button();
            this.btnHistory = new Button();
            this.btnReport = new Button();
            this.btnPause = new Button();
            this.btnStopAll = new Button();
            this.btnExit = new Button();

            // 顶部按钮：纯色填充或描边样式
            SetupTopButton(this.btnLabel, "分拣标签 开", 104, ColorTranslator.FromHtml("#27ae60"), f9, "▣", false);
            this.btnLabel.Click += new EventHandler(this.btnLabel_Click);

            SetupTopButton(this.btnConfig, "设置打印机", 104, blue, f9, "⚙", false);
            this.btnConfig.Click += new EventHandler(this.btnConfig_Click);

            SetupTopButton(this.btnMargin, "设置留白", 96, grayText, f9, "□", true);
            this.btnMargin.Click += new EventHandler(this.btnMargin_Click);

            SetupTopButton(this.btnStorage, "设置", 76, grayText, f9, null, true);
            this.btnStorage.Click += new EventHandler(this.btnStorage_Click);

            SetupTopButton(this.btnHistory, "查看历史", 92, grayText, f9, "⏱", true);
            this.btnHistory.Click += new EventHandler(this.btnHistory_Click);

            SetupTopButton(this.btnReport, "后台查询", 88, grayText, f9, "☰", true);
            this.btnReport.Click += new EventHandler(this.btnReport_Click);

            SetupTopButton(this.btnPause, "全局暂停", 92, ColorTranslator.FromHtml("#f5a623"), f9, "❚❚", false);
            this.btnPause.Click += new EventHandler(this.btnPause_Click);

            SetupTopButton(this.btnStopAll, "停止所有", 92, ColorTranslator.FromHtml("#eb5757"), f9, "■", false);
            this.btnStopAll.Click += new EventHandler(this.btnStopAll_Click);

            this.topSep = new Panel();
            this.topSep.Location = new Point(0, 12);
            this.topSep.Size = new Size(1, 26);
            this.topSep.BackColor = ColorTranslator.FromHtml("#dfe5ee");
            this.topSep.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // 红色退出按钮
            SetupTopButton(this.btnExit, "退出程序", 92, ColorTranslator.FromHtml("#eb5757"), f9, "✕", false);
            this.btnExit.Click += new EventHandler(this.btnExit_Click);

            // 账号按钮
            this.btnAccount = new Button();
            this.btnAccount.Text = "登录 / 注册";
            this.btnAccount.Size = new Size(104, 30);
            this.btnAccount.Location = new Point(0, 10);
            this.btnAccount.FlatStyle = FlatStyle.Flat;
            this.btnAccount.FlatAppearance.BorderSize = 0;
            this.btnAccount.Font = f9;
            this.btnAccount.Cursor = Cursors.Hand;
            this.btnAccount.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            this.btnAccount.Click += new EventHandler(this.btnAccount_Click);

            // 锁定横幅
            this.lockBanner = new Panel();
            this.lockBanner.Dock = DockStyle.Bottom;
            this.lockBanner.Height = 30;
            this.lockBanner.BackColor = ColorTranslator.FromHtml("#fdecea");
            this.lockBanner.Visible = false;
            this.lblLock = new Label();
            this.lblLock.Dock = DockStyle.Fill;
            this.lblLock.TextAlign = ContentAlignment.MiddleCenter;
            this.lblLock.ForeColor = ColorTranslator.FromHtml("#c0392b");
            this.lblLock.Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold);
            this.lockBanner.Controls.Add(this.lblLock);

            this.topBar.Controls.AddRange(new Control[] {
                this.lblVersion, this.lblStatus, this.btnLabel, this.btnConfig, this.btnStorage, this.btnMargin,
                this.btnHistory, this.btnReport, this.btnPause, this.btnStopAll, this.topSep, this.btnExit, this.btnAccount });

            // ---------------- Printer strip ----------------
            this.printerStrip = new Panel();
            this.printerStrip.Dock = DockStyle.Top;
            this.printerStrip.Height = 196;
            this.printerStrip.BackColor = Color.White;

            this.lblPrinterTitle = new Label();
            this.lblPrinterTitle.Text = "打印机";
            this.lblPrinterTitle.Location = new Point(14, 9);
            this.lblPrinterTitle.AutoSize = true;
            this.lblPrinterTitle.ForeColor = darkText;
            this.lblPrinterTitle.Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold);

            this.lblPrinterHint = new Label();
            this.lblPrinterHint.Text = "按住卡片拖动可调整顺序（顺序 = 同尺寸机器的优先顺序）";
            this.lblPrinterHint.Location = new Point(72, 13);
            this.lblPrinterHint.AutoSize = true;
            this.lblPrinterHint.ForeColor = grayText;
            this.lblPrinterHint.Font = new Font("Microsoft YaHei", 8F);

            this.flpPrinters = new PrinterCardPanel();
            this.flpPrinters.Location = new Point(12, 34);
            this.flpPrinters.Size = new Size(1244, 150);
            this.flpPrinters.AutoScroll = true;
            this.flpPrinters.BackColor = Color.White;
            this.flpPrinters.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // 测试模式
            this.chkTestMode = new CheckBox();
            this.chkTestMode.Text = "测试模式";
            this.chkTestMode.AutoSize = false;
            this.chkTestMode.Size = new Size(96, 24);
            this.chkTestMode.Location = new Point(0, 8);
            this.chkTestMode.FlatStyle = FlatStyle.Flat;
            this.chkTestMode.ForeColor = grayText;
            this.chkTestMode.Font = f9;
            this.chkTestMode.TextAlign = ContentAlignment.MiddleLeft;
            this.chkTestMode.Cursor = Cursors.Hand;
            this.chkTestMode.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            this.chkTestMode.CheckedChanged += new EventHandler(this.chkTestMode_CheckedChanged);

            // 打印机卡片多排显示切换
            this.chkPrinterGrid = new CheckBox();
            this.chkPrinterGrid.Text = "多排显示";
            this.chkPrinterGrid.AutoSize = false;
            this.chkPrinterGrid.Size = new Size(96, 24);
            this.chkPrinterGrid.Location = new Point(0, 8);
            this.chkPrinterGrid.FlatStyle = FlatStyle.Flat;
            this.chkPrinterGrid.ForeColor = grayText;
            this.chkPrinterGrid.Font = f9;
            this.chkPrinterGrid.TextAlign = ContentAlignment.MiddleLeft;
            this.chkPrinterGrid.Cursor = Cursors.Hand;
            this.chkPrinterGrid.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            this.chkPrinterGrid.CheckedChanged += new EventHandler(this.chkPrinterGrid_CheckedChanged);

            this.printerStrip.Controls.AddRange(new Control[] { this.lblPrinterTitle, this.lblPrinterHint, this.flpPrinters, this.chkTestMode, this.chkPrinterGrid });

            // ---------------- Split: left panel + photo panel ----------------
            this.split = new SplitContainer();
            this.split.Dock = DockStyle.Fill;
            this.split.Orientation = Orientation.Vertical;
            this.split.FixedPanel = FixedPanel.Panel1;
            this.split.SplitterWidth = 6;
            this.split.Panel1MinSize = 260;
            this.split.SplitterDistance = 232;
            this.split.BackColor = ColorTranslator.FromHtml("#dfe5ee");
            this.split.Panel1.BackColor = Color.White;
            this.split.Panel2.BackColor = bg;

            // --- 最新目录 ---
            this.grpDir = new Panel();
            this.grpDir.Dock = DockStyle.Top;
            this.grpDir.Height = 156;
            this.grpDir.BackColor = Color.White;

            this.lblDirTitle = new Label();
            this.lblDirTitle.Text = "最新目录";
            this.lblDirTitle.Location = new Point(12, 8);
            this.lblDirTitle.AutoSize = true;
            this.lblDirTitle.ForeColor = grayText;
            this.lblDirTitle.Font = f9;

            this.txtDir = new TextBox();
            this.txtDir.Location = new Point(12, 28);
            this.txtDir.Size = new Size(176, 24);

            this.btnSelectDir = new Button();
            this.btnSelectDir.Text = "...";
            this.btnSelectDir.Size = new Size(30, 25);
            this.btnSelectDir.Location = new Point(192, 27);
            this.btnSelectDir.FlatStyle = FlatStyle.Flat;
            this.btnSelectDir.Click += new EventHandler(this.btnSelectDir_Click);

            this.btnManualPrint = new Button();
            this.btnManualPrint.Text = "手动打印";
            this.btnManualPrint.Size = new Size(100, 28);
            this.btnManualPrint.Location = new Point(12, 62);
            this.btnManualPrint.BackColor = blue;
            this.btnManualPrint.ForeColor = Color.White;
            this.btnManualPrint.FlatStyle = FlatStyle.Flat;
            this.btnManualPrint.FlatAppearance.BorderSize = 0;
            this.btnManualPrint.Font = f9;
            this.btnManualPrint.Click += new EventHandler(this.btnManualPrint_Click);

            this.btnPrintAll = new Button();
            this.btnPrintAll.Text = "自动打印";
            this.btnPrintAll.Size = new Size(100, 28);
            this.btnPrintAll.Location = new Point(120, 62);
            this.btnPrintAll.BackColor = ColorTranslator.FromHtml("#f5a623");
            this.btnPrintAll.ForeColor = Color.White;
            this.btnPrintAll.FlatStyle = FlatStyle.Flat;
            this.btnPrintAll.FlatAppearance.BorderSize = 0;
            this.btnPrintAll.Font = f9;
            this.btnPrintAll.Click += new EventHandler(this.btnAutoPrint_Click);

            this.lblDirInfo = new Label();
            this.lblDirInfo.Text = "实时：0 个目录 / 0 张照片";
            this.lblDirInfo.Location = new Point(12, 128);
            this.lblDirInfo.AutoSize = true;
            this.lblDirInfo.ForeColor = blue;
            this.lblDirInfo.Font = new Font("Microsoft YaHei", 8F, FontStyle.Bold);

            this.grpDir.Controls.AddRange(new Control[] {
                this.lblDirTitle, this.txtDir, this.btnSelectDir, this.btnManualPrint, this.btnPrintAll, this.lblDirInfo });

            // --- 订单队列 ---
            this.grpQueue = new Panel();
            this.grpQueue.Dock = DockStyle.Fill;
            this.grpQueue.BackColor = Color.White;

            // 订单队列标题 + 计数徽标
            this.pnlQueueHeader = new Panel();
            this.pnlQueueHeader.Dock = DockStyle.Top;
            this.pnlQueueHeader.Height = 34;
            this.pnlQueueHeader.BackColor = ColorTranslator.FromHtml("#fafbfd");

            this.lblQueueTitle = new Label();
            this.lblQueueTitle.Text = "订单队列";
            this.lblQueueTitle.Location = new Point(10, 8);
            this.lblQueueTitle.AutoSize = true;
            this.lblQueueTitle.ForeColor = darkText;
            this.lblQueueTitle.Font = f9b;

            this.lblQueueCount = new Label();
            this.lblQueueCount.Text = "0";
            this.lblQueueCount.Location = new Point(76, 7);
            this.lblQueueCount.Size = new Size(26, 18);
            this.lblQueueCount.TextAlign = ContentAlignment.MiddleCenter;
            this.lblQueueCount.BackColor = ColorTranslator.FromHtml("#e8f1fe");
            this.lblQueueCount.ForeColor = blue;
            this.lblQueueCount.Font = new Font("Microsoft YaHei", 8F, FontStyle.Bold);

            this.pnlQueueHeader.Controls.AddRange(new Control[] { this.lblQueueTitle, this.lblQueueCount });

            // 搜索 + 刷新
            this.pnlQueueTop = new Panel();
            this.pnlQueueTop.Dock = DockStyle.Top;
            this.pnlQueueTop.Height = 34;
            this.pnlQueueTop.BackColor = Color.White;

            this.txtSearch = new TextBox();
            this.txtSearch.Location = new Point(8, 5);
            this.txtSearch.Size = new Size(158, 24);
            this.txtSearch.Text = SearchPlaceholder;
            this.txtSearch.ForeColor = grayText;
            this.txtSearch.BorderStyle = BorderStyle.FixedSingle;

            this.btnRefresh = new Button();
            this.btnRefresh.Text = "刷新";
            this.btnRefresh.Size = new Size(52, 25);
            this.btnRefresh.Location = new Point(170, 4);
            this.btnRefresh.BackColor = blue;
            this.btnRefresh.ForeColor = Color.White;
            this.btnRefresh.FlatStyle = FlatStyle.Flat;
            this.btnRefresh.FlatAppearance.BorderSize = 0;
            this.btnRefresh.Font = f9;
            this.btnRefresh.Click += new EventHandler(this.btnRefresh_Click);

            this.pnlQueueTop.Controls.AddRange(new Control[] { this.txtSearch, this.btnRefresh });

            // 状态过滤条
            this.pnlStatusFilter = new Panel();
            this.pnlStatusFilter.Dock = DockStyle.Top;
            this.pnlStatusFilter.Height = 64;
            this.pnlStatusFilter.BackColor = ColorTranslator.FromHtml("#fafbfd");

            this.flpOrders = new OrderListPanel();
            this.flpOrders.Dock = DockStyle.Fill;
            this.flpOrders.AutoScroll = true;
            this.flpOrders.BackColor = bg;
            this.flpOrders.Padding = new Padding(5);
            this.flpOrders.Name = "flpOrders";

            // 「日志」按钮：贴底
            this.btnLog = new Button();
            this.btnLog.Text = "日志";
            this.btnLog.Dock = DockStyle.Bottom;
            this.btnLog.Height = 28;
            this.btnLog.FlatStyle = FlatStyle.Flat;
            this.btnLog.ForeColor = grayText;
            this.btnLog.Font = f9;
            this.btnLog.Click += new EventHandler(this.btnLog_Click);

            // Dock Fill 必须先放入容器（最后参与停靠，占据剩余区域）
            this.grpQueue.Controls.AddRange(new Control[] { this.flpOrders, this.btnLog, this.pnlStatusFilter, this.pnlQueueTop, this.pnlQueueHeader });

            // 目录栏在上、列表在下；目录栏不被列表吃掉
            this.split.Panel1.Controls.Add(this.grpQueue);
            this.split.Panel1.Controls.Add(this.grpDir);

            // --- 右侧：订单头部 + 大图 ---
            this.orderHeader = new Panel();
            this.orderHeader.Dock = DockStyle.Top;
            this.orderHeader.Height = 112;
            this.orderHeader.BackColor = Color.White;

            this.lblOrderDot = new Label();
            this.lblOrderDot.Text = "●";
            this.lblOrderDot.Location = new Point(14, 10);
            this.lblOrderDot.AutoSize = true;
            this.lblOrderDot.ForeColor = ColorTranslator.FromHtml("#f5a623");
            this.lblOrderDot.Font = new Font("Microsoft YaHei", 11F);

            // 订单号用一行内嵌 TextBox 承载，便于拖选/框选与 Ctrl+C 复制
            this.lblOrderId = new TextBox();
            this.lblOrderId.Text = "未选择订单";
            this.lblOrderId.Location = new Point(34, 8);
            this.lblOrderId.BorderStyle = BorderStyle.None;
            this.lblOrderId.ReadOnly = true;
            this.lblOrderId.TabStop = false;
            this.lblOrderId.AutoSize = false;
            this.lblOrderId.HideSelection = false;
            this.lblOrderId.BackColor = Color.White;
            this.lblOrderId.ForeColor = darkText;
            this.lblOrderId.Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold);
            this.lblOrderId.Size = new Size(120, 24);

            this.lblOrderTag = new Label();
            this.lblOrderTag.Text = "";
            this.lblOrderTag.Location = new Point(232, 11);
            this.lblOrderTag.Size = new Size(46, 18);
            this.lblOrderTag.TextAlign = ContentAlignment.MiddleCenter;
            this.lblOrderTag.BackColor = ColorTranslator.FromHtml("#fff2e0");
            this.lblOrderTag.ForeColor = ColorTranslator.FromHtml("#e08b00");
            this.lblOrderTag.Font = new Font("Microsoft YaHei", 8F, FontStyle.Bold);
            this.lblOrderTag.Visible = false;

            this.lblOrderStatus = new Label();
            this.lblOrderStatus.Text = "";
            this.lblOrderStatus.Location = new Point(16, 38);
            this.lblOrderStatus.AutoSize = false;
            this.lblOrderStatus.Size = new Size(500, 20);
            this.lblOrderStatus.AutoEllipsis = true;
            this.lblOrderStatus.ForeColor = grayText;
            this.lblOrderStatus.Font = f9;

            this.btnRestore = new Button();
            SetupHeaderButton(this.btnRestore, "还原订单", ColorTranslator.FromHtml("#8a94a6"), f9);
            this.btnRestore.Click += new EventHandler(this.btnRestore_Click);

            this.btnPhotoPrint = new Button();
            SetupHeaderButton(this.btnPhotoPrint, "照片打印", ColorTranslator.FromHtml("#2f80ed"), f9);
            this.btnPhotoPrint.Click += new EventHandler(this.btnPhotoPrint_Click);

            this.btnDel = new Button();
            SetupHeaderButton(this.btnDel, "删除订单", ColorTranslator.FromHtml("#eb5757"), f9);
            this.btnDel.Click += new EventHandler(this.btnDel_Click);

            this.btnReprintFailed = new Button();
            SetupHeaderButton(this.btnReprintFailed, "补打失败", ColorTranslator.FromHtml("#f5a623"), f9);
            this.btnReprintFailed.Size = new Size(96, 28);
            this.btnReprintFailed.Enabled = false;
            this.btnReprintFailed.Click += new EventHandler(this.btnReprintFailed_Click);

            this.btnMultiSelect = new Button();
            SetupHeaderButton(this.btnMultiSelect, "多选打印", ColorTranslator.FromHtml("#7b61c9"), f9);
            this.btnMultiSelect.Size = new Size(92, 28);
            this.btnMultiSelect.Click += new EventHandler(this.btnMultiSelect_Click);

            this.btnChangePrinter = new Button();
            SetupHeaderButton(this.btnChangePrinter, "更换打印机", ColorTranslator.FromHtml("#17a2b8"), f9);
            this.btnChangePrinter.Size = new Size(100, 28);
            this.btnChangePrinter.Click += new EventHandler(this.btnChangePrinter_Click);

            // 隐藏照片上的状态角标
            this.chkHideOverlay = new CheckBox();
            this.chkHideOverlay.Text = "隐藏照片状态";
            this.chkHideOverlay.AutoSize = false;
            this.chkHideOverlay.Size = new Size(124, 28);
            this.chkHideOverlay.FlatStyle = FlatStyle.Flat;
            this.chkHideOverlay.ForeColor = grayText;
            this.chkHideOverlay.Font = f9;
            this.chkHideOverlay.TextAlign = ContentAlignment.MiddleLeft;
            this.chkHideOverlay.Cursor = Cursors.Hand;
            this.chkHideOverlay.CheckedChanged += new EventHandler(this.chkHideOverlay_CheckedChanged);

            // 进度条
            this.pbOrderProgress = new Panel();
            this.pbOrderProgress.Location = new Point(16, 76);
            this.pbOrderProgress.Size = new Size(360, 8);
            this.pbOrderProgress.BackColor = line;
            this.barOrderFill = new Panel();
            this.barOrderFill.Name = "barFill";
            this.barOrderFill.Location = new Point(0, 0);
            this.barOrderFill.Size = new Size(0, 8);
            this.barOrderFill.BackColor = blue;
            this.pbOrderProgress.Controls.Add(this.barOrderFill);

            this.lblOrderProgress = new Label();
            this.lblOrderProgress.Text = "完成 0 / 0 页";
            this.lblOrderProgress.Location = new Point(384, 71);
            this.lblOrderProgress.AutoSize = true;
            this.lblOrderProgress.ForeColor = grayText;
            this.lblOrderProgress.Font = f9;

            this.orderHeader.Controls.AddRange(new Control[] {
                this.lblOrderDot, this.lblOrderId, this.lblOrderTag, this.lblOrderStatus, this.btnRestore, this.btnPhotoPrint, this.btnDel, this.btnReprintFailed, this.btnMultiSelect, this.btnChangePrinter, this.chkHideOverlay, this.pbOrderProgress, this.lblOrderProgress });

            // --- 照片区 ---
            this.photoArea = new Panel();
            this.photoArea.Dock = DockStyle.Fill;
            this.photoArea.BackColor = bg;

            // 已显示张数提示条
            this.lblPhotoHint = new Label();
            this.lblPhotoHint.Text = "已显示 0 / 0 页";
            this.lblPhotoHint.Dock = DockStyle.Top;
            this.lblPhotoHint.Height = 32;
            this.lblPhotoHint.BackColor = ColorTranslator.FromHtml("#eef2f7");
            this.lblPhotoHint.ForeColor = grayText;
            this.lblPhotoHint.TextAlign = ContentAlignment.MiddleLeft;
            this.lblPhotoHint.Padding = new Padding(12, 0, 0, 0);
            this.lblPhotoHint.Font = f9;

            // 照片网格容器：填满照片区
            this.flpPhotos = new PhotoGridPanel();
            this.flpPhotos.Dock = DockStyle.Fill;
            this.flpPhotos.AutoScroll = true;
            this.flpPhotos.BackColor = bg;
            this.flpPhotos.Padding = new Padding(15);

            this.photoArea.Controls.AddRange(new Control[] { this.flpPhotos, this.lblPhotoHint });

            // Panel2：订单栏(上) + 照片提示条 + 照片网格(填充)
            this.split.Panel2.Controls.Add(this.photoArea);
            this.split.Panel2.Controls.Add(this.orderHeader);

            // Form
            this.Controls.Add(this.split);
            this.Controls.Add(this.printerStrip);
            this.Controls.Add(this.topBar);
            this.Controls.Add(this.lockBanner);

            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = bg;
            this.ClientSize = new Size(1280, 760);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.WindowState = FormWindowState.Maximized;
            this.Text = "易点打印-智能影像打印";

            this.topBar.Resize += new EventHandler(LayoutRightAligned_Resize);
            this.printerStrip.Resize += new EventHandler(LayoutRightAligned_Resize);
            this.orderHeader.Resize += new EventHandler(LayoutRightAligned_Resize);
            this.split.Resize += new EventHandler(split_Resize);
        }

        private static void SetupTopButton(Button b, string text, int w, Color color, Font font, string glyph = null, bool outline = false)
        {
            b.Text = text;
            b.Size = new Size(w, 30);
            b.Location = new Point(0, 10);
            // Outline buttons get a white face, grey text and a 1px border. Filled buttons use the
            // given color and keep it on hover, so their look does not change.
            b.BackColor = outline ? Color.White : color;
            b.ForeColor = outline ? ColorTranslator.FromHtml("#5b6577") : Color.White;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = outline ? 1 : 0;
            if (outline)
            {
                b.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            }
            b.FlatAppearance.MouseOverBackColor = outline ? ColorTranslator.FromHtml("#f2f6fc") : color;
            b.Font = font;
            b.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // A null or empty glyph leaves the button with text only, as with the storage button.
            if (!string.IsNullOrEmpty(glyph))
            {
                // 用系统符号字体（Segoe UI Symbol）渲染的图标，更清晰
                b.Image = MakeGlyph(glyph, outline ? ColorTranslator.FromHtml("#5b6577") : Color.White);
                b.TextImageRelation = TextImageRelation.ImageBeforeText;
                b.ImageAlign = ContentAlignment.MiddleLeft;
                b.TextAlign = ContentAlignment.MiddleCenter;
                b.Padding = new Padding(2, 0, 4, 0);
            }
        }

        /// <summary>把单个符号渲染成图标位图（32×32 渲染，裁剪掉四周透明留白后居中放入 18×18）</summary>
        private static Bitmap MakeGlyph(string glyph, Color color)
        {
            // Draws into a 32×32 scratch bitmap that is disposed on return; only the 18×18 result
            // leaves the method, and the caller owns it.
            using (Bitmap full = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(full))
                using (Font glyphFont = new Font("Segoe UI Symbol", 16F))
                using (SolidBrush br = new SolidBrush(color))
                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Center;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.DrawString(glyph, glyphFont, br, new RectangleF(0, 0, 32, 32), sf);
                    g.Flush();

                    // 扫描非透明像素的边界框
                    int minX = 32, minY = 32, maxX = -1, maxY = -1;
                    // Only pixels whose alpha exceeds 10 count toward the bounds, so
                    // fainter anti-aliased fringe pixels are left out of the box.
                    for (int y = 0; y < 32; y++)
                    {
                        for (int x = 0; x < 32; x++)
                        {
                            if (full.GetPixel(x, y).A > 10)
                            {
                                if (x < minX) minX = x;
                                if (x > maxX) maxX = x;
                                if (y < minY) minY = y;
                                if (y > maxY) maxY = y;
                            }
                        }
                    }

                    Bitmap trimmed = new Bitmap(18, 18);
                    // maxX stays -1 when no pixel passed the test, so a blank glyph yields a fully
                    // transparent 18×18 bitmap.
                    if (maxX >= 0)
                    {
                        int w = maxX - minX + 1, h = maxY - minY + 1;
                        // The offset moves the box's left edge to a centered column; e.g. a
                        // 14-pixel-wide box starting at x=9 gives offX = 2 - 9 = -7, so x=9 lands
                        // at 2.
                        int offX = (18 - w) / 2 - minX;
                        int offY = (18 - h) / 2 - minY;
                        for (int y = minY; y <= maxY; y++)
                        {
                            for (int x = minX; x <= maxX; x++)
                            {
                                int dx = x + offX, dy = y + offY;
                                // A box wider or taller than 18 pixels is cut off at the edges
                                // rather than scaled down.
                                if (dx >= 0 && dx < 18 && dy >= 0 && dy < 18)
                                    trimmed.SetPixel(dx, dy, full.GetPixel(x, y));
                            }
                        }
                    }
                    return trimmed;
                }
            }
        }

        /// <summary>
        /// Header buttons are always filled and start at 84×28; several callers resize them
        /// afterward.
        /// </summary>
        private static void SetupHeaderButton(Button b, string text, Color color, Font font)
        {
            b.Text = text;
            b.Size = new Size(84, 28);
            b.Location = new Point(0, 10);
            b.BackColor = color;
            b.ForeColor = Color.White;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.Font = font;
            b.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        }
    }
}
