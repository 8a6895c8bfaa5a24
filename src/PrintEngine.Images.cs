/*
 * Image helpers for the print engine: WebP detection by file header, whole-file reads that leave
 * the file open to others, thumbnail rendering, and in-place orientation correction with a dated
 * backup. CreateThumbnail and NormalizeOrientation both read the whole file into memory and decode
 * from that buffer, so the file is not held while GDI+ works. Both use NeedsRotate to compare the
 * picture's shape with the wanted orientation. CreateThumbnail throws on failure for its caller to
 * handle, while NormalizeOrientation catches everything and only logs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Printer
{
    /// <summary>打印引擎：缩略图、照片方向纠正、WebP 识别。</summary>
    public static partial class PrintEngine
    {
        /// <summary>文件头是 RIFF....WEBP 就是 WebP（不看扩展名）。只读前 12 字节，从不抛出。</summary>
        public static bool IsWebpFile(string path)
        {
            try
            {
                byte[] head = new byte[12];
                int n = 0, r;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    while (n < head.Length && (r = fs.Read(head, n, head.Length - n)) > 0) n += r;
                return n == head.Length && IsWebpHeader(head);
            }
            catch { return false; }
        }

        static bool IsWebpHeader(byte[] b)
        {
            // Bytes 0–3 must be "RIFF" and 8–11 "WEBP"; bytes 4–7 carry the RIFF chunk size and
            // are not checked.
            return b != null && b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
                && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P';
        }

        /// <summary>整个文件读进内存（共享读写删，不挡拷贝、旋转和归档）。</summary>
        static byte[] ReadAllShared(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>横竖和要的不一致（正方形不算）。</summary>
        static bool NeedsRotate(int w, int h, bool landscape)
        {
            // Example: w=1800, h=1200 with landscape=false gives true; any square gives false
            // whatever is wanted.
            return w != h && (w > h) != landscape;
        }

        /// <summary>
        /// 缩略图：先把文件读进内存再解码（不占住文件），横竖和 landscape 不符时转 90°，等比缩到 maxW×maxH 以内。
        /// 读不出就抛异常，由 ThumbnailService 重试并把异常信息显示出来。
        /// </summary>
        public static Bitmap CreateThumbnail(string path, bool landscape, int maxW, int maxH)
        {
            byte[] data = ReadAllShared(path);
            // A WebP file is rejected before Image.FromStream so the caller sees a clear message
            // instead of a decoder error.
            if (IsWebpHeader(data)) throw new NotSupportedException("文件实际是 WebP 格式，不能读取");
            using (var ms = new MemoryStream(data))
            using (Image img = Image.FromStream(ms))
            {
                bool rotate = NeedsRotate(img.Width, img.Height, landscape);
                // 缩放按转好之后的宽高算，画的时候还按原方向画，最后整体转 90°
                int w = rotate ? img.Height : img.Width, h = rotate ? img.Width : img.Height;
                // Scale is capped at 1, so an image already inside the box is never enlarged.
                double scale = Math.Min(1.0, Math.Min((double)maxW / w, (double)maxH / h));
                // Math.Max keeps each side at least one pixel even for extreme aspect ratios.
                int tw = Math.Max(1, (int)Math.Round(w * scale)), th = Math.Max(1, (int)Math.Round(h * scale));
                var bmp = new Bitmap(rotate ? th : tw, rotate ? tw : th);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // Transparent areas of the source end up white rather than black or clear.
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(img, 0, 0, bmp.Width, bmp.Height);
                }
                if (rotate) bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                return bmp;
            }
        }

        /// <summary>
        /// 照片横竖和相纸要的不一致就顺时针转 90°：先把原件存到 backupRoot\yyyy-MM-dd\订单目录名\，
        /// 转好的图写进「原文件名.orient.tmp」，再替换原文件。已一致、正方形或没有备份目录的不动；失败只记日志。
        /// </summary>
        public static void NormalizeOrientation(string file, bool landscape, string backupRoot)
        {
            // The temp path is fixed before the try so the catch can remove a half-written file.
            string tmp = file + ".orient.tmp";
            try
            {
                byte[] data = ReadAllShared(file);
                string backup;
                using (var ms = new MemoryStream(data))
                using (Image img = Image.FromStream(ms))
                {
                    // Returning here happens before any backup is written, so matching or square
                    // images cause no disk writes.
                    if (!NeedsRotate(img.Width, img.Height, landscape)) return;
                    if (string.IsNullOrEmpty(backupRoot))
                    {
                        LogLine("方向纠正：没有原图备份目录，不转 " + file);
                        return;
                    }
                    // Backup goes to backupRoot\today's date\name of the photo's parent
                    // folder\original file name.
                    string dir = Path.Combine(backupRoot, DateTime.Now.ToString("yyyy-MM-dd"), Path.GetFileName(Path.GetDirectoryName(file)));
                    Directory.CreateDirectory(dir);
                    backup = Path.Combine(dir, Path.GetFileName(file));
                    // Example: if photo.jpg already exists in the backup folder, photo(1).jpg,
                    // photo(2).jpg and so on are tried until a free name is found.
                    for (int i = 1; File.Exists(backup); i++)
                        backup = Path.Combine(dir, Path.GetFileNameWithoutExtension(file) + "(" + i + ")" + Path.GetExtension(file));
                    // The backup is the byte-for-byte buffer read before decoding, written before
                    // the image is changed.
                    File.WriteAllBytes(backup, data);

                    img.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    // 像素已经转正：EXIF 方向标记改回 1，免得看图软件再转一次
                    try
                    {
                        // The tag is edited only when present; any failure is swallowed so the
                        // rotated pixels are still saved.
                        if (Array.IndexOf(img.PropertyIdList, 0x0112) >= 0)
                        {
                            PropertyItem pi = img.GetPropertyItem(0x0112);
                            pi.Value = new byte[] { 1, 0 };
                            img.SetPropertyItem(pi);
                        }
                    }
                    catch { }
                    // JPEGs are re-encoded at quality 95 through the JPEG encoder; every other
                    // format is saved in the format it was read in.
                    if (ImageFormat.Jpeg.Equals(img.RawFormat))
                    {
                        ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                        using (var ep = new EncoderParameters(1))
                        {
                            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L);
                            img.Save(tmp, jpeg, ep);
                        }
                    }
                    else img.Save(tmp, img.RawFormat);
                }
                // The swap runs after the using block has disposed the image; the null backup
                // argument skips a second copy because one was already written.
                File.Replace(tmp, file, null);
                LogLine("方向纠正：" + file + " 已转成" + (landscape ? "横向" : "竖向") + "，原图备份 " + backup);
            }
            catch (Exception ex)
            {
                LogLine("方向纠正失败：" + file + " -> " + ex.Message);
                // Cleanup of the temp file is best effort; its own errors are ignored.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }
}
