/*
 * Holds the shared data and naming rules: a natural file-name sort, records for pages, orders and
 * a printer snapshot, tables that map order photo sizes to paper, and rules for finding order
 * folders under a scan root. Order folders are either root folders whose name has '=' or, in
 * size-grouped mode, subfolders of a root folder named after a known size. OrderFolders reads size
 * and laminate marks from those names and from the parent size folder through SizeProfiles. A 3寸
 * or 4寸 order prints two photos per 5寸 or 6寸 sheet, and SizeProfiles supplies paper key, photos
 * per sheet, millimetre sizes and PaperSize values for each size key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;

namespace Printer
{
    /// <summary>按文件名里的数字自然排序（1.jpg 2.jpg 10.jpg，而不是 1,10,2）。</summary>
    public static class NaturalNameComparer
    {
        /// <summary>
        /// StrCmpLogicalW is the Windows shell comparison that orders runs of digits by numeric
        /// value.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string a, string b);

        public static int Compare(string a, string b)
        {
            // Nulls compare as empty. If the native call throws, the fallback is a
            // case-insensitive ordinal comparison, which is not numeric, so "10" sorts before "2".
            try { return StrCmpLogicalW(a ?? "", b ?? ""); }
            catch { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Instance wraps Compare for APIs that need an IComparer&lt;string&gt;.
        /// </summary>
        public static readonly IComparer<string> Instance = new Cmp();

        private sealed class Cmp : IComparer<string>
        {
            public int Compare(string a, string b) { return NaturalNameComparer.Compare(a, b); }
        }

        /// <summary>按文件名自然排序，如 "01","002","10" 而不是字典序。</summary>
        public static List<string> SortFiles(IEnumerable<string> files)
        {
            // A null input gives an empty list; the result is a sorted copy and the input is left
            // untouched.
            List<string> list = new List<string>(files ?? new string[0]);
            list.Sort(delegate (string x, string y)
            {
                // Only the file-name part is compared and folders are ignored, so "b\2.jpg" sorts
                // before "a\10.jpg".
                return Compare(Path.GetFileName(x), Path.GetFileName(y));
            });
            return list;
        }
    }

    public class PhotoPage
    {
        public string FilePath { get; set; }
        public Image Thumbnail { get; set; }
        public int Index { get; set; }
        public string Status { get; set; } = "就绪";
    }

    public class OrderInfo
    {
        public string Id { get; set; }
        // 这个订单里照片的规格，如 "5寸"
        public string Size { get; set; }
        public string FolderPath { get; set; }
        public bool Laminate { get; set; }
        public List<PhotoPage> Pages { get; set; } = new List<PhotoPage>();
        public string Status { get; set; } = "就绪";

        // 订单是否处于待定锁定状态
        public bool PendingLocked { get; set; }
        /// <summary>
        /// Defaults to the time the object is created.
        /// </summary>
        public DateTime LastChangedAt { get; set; } = DateTime.Now;
        // 锁定截止时间
        public DateTime PendingLockUntil { get; set; } = DateTime.MinValue;

        // 客户备注
        public string Remark { get; set; }

        // 优先级
        public int Priority { get; set; }

        /// <summary>问题订单里显示的原因</summary>
        public string Problem { get; set; }

        /// <summary>订单文件夹已被归档移走。</summary>
        public bool FolderRemovedByArchive { get; set; }

        /// <summary>上一次打印用的打印机。</summary>
        public string PrinterName { get; set; }

        /// <summary>指定必须使用的打印机。</summary>
        public string ForcedPrinterName { get; set; }

        /// <summary>整单页数（所有尺寸加起来）。</summary>
        public int OrderTotalPages { get; set; }

        /// <summary>订单标签是否已经打过。</summary>
        public bool LabelPrinted { get; set; }
    }

    /// <summary>
    /// 打印机尺寸 ⇄ 订单文件夹尺寸 对应关系。
    ///   3寸照片 → 两张拼一张 5寸纸 → 打印机用 5寸
    ///   4寸照片 → 两张拼一张 6寸纸 → 打印机用 6寸
    ///   直接打印的：5 6 7 8 10 A4
    /// </summary>
    public static class SizeProfiles
    {
        /// <summary>
        /// Both properties build a new array on every read, so a caller may change the result
        /// without affecting later reads. PrinterSizes leaves out 3寸 and 4寸, which print only
        /// through a sheet layout.
        /// </summary>
        public static string[] KnownSizes { get { return new string[] { "3寸", "4寸", "5寸", "6寸", "7寸", "8寸", "10寸", "A4" }; } }
        public static string[] PrinterSizes { get { return new string[] { "5寸", "6寸", "7寸", "8寸", "10寸", "A4" }; } }

        private struct PaperDim { public int WidthMm, HeightMm; public PaperDim(int w, int h) { WidthMm = w; HeightMm = h; } }

        /// <summary>
        /// Width and height are in millimetres, short side first. These keys are the exact
        /// spellings that every lookup in this class matches.
        /// </summary>
        private static readonly Dictionary<string, PaperDim> Map = new Dictionary<string, PaperDim>
        {
            { "3寸",   new PaperDim(55, 84)     },
            { "4寸",   new PaperDim(76, 100)    },
            { "5寸",   new PaperDim(89, 127)    },
            { "6寸",   new PaperDim(102, 152)   },
            { "7寸",   new PaperDim(127, 178)   },
            { "8寸",   new PaperDim(152, 203)   },
            { "10寸",  new PaperDim(203, 254)   },
            { "A4",    new PaperDim(210, 297)   }
        };

        /// <summary>
        /// 照片规格拼到更大标准纸上：每张纸放 PhotosPerSheet 张照片。
        /// </summary>
        private struct SheetLayout
        {
            public string PaperSizeKey;   // 打印机/纸张规格键，如 "5寸"
            public int PhotosPerSheet;    // 一张纸上排几张照片
            public SheetLayout(string paper, int per) { PaperSizeKey = paper; PhotosPerSheet = per; }
        }

        /// <summary>
        /// Only sizes listed here are combined on one sheet; every other size prints one photo per
        /// sheet on its own paper.
        /// </summary>
        private static readonly Dictionary<string, SheetLayout> Layouts = new Dictionary<string, SheetLayout>
        {
            { "3寸",   new SheetLayout("5寸", 2) },   // 两张 3 寸照片装进一张 5 寸纸
            { "4寸",   new SheetLayout("6寸", 2) }    // 两张 4 寸照片装进一张 6 寸纸
        };

        public static bool IsSheetLayout(string sizeKey)
        {
            return sizeKey != null && Layouts.ContainsKey(sizeKey);
        }

        /// <summary>打印机应该用的纸规格（3寸/4寸 拼板后 → 5寸/6寸）</summary>
        public static string GetPaperKey(string sizeKey)
        {
            if (sizeKey == null) return null;
            SheetLayout l;
            // For example, 3寸 maps to 5寸, while 7寸 or an unknown key passes through unchanged and
            // null stays null.
            if (Layouts.TryGetValue(sizeKey, out l)) return l.PaperSizeKey;
            return sizeKey;
        }

        public static int GetPhotosPerSheet(string sizeKey)
        {
            if (sizeKey == null) return 1;
            SheetLayout l;
            if (Layouts.TryGetValue(sizeKey, out l)) return l.PhotosPerSheet;
            return 1;
        }

        /// <summary>3寸/4寸照片在纸上横放</summary>
        public static bool PhotoIsLandscape(string sizeKey)
        {
            return String.Equals(sizeKey, "3寸", StringComparison.Ordinal) ||
                   String.Equals(sizeKey, "4寸", StringComparison.Ordinal);
        }
        /// <summary>
        /// Reverses Layouts and gives the smaller order size that also runs on this printer paper:
        /// 5寸 gives 3寸, 6寸 gives 4寸, and anything else gives null.
        /// </summary>
        public static string GetExtraOrderSize(string printerSize)
        {
            if (String.Equals(printerSize, "5寸", StringComparison.Ordinal)) return "3寸";
            if (String.Equals(printerSize, "6寸", StringComparison.Ordinal)) return "4寸";
            return null;
        }

        public static string GetPaperSizeText(string sizeKey)
        {
            PaperDim d;
            if (sizeKey != null && Map.TryGetValue(sizeKey, out d))
                return d.WidthMm + " × " + d.HeightMm + " mm";
            return "未知";
        }

        public static bool TryGetPaperMillimeters(string sizeKey, out int widthMm, out int heightMm)
        {
            // The outputs are zeroed first, so a false result always leaves 0 and 0.
            widthMm = 0;
            heightMm = 0;
            PaperDim d;
            if (sizeKey == null || !Map.TryGetValue(sizeKey, out d))
                return false;
            widthMm = d.WidthMm;
            heightMm = d.HeightMm;
            return true;
        }

        public static bool IsKnown(string size)
        {
            // Matching is case-sensitive and exact, so "a4" is not known here, unlike in
            // NormalizePrinterSize.
            foreach (string k in KnownSizes)
                if (String.Equals(k, size, StringComparison.Ordinal)) return true;
            return false;
        }

        public static string GetPrinterSizeKey(string orderSizeKey)
        {
            return GetPaperKey(orderSizeKey);
        }

        /// <summary>规格名对应到打印机规格：3寸 → 5寸，4寸 → 6寸，其它打印机规格原样返回，不认识的返回空</summary>
        public static string NormalizePrinterSize(string size)
        {
            if (string.IsNullOrWhiteSpace(size))
                return "";
            // After trimming, 3寸 and 4寸 must match exactly and map to their sheet paper. Other
            // printer sizes match ignoring case and come back in canonical spelling, so "a4" gives
            // "A4". Anything else gives "" rather than null.
            size = size.Trim();
            if (string.Equals(size, "3寸", StringComparison.Ordinal)) return "5寸";
            if (string.Equals(size, "4寸", StringComparison.Ordinal)) return "6寸";
            foreach (string k in PrinterSizes)
                if (string.Equals(k, size, StringComparison.OrdinalIgnoreCase)) return k;
            return "";
        }

        /// <summary>按文件夹名（= 前面的部分，去掉「塑封」）匹配本机认识的规格</summary>
        public static bool TryParseKnownSize(string folderName, out string size)
        {
            size = null;
            if (string.IsNullOrEmpty(folderName))
                return false;
            int eq = folderName.IndexOf('=');
            // The split happens only when eq > 0, so a name that starts with '=' is used whole.
            string head = eq > 0 ? folderName.Substring(0, eq) : folderName;
            head = head.Replace("塑封", "").Trim();
            if (head.Length == 0)
                return false;
            // Matching is by containment, and the longest matching key wins, with ties keeping the
            // first key found. "6寸塑封=1024" gives head "6寸塑封", then "6寸" after removing the marker,
            // and so size "6寸".
            foreach (string key in Map.Keys)
            {
                if (head.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                if (size == null || key.Length > size.Length)
                    size = key;
            }
            return size != null;
        }

        /// <summary>订单文件夹规格只看 = 前面的部分，取匹配到的最长规格名，找不到就原样返回</summary>
        public static string ParseSizeFromFolder(string folderName)
        {
            if (string.IsNullOrEmpty(folderName)) return null;
            int eq = folderName.IndexOf('=');
            // Unlike TryParseKnownSize, the head is not trimmed and the laminate marker is not
            // removed. Containment makes the marker harmless, but when no key matches, the raw
            // head is returned, so the result may not be a known size.
            string head = eq > 0 ? folderName.Substring(0, eq) : folderName;
            string best = null;
            foreach (string key in Map.Keys)
            {
                if (head.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (best == null || key.Length > best.Length)
                        best = key;
                }
            }
            return best ?? head;
        }

        public static bool IsLaminate(string folderName)
        {
            if (string.IsNullOrEmpty(folderName)) return false;
            // The whole name is searched, including the part after '='.
            return folderName.Contains("塑封");
        }

        public static PaperSize GetPaperSize(string sizeKey)
        {
            PaperDim d;
            if (sizeKey != null && Map.TryGetValue(sizeKey, out d))
            {
                // PaperSize takes hundredths of an inch, and mm / 25.4 × 100 is truncated: 6寸 at
                // 102 × 152 mm becomes 401 × 598.
                int wHundredths = (int)(d.WidthMm / 25.4 * 100.0);
                int hHundredths = (int)(d.HeightMm / 25.4 * 100.0);
                return new PaperSize(sizeKey, wHundredths, hHundredths);
            }
            return null;
        }
    }

    /// <summary>
    /// 订单目录可在以下位置：
    /// ①扫描根目录下带 = 的文件夹 ②开启按规格分目录时：根下规格文件夹（如「5寸」）里的子文件夹。
    /// </summary>
    public static class OrderFolders
    {
        public static bool IsScannedTopFolder(string name, bool groupedBySize)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            // 带 = 的目录永远扫描，不受规格分目录开关影响
            if (name.IndexOf('=') >= 0)
                return true;
            // A name without '=' is scanned only in grouped mode, and only when it parses as a
            // known size.
            return groupedBySize && IsSizeFolderName(name);
        }

        public static bool IsSizeFolderName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            // A name containing '=' is always an order folder and never a size folder.
            if (name.IndexOf('=') >= 0)
                return false;
            string size;
            return SizeProfiles.TryParseKnownSize(name, out size);
        }

        /// <summary>是订单目录：根下带 = 的文件夹，或按规格分目录时规格文件夹的子文件夹。</summary>
        public static bool IsOrderFolder(string dir, string root, bool groupedBySize)
        {
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(root))
                return false;
            string parent;
            // Trailing separators are trimmed before taking the parent, so "x\" and "x" share a
            // parent. A path that throws here counts as not an order folder.
            try { parent = Path.GetDirectoryName(Trim(dir)); }
            catch { return false; }
            if (string.IsNullOrEmpty(parent))
                return false;

            // For a direct child of the root, only the '=' mark decides, whatever the grouping
            // setting.
            if (SameDir(parent, root))
            {
                string name = NameOf(dir);
                return name.IndexOf('=') >= 0;
            }

            if (!groupedBySize)
                return false;

            string grand;
            try { grand = Path.GetDirectoryName(Trim(parent)); }
            catch { return false; }
            // A grandchild of the root is an order folder only in grouped mode and only under a
            // size folder; deeper folders never are.
            if (!string.IsNullOrEmpty(grand) && SameDir(grand, root))
            {
                string parentName = NameOf(parent);
                return IsSizeFolderName(parentName);
            }
            return false;
        }

        public static List<string> EnumerateOrderFolders(string root, bool groupedBySize)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(root))
                return list;
            string[] top;
            // An unreadable root gives an empty list.
            try { top = Directory.GetDirectories(root); }
            catch { return list; }

            foreach (string t in top)
            {
                string tName = NameOf(t);
                // Folders with '=' are added as orders and are not searched further.
                if (tName.IndexOf('=') >= 0)
                {
                    list.Add(t);
                    continue;
                }
                if (!groupedBySize || !IsSizeFolderName(tName))
                    continue;
                // Every subfolder of a size folder counts as an order, whatever its name;
                // unreadable size folders are skipped silently.
                string[] mids;
                try { mids = Directory.GetDirectories(t); }
                catch { continue; }
                foreach (string m in mids)
                    list.Add(m);
            }
            return list;
        }

        /// <summary>订单规格：优先文件夹名，再试父层规格文件夹</summary>
        public static string ResolveSize(string orderDir, bool groupedBySize)
        {
            // Tries the folder's own name first, then the parent size folder in grouped mode, then
            // ParseSizeFromFolder. Grouped "root\5寸\1024" gives "5寸", while an ungrouped "1024"
            // comes back as "1024".
            string name = NameOf(orderDir);
            if (string.IsNullOrEmpty(name))
                return null;

            string size = null;
            if (SizeProfiles.TryParseKnownSize(name, out size))
                return size;

            if (groupedBySize)
            {
                string parent;
                try { parent = Path.GetDirectoryName(Trim(orderDir)); }
                catch { parent = null; }
                if (!string.IsNullOrEmpty(parent) && SizeProfiles.TryParseKnownSize(NameOf(parent), out size))
                    return size;
            }

            return SizeProfiles.ParseSizeFromFolder(name);
        }

        /// <summary>塑封可在订单夹名或上层规格夹名上体现</summary>
        public static bool IsLaminate(string orderDir, bool groupedBySize)
        {
            // The laminate mark can appear in the folder's own name or, in grouped mode, in its
            // parent's name; the parent is checked whether or not it is a size folder.
            if (SizeProfiles.IsLaminate(NameOf(orderDir)))
                return true;
            if (!groupedBySize)
                return false;
            try
            {
                string parent = Path.GetDirectoryName(Trim(orderDir));
                return !string.IsNullOrEmpty(parent) && SizeProfiles.IsLaminate(NameOf(parent));
            }
            catch { return false; }
        }

        public static string DisplayName(string orderDir, string size, string id)
        {
            // A grouped "5寸\1024" with size "5寸" shows as "5寸=1024", matching the root '=' form.
            // Names that already have '=' or a size come back unchanged, and an empty folder name
            // falls back to id.
            string name = NameOf(orderDir);
            if (string.IsNullOrEmpty(name))
                name = id ?? "";
            if (string.IsNullOrEmpty(name))
                return "";
            if (name.IndexOf('=') >= 0)
                return name;
            string knownSize;
            if (SizeProfiles.TryParseKnownSize(name, out knownSize))
                return name;
            if (!string.IsNullOrEmpty(size))
                return size + "=" + name;
            return name;
        }

        private static string Trim(string dir)
        {
            // Null becomes "" and trailing slashes are removed, so paths compare and yield names
            // the same way.
            return (dir ?? "").TrimEnd('\\', '/');
        }

        private static string NameOf(string dir)
        {
            try
            {
                string t = Trim(dir);
                // A path that throws gives an empty name.
                return t.Length == 0 ? "" : Path.GetFileName(t);
            }
            catch { return ""; }
        }

        private static bool SameDir(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return false;
            // The comparison is textual and ignores only case and trailing separators, so the same
            // folder written another way does not match.
            return string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>打印机当前状态的快照。</summary>
    public sealed class PrinterLiveState
    {
        public string Name = "";
        public bool Known;            // 这一轮到底查到了没有
        public bool Offline;          // 驱动报"离线"
        public int JobCount = -1;     // -1 = 这一轮没查到作业
        public string JobText = "";   // 队列里作业的描述
        public int TotalPages;        // 这一批的总页数
        public int PagesPrinted;      // 这一批里已经打完几张
        public bool Printing;         // 是否正在打印
        public string Error;          // 错误信息
        public string Warning;        // 警告信息
        /// <summary>
        /// Stamped when the snapshot object is created.
        /// </summary>
        public DateTime At = DateTime.Now;

        /// <summary>
        /// False both for -1, meaning no jobs were read this round, and for 0.
        /// </summary>
        public bool HasJobs { get { return JobCount > 0; } }
    }
}
