using System;
using System.Xml.Serialization;

namespace Printer
{
    // 配置文件结构（与原版 config.xml 等价）
    [XmlRoot("config")]
    public class AppConfig
    {
        public string LocalPath = @"C:\PrintService";
        public string MachineName = Environment.MachineName;
        public int PollIntervalMs = 2000;
        public bool ResumeCountDefault = false;
        public int RecentOrderKeep = 500;
        public PrinterMap Printers = new PrinterMap();
        public OfflineSettings Offline = new OfflineSettings();
        public MonitorSettings Monitor = new MonitorSettings();
        public AutoPrintSettings AutoPrint = new AutoPrintSettings();
        public ReportSettings Report = new ReportSettings();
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
        public bool CompleteMode = true;       // 修正：完整打印模式
    }

    // 报告上报（方案 F · 中心服务器化）
    public class ReportSettings
    {
        public bool Enabled = false;            // 客户端：启用上报
        public bool HostEnabled = false;        // 本机是主机：同时启动主机看板服务
        public string HostUrl = "";             // 主机地址，如 http://192.168.1.50:8080
        public int Port = 8080;                 // 主机看板端口
        public string MachineName = Environment.MachineName; // 本机在报告里显示的名字
    }
}
