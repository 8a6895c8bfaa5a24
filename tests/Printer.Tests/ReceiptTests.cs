/*
 * Tests the command-line switch parser and ReceiptPrint's page layout. Print with type 0 only
 * stores the receipt; Draw then calls a private page method by reflection onto a bitmap whose
 * units are millimetres. The bill test reads only the part of error.txt written during the test,
 * then checks the scaled logo and QR images that printing wrote into the test folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Xunit;

namespace Printer.Tests
{
    /// <summary>小票打印：命令行开关、小票内容和条码页的排列。</summary>
    public class ReceiptTests
    {
        static string Png(string dir, string name, int w, int h, Color c)
        {
            string path = Path.Combine(dir, name);
            using (var bmp = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(c);
                bmp.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>把页面画到一张 96 dpi 的图上，单位同打印页（毫米）；Mono 下打印机给不出可打印宽度，所以宽度（6 英寸）在这里给。</summary>
        static Bitmap Draw(ReceiptPrint receipt, string page)
        {
            // page_width is static, so every later draw in this process also sees 600.
            PrintBase.page_width = 600;
            var sheet = new Bitmap(600, 600);
            using (Graphics g = Graphics.FromImage(sheet))
            {
                g.Clear(Color.White);
                g.PageUnit = GraphicsUnit.Millimeter;
                // The method is found by exact name among private instance methods, so renaming a
                // page method breaks this lookup.
                typeof(ReceiptPrint).GetMethod(page, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(receipt, new object[] { g });
            }
            return sheet;
        }

        [Fact]
        public void SwitchesMatchInAnyCaseAndInLastPlace()
        {
            var got = new List<string>();
            var parser = new ParameterParser();
            parser.Add("-Folder", v => got.Add("folder=" + v));
            parser.Add("-quiet", v => got.Add("quiet=" + v));
            // "-FOLDER" matches "-Folder" regardless of case and takes "in"; "-quiet" comes last
            // with no value, so it receives an empty string.
            parser.Run(new[] { "-FOLDER", "in", "-quiet" });
            Assert.Equal(new[] { "folder=in", "quiet=" }, got);
        }

        [Fact]
        public void BillShowsNetAmountAndWholeLogoAndQr()
        {
            string dir = TestEnv.NewDir("bill") + Path.DirectorySeparatorChar;
            var bill = new json_bill
            {
                logo = Convert.ToBase64String(File.ReadAllBytes(Png(dir, "logo.png", 40, 20, Color.Red))),
                bill_no = "7", cus_name = "Ann", tr_type = "1", bill_date = "2024-01-02", bill_time = "10:00",
                amount = "90", d_amount = "10", tax_amount = "0", total = "100"
            };
            bill.items.Add(new invoice_item("1", "Tea", "u", 1, 100, 100, 0, 0));
            string qr = Png(dir, "qr.png", 20, 40, Color.Blue);
            string log = Program.get_path() + "/error.txt";
            // The log's length before the test is the offset from which the new entries are read.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;
            var receipt = new ReceiptPrint();
            receipt.Print("Photo-A", "1", 0, "c", qr, dir, bill); // 类型 0 只记下小票，不打印
            Draw(receipt, "Print_BILL").Dispose();

            string text;
            using (var f = new FileStream(log, FileMode.Open, FileAccess.Read)) { f.Seek(start, SeekOrigin.Begin); text = new StreamReader(f).ReadToEnd(); }
            Assert.Contains(":Finish", text);
            // The net line shows 90, the total of 100 less the discount of 10.
            Assert.Contains("\nText:90\nText: :الصافي ", text);
            // 缩放后的标志和二维码整张都在图里，没被裁掉一半
            using (var logo = new Bitmap(dir + "logo.jpg"))
                Assert.True(logo.GetPixel(10, 10).R > 200 && logo.GetPixel(10, 10).G < 60, "logo top " + logo.GetPixel(10, 10));
            // The top of the QR image must be opaque blue, showing it was not cropped.
            using (var code = new Bitmap(dir + "qr_.png"))
                Assert.True(code.GetPixel(10, 10).A > 200 && code.GetPixel(10, 10).B > 200, "qr top " + code.GetPixel(10, 10));
        }

        [Fact]
        public void BarcodeSheetPutsEachCellInItsPlace()
        {
            string dir = TestEnv.NewDir("barcode") + Path.DirectorySeparatorChar;
            var receipt = new ReceiptPrint();
            // An empty bill is enough here, because only the barcode page is drawn.
            receipt.Print("Photo-A", "1", 0, "c", Png(dir, "code.png", 40, 40, Color.Black), dir, new json_bill());
            using (Bitmap sheet = Draw(receipt, "Print_BARCODE"))
            {
                // 设置：4 格，每行 3 格，格子 30 mm（约 118 点），间隙 2 mm（约 8 点）
                foreach (var at in new[] { new Point(66, 66), new Point(192, 66), new Point(318, 66), new Point(66, 192) })
                    Assert.True(sheet.GetPixel(at.X, at.Y).ToArgb() == Color.Black.ToArgb(), "no cell at " + at);
                // Position 444 = 318 + 126 would be a fourth cell in the first row; it stays white
                // because a row holds only three.
                Assert.Equal(Color.White.ToArgb(), sheet.GetPixel(444, 66).ToArgb());
            }
        }
    }
}
