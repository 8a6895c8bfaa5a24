/*
 * Prints either a receipt or a sheet of repeated QR labels through PrintBase. Print and
 * Print_barcode copy the request into instance fields and hand Print_BILL or Print_BARCODE to the
 * base Print, whose page event calls it back. The fields must therefore be set before that call,
 * and they stay shared between prints on one instance. Print_BILL lays the receipt out top down in
 * millimetres, adding each row's returned height to a running y. Logo and QR images are scaled
 * into a box, saved to disk and drawn back from the saved file.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Printer
{
    public class ReceiptPrint : PrintBase
    {
        // settings


        static float fnt_h1 = 11;
        /// <summary>
        /// Read once at type initialisation. A missing or non-numeric setting makes float.Parse
        /// throw, and the first use of the class then fails with a TypeInitializationException.
        /// </summary>
        static float fnt_h = float.Parse(ConfigurationManager.AppSettings["thr_font_h"]);
        static float fnt_s = float.Parse(ConfigurationManager.AppSettings["thr_font_s"]);
        static float fnt_s2 = float.Parse(ConfigurationManager.AppSettings["thr_font_s2"]);

        string tr_id;
        string comp_id;
        string qr_path;
        string folder_path;
        json_bill json_b;
        float no_char;
        /// <summary>
        /// Only tr_type 1 and 2 print; any other value still overwrites the stored fields but sends
        /// nothing to the printer.
        /// </summary>
        public void Print(string printerName, string tr_id,int tr_type, string comp_id, string qr_path, string folder_path,json_bill json_b)
        {
            this.tr_id = tr_id;
            this.comp_id = comp_id;
            this.qr_path = qr_path;
            this.folder_path = folder_path;
            this.json_b = json_b;
            if (tr_type==1 || tr_type==2)
            {
                Print(printerName, Print_BILL);
            }
           

        }
        /// <summary>
        /// Only qr_path and folder_path are replaced; the bill fields keep whatever an earlier
        /// Print stored.
        /// </summary>
        public void Print_barcode(string printerName,  string qr_path, string folder_path)
        {
            this.qr_path = qr_path;
            this.folder_path = folder_path;
            Print(printerName, Print_BARCODE);
        }

        /// <summary>
        /// Divides page_width by the measured width of chr in the small font and repeats chr for
        /// half that count, rounded up. For example, page_width 283 and a 2.5-wide character give
        /// no_char 113.2 and 57 copies.
        /// </summary>
        private string get_line_char(string chr,Graphics g)
        {
            SizeF chr_size = g.MeasureString(chr, new Font(FontFamily.GenericSansSerif, fnt_s, FontStyle.Regular));
            no_char = PrintBase.page_width / chr_size.Width;
            string ret_val = "";
            for (int i = 0; i< no_char/2; i++)
            {
                ret_val += chr;
            }
            return ret_val;
        }

        /// <summary>
        /// Bytes that do not hold a valid image make the Bitmap constructor throw
        /// ArgumentException.
        /// </summary>
        public Bitmap ByteArrayToImage(byte[] byteArrayIn)
        {
            using (var ms = new MemoryStream(byteArrayIn))
            using (var image = new Bitmap(ms))
            {
                // A copy, so the bitmap no longer needs the stream once it is closed.
                return new Bitmap(image);
            }
        }

        private void Print_BILL(Graphics g)
        {

            // Any exception from here on is appended to error.txt and swallowed, so the page ends
            // with whatever was drawn and the base Print sees no error.
            try
            {
                float y = 0;
                // Gap in millimetres added between blocks, read again on every page.
                float row_y = float.Parse(ConfigurationManager.AppSettings["thr_empty_line"]);

                // The logo, title, customer, address, gsm and tax number lines are drawn only when
                // bill_no is set.
                if (json_b.bill_no != null)
                {
                    if (json_b.logo!=null)
                    {
                        // Invalid Base64 throws FormatException, which the catch below logs.
                        Byte[] bytes = System.Convert.FromBase64String(json_b.logo);
                        if (bytes != null)
                        {
                            Bitmap bitmap_ = ByteArrayToImage(bytes);

                            // page_width * 3 / 4 is integer arithmetic done before the float
                            // conversion, so 283 gives 212, not 212.25; the box is measured in
                            // pixels of the new bitmap.
                            float boundingBoxDimensions = (PrintBase.page_width*3/4);
                            float heightBoundingBox = (PrintBase.page_width * 3 / 4);

                            // Figure out resize factor
                            float resizeFactor = Math.Min(boundingBoxDimensions / bitmap_.Width, heightBoundingBox / bitmap_.Height);
                            // Math.Min keeps the aspect ratio so the longer side fills the box: a
                            // 400×200 logo in a 212 box gets factor 0.53 and becomes 212×106.
                            int new_width=(int)(bitmap_.Width * resizeFactor);
                            int new_height=(int)(bitmap_.Height * resizeFactor);


                            SolidBrush brush = new SolidBrush(Color.Transparent); // set the transparent brush
                            Bitmap bmp = new Bitmap(new_width, new_height); // create the image
                            Graphics g_m = Graphics.FromImage(bmp); // create the graphics

                            g_m.FillRectangle(brush,new RectangleF(0,0, boundingBoxDimensions, heightBoundingBox));  // clear the image

                            g_m.DrawImage(bitmap_, 0, 0, new_width, new_height);
                            g_m.Dispose();
                            brush.Dispose();


                            // folder_path is joined by plain concatenation, so it must end with a
                            // separator. The file is overwritten on each bill and then read back
                            // by DrawQR_code.
                            bmp.Save(folder_path + "logo.jpg");
                            bmp.Dispose();
                            bitmap_.Dispose();
                            // The logo's left edge sits one eighth of the printable width in from
                            // the left, truncated to whole millimetres.
                            DrawQR_code(g, (int)(width / 8), y, folder_path + "logo.jpg");
                            // y jumps to a fixed three quarters of the width instead of the
                            // image's measured height, so width 72 puts the next row at 54 mm.
                            y = width*3/4;
                        }
                    }
                   
                    // A qr_path of "0" means no QR. Here it picks the sale or purchase title
                    // instead of the simplified tax invoice title; it also hides the tax number
                    // row and skips the QR image at the end.
                    if (!qr_path.Equals("0"))
                    {
                        // Tax
                        y += DrawTextColumns(g, y,

                      new TextColumn("فاتورة ضريبية مبسطة", relativeWidth: 1.0f, alignment: StringAlignment.Center, fnt_h)
                      );

                     
                        // row space
                        y += row_y;
                    }
                    else
                    {
                        // Any value other than "1" is treated as a purchase. The title text goes
                        // to tr_title, so the field keeps its value for a later print.
                        string tr_title;
                        if (json_b.tr_type == "1")
                        {
                            tr_title = "فاتورة بيع";
                        }
                        else
                        {
                            tr_title = "فاتورة شراء";
                        }
                      
                        // normal bill
                        y += DrawTextColumns(g, y,

                                          new TextColumn(tr_title, relativeWidth: 1.0f, alignment: StringAlignment.Center, fnt_h)
                                          );
                       
                        // row space
                        y += row_y;
                    }
                   


                    // Each of these lines is centred and wrapped to the full width, adding the
                    // height of its text.
                    y += DrawTextColumns(g, y,
                        new TextColumn(json_b.cus_name, relativeWidth: 1.0f, alignment: StringAlignment.Center, fnt_h));
                  
                    y += DrawTextColumns(g, y,
                        new TextColumn(json_b.address, relativeWidth: 1.0f, alignment: StringAlignment.Center, fnt_h));
                    
                   
                    y += DrawTextColumns(g, y,
                        new TextColumn(json_b.gsm, relativeWidth: 1.0f, alignment: StringAlignment.Center, fnt_h));
                   
                    // Needs a tax_no of at least two characters and a QR. The value takes the left
                    // half and the label the right half, both aligned to the far edge of their
                    // column.
                    if (json_b.tax_no != null && json_b.tax_no.Length>1 && !qr_path.Equals("0"))
                    {
                        y += DrawTextColumns(g, y,
                          new TextColumn(json_b.tax_no, relativeWidth: 0.5f, alignment: StringAlignment.Far, fnt_s),
                          new TextColumn(":الرقم الضريبي", relativeWidth: 0.5f, alignment: StringAlignment.Far, fnt_h));
                    }
                }
                // row space
                y += row_y;

                // Without items the method returns inside the try, so no totals, QR or Finish log
                // line are written.
                if (json_b.items == null || json_b.items.Count == 0)
                    return;

                // A null cus_name skips the bill details and item table, yet the totals below
                // still print.
                if (json_b.cus_name != null && json_b.items.Count > 0)
                {
                    string bill_no = json_b.bill_no;
                    string bill_date = json_b.bill_date;
                    string bill_cus = json_b.cus_name;
                    string bill_time = json_b.bill_time;
                    string bill_pro = json_b.bill_pro;

                 
                    y += DrawTextColumns(g, y,
                        new TextColumn(bill_pro, relativeWidth: 1f, alignment: StringAlignment.Center, fnt_s));
                    // Widths above 49 mm fit date and number on one 60/40 line; narrower widths
                    // give each its own value and label row. For example, 72 mm uses one line and
                    // 48 mm uses two.
                    if (width> 49)
                    {
                        y += DrawTextColumns(g, y,
                   new TextColumn(bill_date + ": التاريخ", relativeWidth: 0.6f, alignment: StringAlignment.Far, fnt_s),
                   new TextColumn(bill_no + " :رقم الفاتورة", relativeWidth: 0.4f, alignment: StringAlignment.Far, fnt_s));
                    }
                    else
                    {
                        y += DrawTextColumns(g, y,
                   new TextColumn( bill_date, relativeWidth: 0.5f, alignment: StringAlignment.Far, fnt_s),
                   new TextColumn(":التاريخ", relativeWidth: 0.5f, alignment: StringAlignment.Far, fnt_h));


                        y += DrawTextColumns(g, y,
                  new TextColumn(bill_no, relativeWidth: 0.5f, alignment: StringAlignment.Far, fnt_s),
                  new TextColumn(":رقم الفاتورة", relativeWidth: 0.5f, alignment: StringAlignment.Far, fnt_h));
                    }
              
                    
                    y += DrawTextColumns(g, y,
                new TextColumn(bill_time, relativeWidth: 0.5f, alignment: StringAlignment.Far, fnt_s),
                new TextColumn(":الوقت", relativeWidth: 0.5f, alignment: StringAlignment.Far, fnt_h));

                    y += DrawTextColumns(g, y,
                        new TextColumn(bill_cus, relativeWidth: 1f, alignment: StringAlignment.Center, fnt_s));

                    y += row_y;
                    // Draw_line returns y without adding to it, so the column headings start on
                    // the line itself.
                    Draw_line(g, y);
                    // border line

                    y += DrawTextColumns(g, y,
                            new TextColumn("المجموع", relativeWidth: 0.25f, alignment: StringAlignment.Near, fnt_h),
                            new TextColumn("السعر", relativeWidth: 0.25f, alignment: StringAlignment.Near, fnt_h),
                            new TextColumn("الكمية", relativeWidth: 0.20f, alignment: StringAlignment.Near, fnt_h),
                            new TextColumn("الصنف", relativeWidth: 0.30f, alignment: StringAlignment.Far, fnt_h)
                            );


                    // Item rows use the same shares as the headings, 0.25, 0.25, 0.20 and 0.30,
                    // which fill the width; decimals are formatted with the current culture.
                    for (int i = 0; i < json_b.items.Count; i++)
                    {
                     
                        string name = (json_b.items[i].name);

                        y += DrawTextColumns(g, y,
                             new TextColumn(json_b.items[i].total.ToString(), relativeWidth: 0.25f, alignment: StringAlignment.Near, fnt_s),
                             new TextColumn(json_b.items[i].unit_price.ToString(), relativeWidth: 0.25f, alignment: StringAlignment.Near, fnt_s),
                             new TextColumn(json_b.items[i].qty.ToString(), relativeWidth: 0.20f, alignment: StringAlignment.Near, fnt_s),
                             new TextColumn(name, relativeWidth: 0.30f, alignment: StringAlignment.Far, fnt_s)
                             );
                    }



                }
                // row space
                y += row_y;

                // row space 
                y += row_y;

                // border line
                Draw_line(g, y);

                // Printed whenever items exist, even when cus_name was null.
                y += DrawTextColumns(g, y,
                        new TextColumn(json_b.total.ToString(), relativeWidth: 0.7f, alignment: StringAlignment.Far, fnt_s),
                        new TextColumn(" :الإجمالي ", relativeWidth: 0.3f, alignment: StringAlignment.Far, fnt_h));
                
                // Only the exact text "0" hides the row, so "0.00" still prints it. A null
                // d_amount throws on ToString and ends the page through the catch; the tax row
                // below follows the same rule.
                if (json_b.d_amount.ToString()!="0")
                {
                    y += DrawTextColumns(g, y,
                      new TextColumn(json_b.d_amount.ToString(), relativeWidth: 0.7f, alignment: StringAlignment.Far, fnt_s),
                      new TextColumn(" :الخصم ", relativeWidth: 0.3f, alignment: StringAlignment.Far, fnt_s));
                }

                if (json_b.tax_amount.ToString() != "0")
                {
                    y += DrawTextColumns(g, y,
                        new TextColumn(json_b.tax_amount.ToString(), relativeWidth: 0.7f, alignment: StringAlignment.Far, fnt_s),
                        new TextColumn(" :الضريبة ", relativeWidth: 0.3f, alignment: StringAlignment.Far, fnt_s));
                }
               
                // The net row is shown when the total and amount strings differ, and it prints the
                // amount.
                if (json_b.total.ToString() != json_b.amount.ToString())
                {
                    y += DrawTextColumns(g, y,
                        new TextColumn(json_b.amount.ToString(), relativeWidth: 0.7f, alignment: StringAlignment.Far, fnt_s),
                        new TextColumn(" :الصافي ", relativeWidth: 0.3f, alignment: StringAlignment.Far, fnt_h));
                }
              
                y += row_y;

                // row space
                y += row_y;

                // remarks also decides, further down, whether the control-character line is
                // printed.
                string remarks = json_b.remarks;
                if (remarks != null && remarks.Length > 0)
                {
                    // row space
                    y += DrawTextColumns(g, y,
                          new TextColumn(remarks, relativeWidth: 1.0f, alignment: StringAlignment.Center, fnt_s2));
                }
                y += row_y;
                // row space
                y += row_y;
            
            if (!qr_path.Equals("0"))
            {
                    // The file at qr_path must exist, or new Bitmap throws and the catch logs it;
                    // the source file stays locked until this bitmap is disposed.
                    Bitmap bitmap_ = new Bitmap(qr_path);

                    float boundingBoxDimensions =(PrintBase.page_width * 3 / 4);
                    float heightBoundingBox = (PrintBase.page_width * 3 / 4);

                    // Figure out resize factor
                    float resizeFactor = Math.Min(boundingBoxDimensions / bitmap_.Width, heightBoundingBox / bitmap_.Height);
                    int new_width = (int)(bitmap_.Width * resizeFactor);
                    int new_height = (int)(bitmap_.Height * resizeFactor);


                    SolidBrush brush = new SolidBrush(Color.Transparent); // set the transparent brush
                    Bitmap bmp = new Bitmap(new_width, new_height); // create the image
                    Graphics g_m = Graphics.FromImage(bmp); // create the graphics

                    g_m.FillRectangle(brush, new RectangleF(0, 0, boundingBoxDimensions, heightBoundingBox));  // clear the image

                    g_m.DrawImage(bitmap_, 0, 0, new_width, new_height);
                    g_m.Dispose();
                    brush.Dispose();


                    // Replace changes every ".png" in the path, e.g. C:\qr\a.png becomes
                    // C:\qr\a_.png; the scaled copy is saved there and drawn from that file.
                    bmp.Save(qr_path.Replace(".png","_.png"));
                    bmp.Dispose();
                    bitmap_.Dispose();





                    // y is not advanced by the QR's height, so the next line starts only two row
                    // gaps below the QR's top edge.
                    DrawQR_code(g, (int)(width / 8), y, qr_path.Replace(".png", "_.png"));

            }

                // row space
                y += row_y;
                y += row_y;

                // Same remarks test as above, so the control line appears only when remarks are
                // present.
                if (remarks != null && remarks.Length > 0)
                {
                   y += DrawTextColumns(g, y,
                 new TextColumn("\u001B" + "i", relativeWidth: 1.0f, alignment: StringAlignment.Center, fnt_s2)); // ESC i
                }

                // Reached only when the whole bill was drawn; error.txt sits in the folder
                // Program.get_path returns.
                using (StreamWriter writer = File.AppendText(Program.get_path() + "\\error.txt")) { writer.Write("\n" + DateTime.Now + ":Finish"); writer.Close(); }
            }
            catch (Exception ex)
            {
                // The message is logged with an ERROR1 prefix and the exception is not rethrown.
                using (StreamWriter writer = File.AppendText(Program.get_path() + "\\error.txt")) { writer.Write("\nERROR1:" + DateTime.Now + ":" + ex.Message); writer.Close(); }
            }
        }

        /// <summary>
        /// Tiles copies of one QR image across the page. There is no try here, so a missing setting
        /// or image file throws out of the page event into the base Print, which writes it to the
        /// console and rethrows.
        /// </summary>
        private void Print_BARCODE(Graphics g) {
            float each_row = float.Parse(ConfigurationManager.AppSettings["thr_each_row"]);
            float cells_cnt = float.Parse(ConfigurationManager.AppSettings["thr_cells_cnt"]);
            float cell_w = float.Parse(ConfigurationManager.AppSettings["thr_cell_w"]);
            float cell_h = float.Parse(ConfigurationManager.AppSettings["thr_cell_h"]);
            float cell_padding = float.Parse(ConfigurationManager.AppSettings["thr_cell_padding"]);
            // Only half the configured padding is used, both as the margin and as the gap between
            // cells.
            cell_padding = cell_padding / 2;
            // Converts millimetres to hundredths of an inch, the inverse of the base width
            // conversion, so 40 becomes about 157.5.
            cell_w = ((cell_w) / 2.539993f) * 10;
            cell_h = ((cell_h) / 2.539993f) * 10;
            cell_padding = ((cell_padding) / 2.539993f) * 10;
            // The page handler sets millimetres; the cells are placed in the printer's own unit,
            // hundredths of an inch, like page_width.
            g.PageUnit = GraphicsUnit.Display;
            float y = cell_padding;
            float x = cell_padding;
            if (!qr_path.Equals("0"))
            {
                Bitmap bitmap_ = new Bitmap(qr_path);
                float boundingBoxDimensionsw = cell_w;
                float heightBoundingBoxh = cell_h;
                // Figure out resize factor
                float resizeFactor = Math.Min(boundingBoxDimensionsw / bitmap_.Width, heightBoundingBoxh / bitmap_.Height);
                // These locals shadow the base width field only inside this block; the
                // DrawTextColumns call at the end still uses the base value.
                int width = (int)(bitmap_.Width * resizeFactor);
                int height = (int)(bitmap_.Height * resizeFactor);


                SolidBrush brush = new SolidBrush(Color.Transparent); // set the transparent brush
                Bitmap bmp = new Bitmap(width, height); // create the image
                Graphics g_m = Graphics.FromImage(bmp); // create the graphics

                g_m.FillRectangle(brush, new RectangleF(0, 0, boundingBoxDimensionsw, heightBoundingBoxh));  // clear the image

                g_m.DrawImage(bitmap_, 0, 0, width, height);
                g_m.Dispose();
                brush.Dispose();


                bmp.Save(qr_path.Replace(".png", "_.png"));
                bmp.Dispose();
                bitmap_.Dispose();
                // cells_cnt sets how many copies are drawn, each_row how many go in a row.
                for (int i = 0; i < cells_cnt; i++) {
                    // Each copy reloads the saved file. After every each_row cells, or when the
                    // next left edge passes page_width, x returns to the margin and y moves down
                    // one cell plus padding. Only the left edge is tested, so a cell can overrun
                    // the right side. With cells_cnt 5 and each_row 2, the rows hold 2, 2 and 1
                    // copies.
                    DrawQR_code_(g, x, y, qr_path.Replace(".png", "_.png"));
                    x += boundingBoxDimensionsw + cell_padding;
                    if ((i + 1) % each_row == 0)
                    {
                        x = (cell_padding);
                        y = y + heightBoundingBoxh + cell_padding;
                    }
                    if ( x> PrintBase.page_width)
                    {
                        x = (cell_padding);
                       y = y + heightBoundingBoxh + cell_padding;
                    }
                }
                

           }

            // Drawn at the current y after the tiles, even when qr_path is "0", in which case it
            // is the only thing on the page.
            y += DrawTextColumns(g, y,
          new TextColumn("\u001B" + "i", relativeWidth: 1.0f, alignment: StringAlignment.Center, fnt_s2)); // ESC i
        }
    }
}
