/*
 * Prints one page on a named printer and gives subclasses drawing helpers. Print stores the
 * drawing delegate and the printable width, then starts printing. PrintPage sets millimetres as
 * the page unit and calls the delegate, which draws through DrawTextColumns, the image helpers and
 * Draw_line. width and the static page_width are reset by each Print.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;

namespace Printer
{
    public abstract class PrintBase
    {
        protected Action<Graphics> print;
        protected float width;
        /// <summary>
        /// Static, so shared by all instances; holds the raw printable width in hundredths of an
        /// inch.
        /// </summary>
        public static int page_width;

        protected void Print(string printerName, Action<Graphics> print)
        {
            this.print = print;

            PrintDocument pd = new PrintDocument();
            pd.PrinterSettings.PrinterName = printerName;
            pd.PrintPage += PrintPage;

            // PrintableArea is in hundredths of an inch, and the factor turns it into millimetres
            // to match PrintPage's unit; e.g. 283 gives about 71.9.
            width = (float)pd.DefaultPageSettings.PrintableArea.Width * 2.539993f / 10;
            page_width = (int)pd.DefaultPageSettings.PrintableArea.Width;
           
            // Print failures are written to the console and passed on to the caller.
            try
            {
                pd.Print();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }
            finally
            {
                pd.Dispose();
            }
        }
        private void PrintPage(object sender, PrintPageEventArgs e)
        {
            Graphics g = e.Graphics;

            g.PageUnit = GraphicsUnit.Millimeter;
            // HasMorePages stays false, so one page is printed.
            print(g);
        }
        /// <summary>
        /// Places columns left to right from x = 0, each width × RelativeWidth wide, and returns
        /// the tallest height for the caller to add to y. For example, width 72 with shares 0.25,
        /// 0.25, 0.2 and 0.3 puts columns at 0, 18, 36 and 50.4.
        /// </summary>
        protected float DrawTextColumns(Graphics g, float y, params TextColumn[] textColumns)
        {
            float fontHeight = 0.0f;
            float x = 0.0f;
            
            foreach (TextColumn textColumn in textColumns)
            {
                using (Font font = new Font(FontFamily.GenericSansSerif, textColumn.FontSize, FontStyle.Regular))
                using (StringFormat format = new StringFormat { Alignment = textColumn.Alignment })
                {
                    SizeF size= g.MeasureString(textColumn.Text, font, new SizeF(width * textColumn.RelativeWidth, 0));
                    if (fontHeight < size.Height) fontHeight = size.Height;
                    g.DrawString(textColumn.Text, 
                        font, Brushes.Black, 
                        new RectangleF(x, y, width * textColumn.RelativeWidth, size.Height), 
                        format);
                    x += width * textColumn.RelativeWidth;
                }
            }

            return fontHeight;
        }

        /// <summary>
        /// Returns the image height in pixels, not in page units.
        /// </summary>
        protected float DrawQR_code(Graphics g, float x, float y, string bitmap_path)
        {
            Image image = Image.FromFile(bitmap_path);
            float image_height = image.Height;
            g.DrawImage(image, new Point((int)x, (int)y));
            image.Dispose();
            return image_height;
        }
        protected float DrawQR_code_(Graphics g, float x, float y, string bitmap_path)
        {
            Image image = Image.FromFile(bitmap_path);
            float image_height = image.Height;
            g.DrawImage(image, new Point((int)x, (int)y));
            image.Dispose();
            return image_height;
        }
        protected float Draw_line(Graphics g, float y)
        {
            using (Pen pen = new Pen(Color.Black, 0.25f))
            {
                g.DrawLine(pen, 0, y, width, y);
            }
            return y;
        }
    }
}
