/*
 * Holds the main window's state and startup: a large set of fields shared by the queue, printer
 * cards, photo grid and dispatch code, plus helpers that split an order's pages into sheets of
 * paper. Sheet helpers read photos-per-sheet from SizeProfiles and derive counts, preview heights
 * and margin fractions from paper millimetres. The constructor assigns the config before anything
 * reads it, prepares the history store, applies the grid and overlay settings before the printer
 * cards are built, then starts timers and folder monitoring. OnShown finishes layout and starts
 * delayed background work whose results come back through BeginInvoke. Resize and window-message
 * overrides defer confirm dialogs while minimized and suspend panel layout during drags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Printer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shared config; the constructor makes sure Margins is never null, and
        /// NormalizePrinterSizes makes sure Printers is never null.
        /// </summary>
        private readonly AppConfig _cfg;
        private readonly List<OrderInfo> _orders = new List<OrderInfo>();
        /// <summary>
        /// Keyed by folder path ignoring case, so two spellings of one path that differ only in
        /// case find the same order.
        /// </summary>
        private readonly Dictionary<string, OrderInfo> _orderByFolder =
            new Dictionary<string, OrderInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> _busy = new Dictionary<string, bool>();
        /// <summary>
        /// String keys are compared ignoring case, like the other printer-keyed maps in this form.
        /// </summary>
        private readonly Dictionary<string, OrderInfo> _reservedPrinters = new Dictionary<string, OrderInfo>(StringComparer.OrdinalIgnoreCase);
        private string _lastReservationKey = "";
        private FolderMonitor _monitor;
        private bool _scanning;
        private int _scanTotal;
        private int _scanDone;
        private int _scanGen;
        private string _scanRoot;

        // 打印机卡片拖动排序
        private Panel _dragCard;
        private Point _dragDownScreen;
        private bool _dragArmed;
        private bool _dragging;
        private const int DragStartPx = 6;
        private const int PrinterCardHeight = 144;
        private const int MinPrinterCardWidth = 132;
        private const int MaxPrinterCardWidth = 166;
        private const int GridMaxPrinterCardWidth = 220;
        private bool _gridPrinters;
        private bool _hidePhotoOverlay;
        private const string StatusSkipped = "已跳过";
        private int _prioritySeq;
        private bool _layingOutHeader;
        private bool _layingOutPrinters;
        private bool _orderTagWanted;
        private const int StallWarnSeconds = 60;
        /// <summary>
        /// Flags marked volatile are read and written from more than one thread; volatile only
        /// guarantees each read sees the latest write, not atomic check-then-set.
        /// </summary>
        private volatile bool _uiSyncPrinting;
        private System.Windows.Forms.Timer _printerStatusTimer;
        /// <summary>
        /// Paired with _statusQueryStartedAt, which records when the running status query began.
        /// </summary>
        private volatile bool _queryingStatus;
        private DateTime _statusQueryStartedAt;

        private readonly Dictionary<PrinterConfig, Panel> _printerCards = new Dictionary<PrinterConfig, Panel>();
        private readonly HashSet<string> _offline = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, PrinterLiveState> _live = new Dictionary<string, PrinterLiveState>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int[]> _printerProgress = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _ignoreHwError = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _stalledWorkers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _stallLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// volatile covers only the reference: a newly assigned map becomes visible to other
        /// threads at once, but changes made inside an existing map are not covered by it.
        /// </summary>
        private volatile Dictionary<string, bool> _printWorkMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _noSnapSince = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private OrderInfo _selected;
        private Control _selCard;

        private int _photoLoaded;
        private OrderInfo _photoViewOrder;
        private Dictionary<OrderInfo, int> _photoLoadedMap = new Dictionary<OrderInfo, int>();
        private const int PhotoBatchSize = 10;
        private Button _btnLoadMore;
        private Button _btnJumpPrinting;
        private FlowLayoutPanel _pnlPhotoButtons;  // 照片区底部按钮条容器
        private int _jumpTarget = -1;              // -1=无

        private bool _multiSelect;
        private readonly HashSet<PhotoPage> _selectedPhotos = new HashSet<PhotoPage>();
        private Panel _multiBar;

        private bool _paused;
        private bool _stoppedAll;
        private bool _dispatching;
        private bool _reprinting;
        private bool _jumpProcessing;
        private int _labelFailures;
        private readonly List<JumpJob> _jumpQueue = new List<JumpJob>();
        private readonly HashSet<string> _jumpBusy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Dedicated lock object for _jumpGate; the constructor hands JumpGateHolds to PrintEngine
        /// as its JumpGate callback.
        /// </summary>
        private readonly object _jumpGateLock = new object();
        private readonly HashSet<string> _jumpGate = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _gateWaiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<OrderInfo> _resumeOrders = new HashSet<OrderInfo>();
        private readonly Dictionary<OrderInfo, int> _missingTicks = new Dictionary<OrderInfo, int>();
        private int _rrCursor;
        private volatile bool _existChecking;
        private const int PendingSeconds = 30;

        private DateTime _lastDirInfo = DateTime.MinValue;
        private DateTime _lastExistCheck = DateTime.MinValue;
        private readonly Dictionary<OrderInfo, DateTime> _progressSavedAt = new Dictionary<OrderInfo, DateTime>();

        // 订单队列：状态筛选 + 订单号搜索
        private string _statusFilter = "全部";
        private const string FilterAll = "全部";
        private const string SearchPlaceholder = "输入订单号搜索";
        private bool _searchShowingPlaceholder = true;
        private readonly Dictionary<Button, string> _statusButtons = new Dictionary<Button, string>();
        private bool _exitConfirmed;
        private Label _noResultLabel;
        private System.Windows.Forms.Timer _cardReflowTimer;
        private System.Windows.Forms.Timer _layoutMergeTimer;
        private readonly Dictionary<OrderInfo, string> _lastDisplayStatus = new Dictionary<OrderInfo, string>();
        private bool _inRightAligned;
        private bool _layoutPending;
        private int _statusTextWidth;
        private System.Windows.Forms.Timer _statusRefreshTimer;
        /// <summary>
        /// Entries count down per timer tick; MaxArchiveRetry below caps the count at 30.
        /// </summary>
        private readonly Dictionary<OrderInfo, int> _archivePending = new Dictionary<OrderInfo, int>();  // 归档推迟剩余滴答数
        private const int MaxArchiveRetry = 30;
        // ---------- 进度汇报 ----------
        private System.Windows.Forms.Timer _reportSyncTimer;
        private readonly Dictionary<string, string> _reportedFault = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // 打印机 → 已上报过的故障字
        private const int ReportProgressIntervalSec = 15;                                    // 进度快照节流间隔（秒）
        private readonly Dictionary<OrderInfo, ReportSnap> _reportSnap = new Dictionary<OrderInfo, ReportSnap>();
        private readonly HashSet<OrderInfo> _checkedOrders = new HashSet<OrderInfo>();
        private readonly HashSet<string> _deletingFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private System.Windows.Forms.Timer _handleTimer;
        private int _handleBeats;
        private bool _handleWarned;
        private ToolTip _statusTip;

        // 订单批量管理
        private bool _orderBatchMode;
        private bool _bulkRemoving;
        private Button _btnBatchMode;
        private Panel _pnlBatchBar;
        private Label _lblBatchInfo;
        private Button _btnBatchAll;
        private Button _btnBatchInvert;
        private Button _btnBatchDelete;
        private Button _btnBatchExit;

        private bool _wasMinimized;
        private FormWindowState _lastNonMinimized = FormWindowState.Maximized;
        private Form _activeConfirm;
        private bool _confirmDeferred;
        private readonly Queue<string[]> _pendingAlerts = new Queue<string[]>();

        /// <summary>
        /// Windows sends these when a window enters and leaves its modal move/resize loop; WndProc
        /// uses them to bracket SuspendHeavyLayout.
        /// </summary>
        private const int WM_ENTERSIZEMOVE = 0x0231;
        private const int WM_EXITSIZEMOVE = 0x0232;
        private bool _heavyLayoutSuspended;

        private Thread _uiWatchdog;
        /// <summary>
        /// Set to stop the thread started by StartUiWatchdog; volatile because that thread polls
        /// it.
        /// </summary>
        private volatile bool _watchdogStop;
        private long _uiPulseTicks;

        /// <summary>
        /// The default splitter position of 396 leaves the queue side just above MinQueueWidth
        /// (392).
        /// </summary>
        private const int DefaultSplitterDistance = 396;
        private const int MinQueueWidth = 392;   // 订单列表区最窄
        private const int MinRightWidth = 260;   // 右侧最窄
        private bool _splitterReady;

        private const string NoReprintText = "未重打过";

        // 自动 / 手动派送
        private readonly Dictionary<string, int> _syncGen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private volatile bool _autoRunning;
        private int _autoDone;
        private int _autoFailed;
        /// <summary>
        /// Worker threads per printer name; guarded by _autoLock.
        /// </summary>
        private readonly Dictionary<string, Thread> _autoWorkers = new Dictionary<string, Thread>(StringComparer.OrdinalIgnoreCase);
        private readonly object _autoLock = new object();
        /// <summary>
        /// Created non-signaled; a ManualResetEvent stays signaled after Set until Reset is called,
        /// so every waiter passes until then.
        /// </summary>
        private readonly ManualResetEvent _autoWake = new ManualResetEvent(false);
        private volatile bool _manualRunning;
        private volatile bool _manualCancelled;
        private bool _manualDialogOpen;
        private bool _manualQueueBusy;
        /// <summary>
        /// First-in first-out queue of printers waiting for a manual dispatch turn.
        /// </summary>
        private readonly Queue<PrinterConfig> _manualWaitQueue = new Queue<PrinterConfig>();
        private readonly HashSet<string> _manualOffered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<OrderInfo> _manualResumeQueue = new List<OrderInfo>();
        private readonly HashSet<string> _manualResumePrinters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private System.ComponentModel.IContainer components;
        private Panel topBar;
        private Label lblStatus;
        private Label lblVersion;
        private Button btnConfig;
        private Button btnMargin;
        private Button btnStorage;
        private Button btnLabel;
        private Button btnHistory;
        private Button btnReport;
        private Button btnPause;
        private Button btnStopAll;
        private Button btnExit;
        private Panel topSep;
        private Button btnAccount;
        private Panel lockBanner;
        private Label lblLock;
        private Panel printerStrip;
        private Label lblPrinterTitle;
        private Label lblPrinterHint;
        private PrinterCardPanel flpPrinters;
        private CheckBox chkTestMode;
        private CheckBox chkPrinterGrid;
        private SplitContainer split;
        private Panel grpDir;
        private Label lblDirTitle;
        private TextBox txtDir;
        private Button btnSelectDir;
        private Button btnManualPrint;
        private Button btnPrintAll;
        private Label lblDirInfo;
        private Panel grpQueue;
        private Panel pnlQueueHeader;
        private Label lblQueueTitle;
        private Label lblQueueCount;
        private Panel pnlQueueTop;
        private Panel pnlStatusFilter;
        private TextBox txtSearch;
        private Button btnRefresh;
        private OrderListPanel flpOrders;
        private Button btnLog;
        private Panel orderHeader;
        private Label lblOrderDot;
        private TextBox lblOrderId;
        private Label lblOrderTag;
        private Label lblOrderStatus;
        private Panel pbOrderProgress;
        private Panel barOrderFill;
        private Label lblOrderProgress;
        private Button btnRestore;
        private Button btnPhotoPrint;
        private Button btnDel;
        private Button btnReprintFailed;
        private Button btnMultiSelect;
        private Button btnChangePrinter;
        private CheckBox chkHideOverlay;
        private Panel photoArea;
        private Label lblPhotoHint;
        private PhotoGridPanel flpPhotos;

        // ---------- 按相纸切分：一张相纸可容纳多张照片 ----------

        private static List<SheetUnit> BuildSheetUnits(OrderInfo o)
        {
            // Groups pages in their original order into runs of ppSheet; numbers start at 1.
            // Example: 5 pages at 2 per sheet gives {1,2}, {3,4}, {5}, and the last sheet is
            // partly filled. A null order or null page list gives an empty list.
            var units = new List<SheetUnit>();
            if (o == null || o.Pages == null)
                return units;
            int ppSheet = SizeProfiles.GetPhotosPerSheet(o.Size);
            // Clamping to 1 keeps the loop step positive; a zero step would never advance i.
            if (ppSheet < 1) ppSheet = 1;
            // Every unit, including a partly filled last one, gets the same Multi flag.
            bool multi = ppSheet > 1;
            for (int i = 0; i < o.Pages.Count; i += ppSheet)
            {
                var unit = new SheetUnit { No = units.Count + 1, Multi = multi };
                int end = Math.Min(i + ppSheet, o.Pages.Count);
                for (int k = i; k < end; k++)
                    unit.Photos.Add(o.Pages[k]);
                units.Add(unit);
            }
            return units;
        }

        /// <summary>
        /// Ceiling division matching the number of units BuildSheetUnits makes: 5 pages at 2 per
        /// sheet gives (5 + 1) / 2 = 3, and 0 pages gives 0.
        /// </summary>
        private static int SheetTotal(OrderInfo o)
        {
            if (o == null || o.Pages == null)
                return 0;
            int ppSheet = SizeProfiles.GetPhotosPerSheet(o.Size);
            if (ppSheet < 1) ppSheet = 1;
            return (o.Pages.Count + ppSheet - 1) / ppSheet;
        }

        /// <summary>
        /// Single-photo sizes count pages straight from their status strings; multi-photo sizes
        /// count per sheet using each unit's AllSettled, AnySkipped and AnyFailed flags, so one
        /// sheet can appear in done, skipped and failed at once.
        /// </summary>
        private static void CountSheets(OrderInfo o, out int total, out int done, out int failed, out int skipped)
        {
            total = done = failed = skipped = 0;
            if (o == null || o.Pages == null)
                return;
            int ppSheet = SizeProfiles.GetPhotosPerSheet(o.Size);
            // Using <= 1 sends zero or negative values down the per-page path, consistent with the
            // clamp to 1 in the other sheet helpers.
            if (ppSheet <= 1)
            {
                total = o.Pages.Count;
                skipped = o.Pages.Count(p => p.Status == StatusSkipped);
                // Skipped pages also count as done. Example: 10 pages with 7 printed, 2 skipped
                // and 1 failed gives total 10, done 9, failed 1, skipped 2.
                done = o.Pages.Count(p => p.Status == "打印完成") + skipped;
                failed = o.Pages.Count(p => p.Status == "打印失败");
                return;
            }
            foreach (var u in BuildSheetUnits(o))
            {
                total++;
                if (u.AllSettled) done++;
                if (u.AnySkipped) skipped++;
                if (u.AnyFailed) failed++;
            }
        }

        private static string SheetUnitName(OrderInfo o)
        {
            // Counting word for status text: single-photo sizes count pages, multi-photo sizes
            // count sheets of paper.
            return SizeProfiles.GetPhotosPerSheet(o.Size) <= 1 ? "张" : "张相纸";
        }

        // 相纸宽高比；取不到尺寸时返回 0
        private static double SheetAspect(string orderSize)
        {
            int w, h;
            if (!SizeProfiles.TryGetPaperMillimeters(SizeProfiles.GetPaperKey(orderSize), out w, out h) || w <= 0 || h <= 0)
                return 0d;
            // Width over height in millimetres; an 89 × 127 mm paper gives about 0.70.
            return (double)w / h;
        }

        private static int SheetPreviewHeight(string orderSize, int width)
        {
            // The 0.01 threshold catches the 0 returned when the paper size is unknown, which
            // falls back to a fixed 116 px.
            double aspect = SheetAspect(orderSize);
            if (aspect <= 0.01)
                return 116;
            // Height follows the paper shape with a 60 px floor. Example: width 116 on 89 × 127
            // paper gives 116 / 0.7008 ≈ 165.5, rounded to 166.
            return Math.Max(60, (int)Math.Round(width / aspect));
        }

        /// <summary>
        /// Converts millimetre margins into fractions of the paper so the preview can scale them to
        /// any box size: left and right are divided by paper width, top, bottom and gap by paper
        /// height. Example: LeftMm 3 on 89 mm paper gives about 0.034.
        /// </summary>
        private void ApplySheetMargins(SheetPreviewBox box, string orderSize)
        {
            int w, h;
            if (!SizeProfiles.TryGetPaperMillimeters(SizeProfiles.GetPaperKey(orderSize), out w, out h) || w <= 0 || h <= 0)
            {
                // Unknown paper sizes fall back to 89 × 127 mm so the divisions below still
                // produce sensible fractions.
                w = 89;
                h = 127;
            }
            // A fresh MarginSettings stands in if Margins has been set to null since the
            // constructor.
            MarginSettings m = _cfg.Margins ?? new MarginSettings();
            box.PadLeft = (float)(m.LeftMm / w);
            box.PadRight = (float)(m.RightMm / w);
            box.PadTop = (float)(m.TopMm / h);
            box.PadBottom = (float)(m.BottomMm / h);
            box.PadGap = (float)(m.GapMm / h);
        }

        /// <summary>
        /// Queues a thumbnail request only for pages that have none yet. The callback ignores the
        /// bitmap and error arguments and only asks the box to repaint on the UI thread. It does
        /// nothing if the form or box has been disposed by the time the callback arrives.
        /// </summary>
        private void RequestSheetThumbnails(SheetPreviewBox box, List<PhotoPage> photos, bool landscape)
        {
            if (photos == null)
                return;
            foreach (var p in photos)
            {
                if (p == null || p.Thumbnail != null)
                    continue;
                ThumbnailService.Enqueue(p, landscape, (page, bmp, err) =>
                {
                    PostOnUi(() =>
                    {
                        if (IsDisposed || box.IsDisposed)
                            return;
                        box.Invalidate();
                    });
                });
            }
        }

        public MainForm(AppConfig cfg)
        {
            InitializeComponent();
            // Shade.Host is pointed at this form right after the designer controls exist.
            Shade.Host = this;
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();

            // _cfg must be set before NormalizePrinterSizes and the rest of the constructor read
            // it.
            _cfg = cfg;
            if (_cfg.Margins == null)
                _cfg.Margins = new MarginSettings();
            // KeepDays is assigned before Configure runs. Configure's warnings and migration
            // counts are then logged, with no dialog shown.
            PrintHistoryStore.KeepDays = _cfg.HistoryKeepDays;
            PrintHistoryStore.Configure(_cfg.HistoryFolder);
            if (!string.IsNullOrEmpty(PrintHistoryStore.LastConfigureWarning))
                PrintEngine.LogLine("历史记录：" + PrintHistoryStore.LastConfigureWarning);
            if (PrintHistoryStore.LastMigratedRecords > 0)
                PrintEngine.LogLine("历史记录已从老的单文件拆成按天文件：共 " + PrintHistoryStore.LastMigratedRecords + " 条 / "
                                    + PrintHistoryStore.LastMigratedDays + " 天（老文件改名 .bak 留底）");
            NormalizePrinterSizes();
            _statusTip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 300, ReshowDelay = 200 };
            _statusTip.SetToolTip(btnPhotoPrint,
                "打印当前订单：先弹窗确认（可选打印机、可填备注），点「确认」才派送。\r\n备注会打印在该订单的分拣标签上（可留空）；点「取消」不打印。");
            _statusTip.SetToolTip(lblOrderId, "订单号可以用鼠标拖选，双击选中一段，Ctrl+A 全选、Ctrl+C 复制。");
            txtDir.Text = cfg.ListeningFolder;
            // Called here, on the thread that builds the form.
            PrintEngine.CaptureUiThread();
            try
            {
                // The exe's last write time is logged as the build time. Any failure is swallowed
                // so logging cannot stop startup.
                string exe = Assembly.GetExecutingAssembly().Location;
                PrintEngine.LogLine("程序启动，构建时间 " + File.GetLastWriteTime(exe).ToString("yyyy-MM-dd HH:mm:ss") + "，exe=" + exe);
            }
            catch { }
            PrintEngine.JumpGate = JumpGateHolds;
            SetAutoPrintButton(false);
            SetManualButton(false);

            // The grid choice is applied before BuildPrinterCards so the cards are built in the
            // saved layout.
            _gridPrinters = cfg.PrinterGridLayout;
            chkPrinterGrid.Checked = _gridPrinters;
            ApplyPrinterGridLook();
            if (_statusTip != null)
                _statusTip.SetToolTip(chkPrinterGrid,
                    "勾选：打印机卡片按窗口宽度分多排（机器十几台时不用左右拖，一眼看全缺纸 / 卡住状态）；\r\n"
                    + "不勾：保持一行 + 下方横向滚动条（最省高度）。\r\n选择会写进 config.xml，下次打开直接生效。");

            _hidePhotoOverlay = cfg.HidePhotoOverlay;
            // Assigned on the type, so it applies to every OverlayPictureBox rather than one
            // control.
            OverlayPictureBox.HideOverlay = _hidePhotoOverlay;
            chkHideOverlay.Checked = _hidePhotoOverlay;
            ApplyHideOverlayLook();
            if (_statusTip != null)
                _statusTip.SetToolTip(chkHideOverlay,
                    "勾选：照片上的「已打印 / 正在打印 / 照片异常 / 打印失败 / 已跳过」蒙层不再显示，照片完整可见（挑片、核对偏色时用）。\r\n"
                    + "状态不会丢：卡片底色、右侧状态文字、进度条照旧。\r\n选择写进 config.xml，下次打开保持。");

            BuildPrinterCards();

            BuildStatusFilterButtons();
            SetupQueueSearch();
            SetupOrderBatchUi();

            // Size changes schedule a timed reflow instead of laying out the order cards on every
            // change.
            flpOrders.ClientSizeChanged += delegate { ScheduleReflowOrderCards(); };
            // 拖动分隔条时暂停大量重排
            split.SplitterMoving += delegate { SuspendHeavyLayout(true); };
            // SplitterMoving fires repeatedly during a drag; the _heavyLayoutSuspended guard turns
            // the repeat calls into no-ops, and one resume follows on SplitterMoved.
            split.SplitterMoved += delegate { SuspendHeavyLayout(false); };
            StartStatusRefreshTimer();
            StartPrinterStatusPolling();
            StartHandleTelemetry();
            PrintEngine.LogLine("运行环境：" + (Environment.Is64BitProcess ? "64 位" : "32 位") + " 进程，"
                                + Environment.OSVersion.VersionString + "，" + ProcessHandles.Text());
            // Monitoring starts only after the filter buttons, search box and timers are set up.
            StartMonitoring();
            RefreshLabelButton();
            InitReport();
            InitAlerts();
            RefreshAccountButton();
            RefreshLockBanner();
        }


        /// <summary>
        /// A null printer list becomes an empty list without saving. Each non-null printer's
        /// SupportedSize is normalized; the ordinal comparison treats a null size as empty, so null
        /// normalized to "" is not a change. The config is saved once, and only if some size
        /// changed.
        /// </summary>
        private void NormalizePrinterSizes()
        {
            if (_cfg.Printers == null)
            {
                _cfg.Printers = new List<PrinterConfig>();
                return;
            }
            bool dirty = false;
            foreach (var p in _cfg.Printers)
            {
                if (p == null)
                    continue;
                string normalized = SizeProfiles.NormalizePrinterSize(p.SupportedSize);
                if (!string.Equals(normalized, p.SupportedSize ?? "", StringComparison.Ordinal))
                {
                    p.SupportedSize = normalized;
                    dirty = true;
                }
            }
            if (dirty)
                AppConfig.Save(_cfg);
        }

        /// <summary>
        /// Runs after the form is first displayed. It finishes the layout and starts the pollers,
        /// queues the background jobs, and ends with ScanExisting.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            RestoreSplitter();
            LayoutRightAligned();
            RefreshAccountButton();
            RefreshLockBanner();
            LayoutQueueSearch();

            RefreshChangePrinterButton();
            QueryPrinterStatus();
            StartUiWatchdog();
            PrinterDiscovery.StartWmiStatusPoller();

            CheckForUpdates();
            StartPresence();

            // 后台清理订单状态记录
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Delay pruning by 8 s so startup work runs first. The background thread skips
                    // pruning when no listening folder is set or the folder is missing.
                    Thread.Sleep(8000);
                    if (string.IsNullOrEmpty(_cfg.ListeningFolder) || !Directory.Exists(_cfg.ListeningFolder))
                        return;
                    OrderStateStore.Prune(_cfg.ListeningFolder);
                }
                catch (Exception ex) { PrintEngine.LogLine("清理订单状态记录失败：" + ex.Message); }
            });

            // 顺手收尾上次异常退出没写完的历史记录
            try { PrintHistoryStore.CloseAbandoned(); }
            catch (Exception ex) { PrintEngine.LogLine("收尾打印历史记录失败：" + ex.Message); }

            // 残留作业检查放后台做，避免 UI 线程卡住
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string detail;
                    // Waits 2.5 s, then counts leftover jobs off the UI thread; only a positive
                    // count goes on to show a dialog.
                    Thread.Sleep(2500);
                    int orphans = PrintEngine.CountOrphanJobs(out detail);
                    if (orphans <= 0)
                        return;
                    // BeginInvoke throws when the form has no window handle, so a disposed or
                    // handle-less form is skipped.
                    if (this.IsDisposed || !this.IsHandleCreated)
                        return;
                    // Posts the prompt to the UI thread; the pool thread does not wait for the
                    // answer.
                    this.BeginInvoke((Action)delegate { OfferClearOrphanJobs(orphans, detail); });
                }
                catch { }
            });

            ScanExisting();
        }

        // 询问是否取消上次异常退出时留下的打印作业
        private void OfferClearOrphanJobs(int n, string detail)
        {
            // Restores the window first so the prompt is not stuck behind a minimized form. Any
            // answer other than Yes keeps the jobs. After cancelling, the status line reports the
            // count and the printer cards are refreshed. Exceptions are logged, not shown.
            try
            {
                string msg = "Windows 打印队列里还有 " + n + " 个【上次异常退出时没打完的作业】：\r\n\r\n"
                             + (string.IsNullOrEmpty(detail) ? "" : detail + "\r\n\r\n")
                             + "这些作业是上一个进程留下的，Windows 打印后台会继续把它们打完（软件已经关了却还在出纸，就是这个原因），同时也会挡住新的派单。\r\n\r\n"
                             + "点「是」= 立即取消这些残留作业（推荐）\r\n点「否」= 保留，让它们自己打完";
                RestoreForDialog();
                if (UiMsg.Show(this, msg, "发现残留打印作业", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                    return;
                int cancelled = PrintEngine.CancelOrphanJobs();
                lblStatus.Text = cancelled > 0
                    ? "已取消 " + cancelled + " 个上次遗留的打印作业，现在可以正常派单了。"
                    : "没有取到可取消的作业（可能已经打完）。";
                RefreshPrinterCards();
            }
            catch (Exception ex) { PrintEngine.LogLine("清理残留作业失败：" + ex.Message); }
        }

        // 记录上一个非最小化的状态（Maximized / Normal），最小化→恢复时还原。
        protected override void OnResize(EventArgs e)
        {
            // Skipped until the handle exists and while disposed, since resize can fire during
            // construction and teardown.
            base.OnResize(e);
            if (!IsHandleCreated || IsDisposed) return;
            if (WindowState == FormWindowState.Minimized)
            {
                // On minimize, any open confirm dialog is closed so it can be asked again after
                // restore.
                _wasMinimized = true;
                DeferActiveConfirm();
            }
            else
            {
                // The else branch never sees Minimized, so _lastNonMinimized only ever holds
                // Normal or Maximized.
                _lastNonMinimized = WindowState;
                // The restore work runs only on the transition out of minimized. It is posted with
                // BeginInvoke so it runs after this resize finishes.
                if (_wasMinimized)
                {
                    _wasMinimized = false;
                    RefreshPrinterCards();
                    if (_pendingAlerts.Count > 0)
                        BeginInvoke((Action)FlushPendingAlerts);
                    // The manual queue resumes only if a manual run is still active and has not
                    // been cancelled.
                    if (_manualRunning && !_manualCancelled)
                        BeginInvoke((Action)ProcessManualQueue);
                }
            }
        }

        // 最小化时待确认的派送确认框先关掉，还原后重新询问
        private void DeferActiveConfirm()
        {
            // Copied to a local so the checks and the close act on the same form.
            var f = _activeConfirm;
            if (f == null || f.IsDisposed)
                return;
            // Setting DialogResult on a form shown modally closes it. The flag records that this
            // Cancel is a deferral, not the user's choice, so the dialog can be asked again.
            _confirmDeferred = true;
            try { f.DialogResult = DialogResult.Cancel; } catch { }
            PrintEngine.LogLine("窗口被最小化：待确认的派送确认框已暂存，还原后会重新询问（不派单、不改订单状态）。");
        }

        // 拖动窗口边框时暂停大量重排，拖动结束后一次性恢复
        protected override void WndProc(ref Message m)
        {
            // Suspension starts before base processing so layout is held for the whole move or
            // resize loop.
            if (m.Msg == WM_ENTERSIZEMOVE) SuspendHeavyLayout(true);
            else if (m.Msg == WM_EXITSIZEMOVE) SuspendHeavyLayout(false);
            base.WndProc(ref m);
        }

        /// <summary>
        /// The flag keeps SuspendLayout and ResumeLayout balanced. WinForms nests these calls by
        /// count, so a second unpaired suspend would leave layout held after one resume. The method
        /// does nothing while either panel is missing or disposed.
        /// </summary>
        private void SuspendHeavyLayout(bool suspend)
        {
            if (flpPhotos == null || flpPhotos.IsDisposed || flpOrders == null || flpOrders.IsDisposed) return;
            if (suspend)
            {
                if (_heavyLayoutSuspended) return;
                _heavyLayoutSuspended = true;
                flpPhotos.SuspendLayout();
                flpOrders.SuspendLayout();
            }
            else
            {
                if (!_heavyLayoutSuspended) return;
                _heavyLayoutSuspended = false;
                // ResumeLayout(true) runs the layout held back during the drag; Invalidate then
                // repaints both panels once.
                flpPhotos.ResumeLayout(true);
                flpOrders.ResumeLayout(true);
                flpPhotos.Invalidate();
                flpOrders.Invalidate();
            }
        }

        // 弹窗前把窗口还原到最后一次非最小化状态并置前
        private void RestoreForDialog()
        {
            // Does nothing without a live handle.
            if (!IsHandleCreated || IsDisposed) return;
            // A call from another thread is marshalled with a blocking Invoke; exceptions there
            // are swallowed so a closing form does not throw back to the caller.
            if (InvokeRequired) { try { Invoke((Action)RestoreForDialog); } catch (Exception) { } return; }
            // A visible window that is not minimized is left as it is.
            if (WindowState == FormWindowState.Minimized || !Visible)
            {
                if (!Visible) Show();
                // Falls back to Maximized if the saved state is somehow Minimized; Activate then
                // brings the window to the front for the dialog.
                WindowState = (_lastNonMinimized == FormWindowState.Minimized)
                    ? FormWindowState.Maximized : _lastNonMinimized;
                Activate();
            }
        }
    }
}
