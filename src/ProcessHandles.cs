/*
 * Reads the current process's GDI and USER object counts through GetGuiResources and turns them
 * into a status line and a usage ratio against a fixed limit of 10000 each.
 */
using System.Runtime.InteropServices;

namespace Printer
{
    /// <summary>
    /// 进程 GDI / USER 句柄数。
    /// 位图、打印 DC、System.Drawing.Image 都耗 GDI 句柄，
    /// 累积到上限后程序会无法创建任何控件。
    /// </summary>
    internal static class ProcessHandles
    {
        [DllImport("user32.dll")] static extern uint GetGuiResources(System.IntPtr hProcess, uint uiFlags);
        [DllImport("kernel32.dll")] static extern System.IntPtr GetCurrentProcess();
        const uint GR_GDIOBJECTS = 0;
        const uint GR_USEROBJECTS = 1;

        public static int GdiCount
        {
            // A failed call yields -1 instead of throwing, and UsedRatio treats that as no usage.
            get { try { return (int)GetGuiResources(GetCurrentProcess(), GR_GDIOBJECTS); } catch { return -1; } }
        }
        public static int UserCount
        {
            get { try { return (int)GetGuiResources(GetCurrentProcess(), GR_USEROBJECTS); } catch { return -1; } }
        }
        /// <summary>Windows 默认单进程上限各 10000</summary>
        public const int Limit = 10000;

        public static string Text()
        {
            return $"句柄 GDI {GdiCount} / USER {UserCount}（上限各 {Limit}）";
        }

        /// <summary>当前占用比例 0~1（取两者较大值）</summary>
        public static double UsedRatio()
        {
            int u = UserCount, g = GdiCount;
            int m = System.Math.Max(u, g);
            // Example: GDI 2500 and USER 800 give 2500 / 10000 = 0.25.
            return m <= 0 ? 0 : m / (double)Limit;
        }
    }
}
