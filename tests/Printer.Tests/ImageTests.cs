/*
 * Tests ThumbnailService and OrientationService on JPEGs created on the fly, called the same way
 * MainForm calls them. A thumbnail arrives through a callback, which the test waits for with an
 * event. Orientation fixes are found by polling the file's pixel size until the queue is empty.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Printer.Tests
{
    /// <summary>缩略图队列和方向纠正队列（程序里 MainForm 就这样调用它们）。</summary>
    public class ImageTests
    {
        /// <summary>
        /// A solid-colour image; only its width and height matter to the tests.
        /// </summary>
        static string MakeJpeg(string dir, string name, int w, int h)
        {
            string path = Path.Combine(dir, name);
            using (var bmp = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.SteelBlue);
                bmp.Save(path, ImageFormat.Jpeg);
            }
            return path;
        }

        internal static Size SizeOf(string path)
        {
            // The whole file is read into memory first, so the Image holds no handle on the file
            // and the queues can still rewrite or move it.
            using (var img = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)))) return img.Size;
        }

        static void Thumbnail(PhotoPage page, bool landscape, out Bitmap bmp, out string err)
        {
            Bitmap b = null; string e = null;
            using (var done = new ManualResetEventSlim())
            {
                // The callback may run on another thread. Its values are kept in locals and copied
                // to the out parameters after the wait, which times out after 20 seconds.
                ThumbnailService.Enqueue(page, landscape, (p, x, m) => { b = x; e = m; done.Set(); });
                Assert.True(done.Wait(20000), "缩略图回调没来");
            }
            bmp = b; err = e;
        }

        [Fact]
        public void ThumbnailIsTurnedToThePaperAndLeavesFileFree()
        {
            string dir = TestEnv.NewDir("thumb");
            var page = new PhotoPage { FilePath = MakeJpeg(dir, "1.jpg", 600, 400), Index = 1 };
            Bitmap bmp; string err;
            Thumbnail(page, false, out bmp, out err);
            Assert.NotNull(bmp);
            Assert.Same(bmp, page.Thumbnail);
            // A 600x400 photo, with landscape false, gives a thumbnail taller than it is wide,
            // within 160 wide and 120 high. On failure the message shows the actual size.
            Assert.True(bmp.Height > bmp.Width && bmp.Width <= 160 && bmp.Height <= 120, bmp.Width + "x" + bmp.Height);
            // 文件没被占住：能独占打开、能改名
            using (new FileStream(page.FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            // The exclusive open and the Move only succeed if the thumbnail step left no handle
            // open.
            File.Move(page.FilePath, page.FilePath + ".moved");
        }

        [Fact]
        public void WebpNamedJpgIsRecognisedAndGivesNoThumbnail()
        {
            string dir = TestEnv.NewDir("webp");
            string webp = Path.Combine(dir, "2.jpg");
            // Writes a short byte header under a .jpg name. The check must go by content, not
            // extension.
            File.WriteAllBytes(webp, new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 30, 0, 0, 0, (byte)'W', (byte)'E', (byte)'B', (byte)'P', (byte)'V', (byte)'P', (byte)'8', (byte)' ', 0, 0 });
            Assert.True(PrintEngine.IsWebpFile(webp));
            // A real JPEG named .webp is not reported as WebP, and a missing file gives false
            // rather than an exception.
            Assert.False(PrintEngine.IsWebpFile(MakeJpeg(dir, "3.webp", 40, 30)));
            Assert.False(PrintEngine.IsWebpFile(Path.Combine(dir, "missing.jpg")));
            Bitmap bmp; string err;
            Thumbnail(new PhotoPage { FilePath = webp, Index = 1 }, true, out bmp, out err);
            // No bitmap is made. The callback's error message names WebP.
            Assert.Null(bmp);
            Assert.Contains("WebP", err);
        }

        [Fact]
        public void WrongOrientationIsRotatedInPlaceWithOriginalBackedUp()
        {
            string order = TestEnv.NewDir("123456");
            string backupRoot = TestEnv.NewDir("_原图备份");
            string wrong = MakeJpeg(order, "1.jpg", 300, 200);
            string right = MakeJpeg(order, "2.jpg", 200, 300);
            byte[] wrongBytes = File.ReadAllBytes(wrong), rightBytes = File.ReadAllBytes(right);
            // 落盘已稳定（2 秒内没改过），队列才会转
            foreach (string f in new[] { wrong, right }) File.SetLastWriteTime(f, DateTime.Now.AddMinutes(-1));

            // The queue is explicitly unpaused so the enqueued files are processed.
            OrientationService.SetPaused(false);
            OrientationService.Enqueue(wrong, false, backupRoot);
            OrientationService.Enqueue(right, false, backupRoot);
            // Polls for up to 200 × 100 ms = 20 seconds, until the queue is empty and the wrong
            // file's width has become 200. The extra 300 ms lets the last file operations finish.
            for (int i = 0; i < 200 && (OrientationService.PendingCount > 0 || SizeOf(wrong).Width != 200); i++) Thread.Sleep(100);
            Thread.Sleep(300);

            // On portrait paper (landscape false) the 300x200 file is turned to 200x300. The
            // already upright file is left byte for byte.
            Assert.Equal(new Size(200, 300), SizeOf(wrong));
            Assert.Equal(rightBytes, File.ReadAllBytes(right));
            // The backup lands under backupRoot, then today's date, then the order folder's name,
            // then the file name, holding the original bytes.
            string backup = Path.Combine(backupRoot, DateTime.Now.ToString("yyyy-MM-dd"), Path.GetFileName(order), "1.jpg");
            Assert.Equal(wrongBytes, File.ReadAllBytes(backup));
            // Exactly one backup exists, and no temporary files with .orient. in their names are
            // left in the order folder.
            Assert.Equal(new[] { backup }, Directory.GetFiles(backupRoot, "*", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFiles(order, "*.orient.*"));
        }
    }
}
