/*
 * Defines the stored shape of a print report and its XML archive: ReportRecord holds one report's
 * fields, and ReportStoreFile wraps the list of records under a "Reports" root element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Printer
{
    /// <summary>一次上报记录（同一次打印的多次上报按 Id 合并）</summary>
    public class ReportRecord
    {
        public string Id { get; set; }                     // 客户端分配的 UUID，同打印会话的多次上报共用它
        public DateTime RecvTime { get; set; }             // 本机收到时间
        public DateTime UpdatedTime { get; set; }          // 最近一次收到这条的时间
        public string Event { get; set; }                  // start / batchDone / failed / userTimeout / orientation / done
        public string OrderId { get; set; }
        public string Size { get; set; }
        public bool Laminate { get; set; }
        public string MachineName { get; set; }
        public string PrinterName { get; set; }
        public string PrinterAlias { get; set; }
        public string Status { get; set; }                 // Printing / Paused / Completed / CompletedWithError / Failed
        public int TotalPages { get; set; }
        public int PrintedPages { get; set; }
        public int FailedPages { get; set; }
        public string Problem { get; set; }
        public string Remark { get; set; }                 // 客户备注
        public DateTime ClientTime { get; set; }           // 客户端自己记的时间
        public string Trail { get; set; }                  // 本机追加的中转路 + 时间链

        /// <summary>摘要列里那行说明文字</summary>
        [XmlIgnore]
        public string Detail
        {
            // Builds the summary from the parts that are set, joined by "；". Example: TotalPages
            // 20, PrintedPages 18, FailedPages 2 and Laminate true give "共 20 张；成功 18；失败 2；塑封". A
            // record with nothing set gives an empty string.
            get
            {
                var parts = new List<string>();
                if (TotalPages > 0) parts.Add("共 " + TotalPages + " 张");
                if (PrintedPages > 0) parts.Add("成功 " + PrintedPages);
                if (FailedPages > 0) parts.Add("失败 " + FailedPages);
                if (Laminate) parts.Add("塑封");
                if (!string.IsNullOrWhiteSpace(Remark)) parts.Add("备注：" + Remark);
                if (!string.IsNullOrWhiteSpace(Problem)) parts.Add(Problem);
                return string.Join("；", parts.ToArray());
            }
        }
    }

    /// <summary>上报记录存档的 XML 序列化壳</summary>
    [XmlRoot("Reports")]
    public class ReportStoreFile
    {
        /// <summary>
        /// Starts as an empty list so a new store serializes an empty Records element and callers
        /// can add to it without a null check.
        /// </summary>
        public List<ReportRecord> Records { get; set; } = new List<ReportRecord>();
    }
}
