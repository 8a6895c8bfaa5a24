/*
 * Defines the settings tree that is serialized to and from config.xml, with AppConfig as the root
 * and one nested object each for printers, offline handling, monitoring, automatic pickup,
 * reporting, margins and alerts. Load and Save share one path under
 * PrintHistoryStore.DefaultFolder, and neither throws to its caller. A missing or unreadable file
 * yields a fresh default object. ResolveArchiveRoot and ResolveOriginalBackupRoot fall back to a
 * subfolder of ListeningFolder when no explicit folder is set, and they pass both settings through
 * NormalizeRoot so that trailing separators do not double up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Printer
{
    // 配置文件结构（与原版 config.xml 等价）
    [XmlRoot("config")]
    public class AppConfig
    {
        /// <summary>
        /// XmlSerializer builds AppConfig through its parameterless constructor, so these
        /// initializers become the values of any element that is absent from the file, and every
        /// nested settings object starts non-null.
        /// </summary>
        public string LocalPath = @"C:\PrintService";
        public string MachineName = Environment.MachineName;
        public int PollIntervalMs = 2000;
        public bool ResumeCountDefault = false;
        public int RecentOrderKeep = 500;
        public List<PrinterConfig> Printers = new List<PrinterConfig>();
        public OfflineSettings Offline = new OfflineSettings();
        public MonitorSettings Monitor = new MonitorSettings();
        public AutoPrintSettings AutoPrint = new AutoPrintSettings();
        public ReportSettings Report = new ReportSettings();
        public string ListeningFolder;                 // 监听目录（订单文件夹所在）
        public bool FolderGroupedBySize;               // true：监听目录\尺寸\订单；false：监听目录\尺寸=订单
        public string ArchiveFolder;                   // 留空 = 监听目录\Archive
        public string OriginalBackupFolder;            // 留空 = 监听目录\_原图备份
        public string HistoryFolder;                   // 留空 = PrintHistoryStore.DefaultFolder
        public int HistoryKeepDays = 730;
        public int SplitterDistance;
        public bool PrinterGridLayout;
        public bool HidePhotoOverlay;
        public bool PrintOrderLabel = true;            // 每个订单先打印一张分拣标签
        public bool LabelRequired;                     // 标签打不出来时订单不打照片
        public string LabelPrinterName = "";
        public int LabelWidthMm = 60;
        public int LabelHeightMm = 40;
        public MarginSettings Margins = new MarginSettings();
        public AlertSettings Alerts = new AlertSettings();
        /// <summary>
        /// Null means no account is held; Save writes this only when Remember is true.
        /// </summary>
        public AccountInfo Account;
        public string ApiBaseUrl = "http://127.0.0.1:8790";
        public string ApiKey = "";

        /// <summary>
        /// The file sits in the default history folder, not under LocalPath or HistoryFolder, so
        /// changing those settings never moves the configuration itself.
        /// </summary>
        static string ConfigPath { get { return Path.Combine(PrintHistoryStore.DefaultFolder, "config.xml"); } }

        /// <summary>读取 config.xml；文件不存在或读不出来时返回默认配置。</summary>
        public static AppConfig Load()
        {
            // Any exception (missing file, locked file, malformed XML) is swallowed and replaced
            // by defaults, so the next Save overwrites an unreadable file with those defaults.
            try
            {
                // The null-coalescing fallback covers a deserializer that returns null, so callers
                // never receive null.
                using (var fs = File.OpenRead(ConfigPath))
                    return (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(fs) ?? new AppConfig();
            }
            catch { return new AppConfig(); }
        }

        /// <summary>写入 config.xml（先写临时文件再替换）；失败只记日志，不抛出。</summary>
        public static void Save(AppConfig cfg)
        {
            // A null argument is ignored silently rather than writing an empty file.
            if (cfg == null) return;
            // 没勾「记住登录」的账号只留在内存里：存一份不带账号的浅拷贝。
            if (cfg.Account != null && !cfg.Account.Remember) { cfg = (AppConfig)cfg.MemberwiseClone(); cfg.Account = null; }
            // cfg may now be the shallow clone. It shares Printers and every nested settings
            // object with the live configuration, and only its Account reference is null, so the
            // login held in memory is left untouched.
            try
            {
                Directory.CreateDirectory(PrintHistoryStore.DefaultFolder);
                // The content is written to a .tmp sibling first, so a serialization failure
                // leaves the existing config.xml intact.
                string tmp = ConfigPath + ".tmp";
                using (var fs = File.Create(tmp))
                    new XmlSerializer(typeof(AppConfig)).Serialize(fs, cfg);
                // File.Move refuses an existing destination, hence the delete first; between these
                // two calls no config.xml exists, and a concurrent Load would return defaults.
                if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
                File.Move(tmp, ConfigPath);
            }
            catch (Exception ex) { PrintEngine.LogLine("配置保存失败：" + ex.Message); }
        }

        /// <summary>目录文本规范化：空白返回 null，去掉首尾空白和多余的结尾分隔符；不会改成绝对路径。</summary>
        public static string NormalizeRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            string p = path.Trim();
            // For " E:\Orders\\ " this gives p = "E:\Orders\\" and t = "E:\Orders", which is
            // returned. For "D:\" t becomes "D:", so the next line keeps the original text.
            string t = p.TrimEnd('\\', '/');
            if (t.Length == 0 || t.EndsWith(":")) return p;   // 根目录（/、D:\）保持原样
            return t;
        }

        /// <summary>
        /// An explicit ArchiveFolder wins; otherwise the result is ListeningFolder\Archive, or null
        /// when neither is set, so callers must handle null.
        /// </summary>
        public string ResolveArchiveRoot() { return ResolveUnderListening(ArchiveFolder, "Archive"); }

        /// <summary>
        /// Same rule as the archive root, with "_原图备份" as the subfolder under the listening folder.
        /// </summary>
        public string ResolveOriginalBackupRoot() { return ResolveUnderListening(OriginalBackupFolder, "_原图备份"); }

        /// <summary>
        /// Because set is normalized first, a whitespace-only setting counts as unset. Example:
        /// ArchiveFolder "" and ListeningFolder "E:\Orders\" produce "E:\Orders\Archive".
        /// </summary>
        string ResolveUnderListening(string set, string sub)
        {
            string p = NormalizeRoot(set);
            if (p != null) return p;
            string root = NormalizeRoot(ListeningFolder);
            return root == null ? null : Path.Combine(root, sub);
        }
    }

    /// <summary>
    /// One element of AppConfig.Printers, serialized as a child element of the printer list.
    /// </summary>
    public class PrinterConfig
    {
        public string Name = "";
        public string Alias = "";
        public string SupportedSize = "";
        public bool Enabled = true;
    }

    /// <summary>
    /// All values are millimetres with no range check here.
    /// </summary>
    public class MarginSettings
    {
        public double LeftMm = 3;
        public double TopMm = 3;
        public double RightMm = 3;
        public double BottomMm = 3;
        public double GapMm = 3;

        /// <summary>
        /// MemberwiseClone gives a fully independent copy because every field is a double.
        /// </summary>
        public MarginSettings Clone() { return (MarginSettings)MemberwiseClone(); }

        public override string ToString()
        {
            // The defaults print as "左3 上3 右3 下3 间距3mm". Doubles are formatted with the current
            // culture, so the decimal separator can differ between machines.
            return "左" + LeftMm + " 上" + TopMm + " 右" + RightMm + " 下" + BottomMm + " 间距" + GapMm + "mm";
        }
    }

    public class AlertSettings
    {
        public bool VoiceEnabled = true;
        public bool PopupEnabled = true;
    }

    /// <summary>
    /// RegisterTime is nullable and stays null when absent from the XML, while LoginTime defaults
    /// to DateTime.MinValue.
    /// </summary>
    public class AccountInfo
    {
        public string Phone;
        public string NickName;
        public bool IsFree;
        public bool IsEnabled;
        public bool LoggedIn;
        public bool Remember;
        public DateTime? RegisterTime;
        public DateTime LoginTime;
    }

    public class PrinterMap
    {
        // 槽 -> 打印机名；Ext 与 White 槽自动联动
        public string Printer1 = "";
        public string Printer2 = "";
        public string Printer3 = "";
        public string Printer4 = "";
        public string Printer5 = "";
        public string Printer6 = "";
        public string Printer7 = "";
        public string Printer8 = "";
        public int Tray = 1;
        public int Duplex = 1;          // 0 单面 1 双面长边 2 双面短边
        public int MaxPrintRetries = 4; // 单页最多重试次数（原版写死 4，此处可配）
        public int RenderScale = 3;     // 渲染放大倍数 1/2/4 倍（越大线条越细腻也越耗时）
        public int PaperMode = 2;       // 纸型处理模式 0 自动检测裁剪 1 统一铺满裁剪 2 统一标准尺寸 3 原比例铺满裁增熔断 4 无边框铺满裁剪 5 A4排版拼页
        // 判定尺寸(cm)，与原版 460/520/540/600/680 一致
        public double Size10cmW = 4.00; public double Size10cmH = 6.00;
        public double Size12cmW = 4.50; public double Size12cmH = 6.50;
        public double Size13cmW = 5.00; public double Size13cmH = 6.50;
        public double Size15cmW = 5.25; public double Size15cmH = 6.50;
        public double Size17cmW = 5.25; public double Size17cmH = 8.00;
        public int Tolerance = 4;       // 尺寸匹配容差 mm（PDF boost modified layout tolerance 0.1 英寸）
        // 偏差记录阈值(mm) —— 沿用现场实测的三套口径，不与 Tolerance 混用
        public int DeviationWarnMm = 3;                     // 与“标准标刻尺寸”偏差 ≥3mm 记录，同时用于标刻规格筛选
        public int DeviationCalibMm = 2;                    // 与“客户端自定义校准尺寸”偏差 >2mm 记录
        public string DeviationWarnText = "±3mm";           // 偏差类报告统一写这条话术，网页照搬不再拼接
        public string DeviationCalibText = ">2mm";          // 与上同，这两个都不再是“注入PDF的关键词”而只是报告文字
        public int CalibLogPreviewMax = 5;                  // 自定义校准值一条报告最多列出前几个订单详情，超出只写总数
    }

    /// <summary>
    /// The hour and minute values are stored as given, with no check against 0–23 or 0–59.
    /// </summary>
    public class OfflineSettings
    {
        public double MinPdfSizeMb = 5;
        public int OfflineRetryMinutes = 10;
        public int OfflineMaxRetries = 10;
        public int FinalFallbackHour = 8;
        public int FinalFallbackMin = 0;
    }

    public class MonitorSettings
    {
        /// <summary>
        /// Like the other time-of-day fields, these are plain integers validated nowhere in this
        /// class.
        /// </summary>
        public int Hour = 22;
        public int Min = 0;
        public int Sec = 0;
        public bool Enabled = true;
    }

    // 自动拾取打印的开关与定时（原版 Config 结构只枚举八槽，此节为 v2.1 新增）
    public class AutoPrintSettings
    {
        public bool AutoPrint = true;          // 实时夜巡守护（已取消夜间开关，保留字段向下兼容旧配置文件）
        public bool MidnightRequeue = false;   // 24:00待机重新入队开关（手动操作性质，默认关闭）
        public int Hour = 22;                  // 拾取时刻（新口径）
        public int Min = 0;
        public int Sec = 1;
        public bool CompleteMode = true;       // 完整打印模式
    }

    // 报告上报（中心服务器化）
    public class ReportSettings
    {
        public bool Enabled = false;            // 客户端：启用上报
        public bool HostEnabled = false;        // 本机是主机：同时启动主机看板服务
        public string HostUrl = "";             // 主机地址，如 http://192.168.1.50:8080
        public int Port = 8080;                 // 主机看板端口
        /// <summary>
        /// This default is captured when the object is constructed; a value in the file overrides
        /// it, and PrintReporter.Configure falls back to the real machine name again if it is
        /// blank.
        /// </summary>
        public string MachineName = Environment.MachineName; // 本机在报告里显示的名字
        public int RetainDays = 90;             // 记录保留天数
        public string Folder;                   // 记录目录；留空 = 默认位置
    }
}
