/*
 * Holds one print run's record as public read-write properties for XML serialization, with two
 * computed values marked XmlIgnore so they are not stored.
 */
using System;
using System.Xml.Serialization;

namespace Printer
{
    /// <summary>一次打印记录（一个订单可有多条：分次打印、补印各算一条）。
    /// 只保留打印相关信息，不存照片路径/预览/缩略图。</summary>
    public class PrintHistoryRecord
    {
        public string Id { get; set; }                       // 记录 UUID
        public string OrderId { get; set; }
        public string Size { get; set; }
        public bool Laminate { get; set; }
        public string FolderKey { get; set; }                // 订单目录绝对路径（用于按文件夹归集）
        public string PrinterName { get; set; }
        public string MachineName { get; set; }

        public DateTime StartTime { get; set; }              // 开始打印时间
        public DateTime LastUpdate { get; set; }             // 最近一次状态更新
        public DateTime EndTime { get; set; }                // 完成/失败时间（MinValue 表示进行中）

        public int TotalPages { get; set; }                  // 计划打印页数
        public int OrderTotalPages { get; set; }             // 整个订单该尺码总册数（分页续印时统计"还剩N页"；TotalPages 只是本段）
        public int PrintedPages { get; set; }                // 确认成功页数
        public int FailedPages { get; set; }                 // 失败页数
        public string Status { get; set; }                   // 打印中 / 完成 / 失败
        public string Problem { get; set; }                  // 有问题时的描述
        public string Remark { get; set; }                   // 客户备注

        /// <summary>是否已结束（完成或失败）</summary>
        [XmlIgnore]
        public bool Ended { get { return Status != "打印中"; } }

        /// <summary>打印耗时（结束则固定，进行中则用现在）</summary>
        [XmlIgnore]
        public TimeSpan Duration
        {
            get
            {
                // An EndTime not after StartTime, such as MinValue, counts as still running, so
                // the duration runs to now. Example: started at 10:00, EndTime MinValue, now 10:05
                // gives 5 minutes.
                DateTime end = EndTime > StartTime ? EndTime : DateTime.Now;
                var d = end - StartTime;
                // The result is kept at zero when StartTime lies after the end, such as a start
                // time later than now.
                return d < TimeSpan.Zero ? TimeSpan.Zero : d;
            }
        }
    }
}
