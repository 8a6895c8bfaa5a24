/*
 * Reads the running assembly's version for display and downloads an update file into a fixed
 * folder under the temp directory. The file is written under a ".part" name and renamed only after
 * DownloadFile returns, so the final name appears only once the whole file is there.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;

namespace Printer
{
    // 在线升级：当前版本号（取自程序集版本，界面显示为 "V" + 版本号），以及把新版本安装文件下载到临时目录。
    public static class UpdateManager
    {
        public static string CurrentVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>下载到 %TEMP%\PhotoPrinterUpdate\文件名（先写 .part，下完再改名），返回本地路径；失败抛异常，由调用方提示。</summary>
        public static string Download(string fileName, string downloadUrl)
        {
            // Path.GetFileName keeps only the last segment, so "x/Setup.exe" becomes "Setup.exe";
            // when that leaves nothing, the last segment of the URL path is used instead, e.g.
            // ".../download/Setup.exe" gives "Setup.exe".
            string name = Path.GetFileName(fileName ?? "");
            if (name.Length == 0) name = Path.GetFileName(new Uri(downloadUrl).LocalPath);
            string dir = Path.Combine(Path.GetTempPath(), "PhotoPrinterUpdate");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            string part = path + ".part";
            using (var wc = new WebClient()) wc.DownloadFile(downloadUrl, part);
            // File.Move throws when the target already exists, so an earlier copy with the same
            // name is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
            return path;
        }
    }
}
