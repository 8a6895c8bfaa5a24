/*
 * Prints one image file to a named printer. The constructor loads the bitmap, sets the document's
 * margins, orientation, copies and printer, and adds a page handler that draws the image. Fire
 * sets the copy count, prints, and reports through a callback unless printing was cancelled. It
 * then disposes the document, which disposes the bitmap through the Disposed handler.
 */
using System;
using System.Drawing.Printing;
using System.IO;

namespace Printer
{
    public class PrintTask
    {
        public PrintDocument PrintDoc { get; private set; }

        /// <summary>
        /// The bitmap stays open for the document's lifetime because each page event draws from it;
        /// Fire disposes the document, and with it the bitmap, once printed.
        /// </summary>
        public PrintTask(string imgPath, string printerName, Margins margins = null)
        {
            var image = new System.Drawing.Bitmap(imgPath);

            PrintDoc = new PrintDocument();
            PrintDoc.Disposed += (sender, e) => image.Dispose();
            // Captured before the printer name is set, so this is the default printer's paper
            // size, in hundredths of an inch.
            var size = PrintDoc.DefaultPageSettings.PaperSize;
            // Null margins become zero margins, so MarginBounds covers the whole page rectangle.
            if (margins == null)
            {
                margins = new Margins(0, 0, 0, 0);
            }
            PrintDoc.DefaultPageSettings.Margins = margins;
            PrintDoc.DefaultPageSettings.Landscape = false;
            PrintDoc.DefaultPageSettings.PrinterSettings.Copies = 1;
            PrintDoc.DefaultPageSettings.PrinterSettings.PrinterName = printerName;
            PrintDoc.DocumentName = Path.GetFileName(imgPath);
            PrintDoc.PrintPage += (sender, e) =>
            {
                float hmm = size.Width * 100 / image.HorizontalResolution;
                float vmm = size.Height * 100 / image.VerticalResolution;
                var width = hmm / e.PageBounds.Width;
                var height = vmm / e.PageBounds.Height;


                if (width > 1 || height > 1)
                {
                    if (width > height)
                    {
                        hmm /= width;
                        vmm /= width;
                    }
                    else
                    {
                        hmm /= height;
                        vmm /= height;
                    }
                }
                hmm = (int)Math.Round(hmm, 0);
                vmm = (int)Math.Round(vmm, 0);
                if (hmm > size.Width)
                {
                    hmm = size.Width;
                }
                if (vmm > size.Height)
                {
                    vmm = size.Height;
                }

                // The image is stretched to fill MarginBounds, so its aspect ratio is not kept.
                // HasMorePages is left false, so one page prints.
                e.Graphics.DrawImage(image, e.MarginBounds);
            };
        }

        /// <summary>
        /// Each call adds handlers to the same document, and the document is disposed before
        /// returning.
        /// </summary>
        public bool Fire(Action<int> onSuccessPrint = null, int count = 1)
        {
            PrintDoc.QueryPageSettings += (sender, e) =>
            {
                // Sets the copy count given to Fire for every page.
                PrintDoc.PrinterSettings.Copies = (short)count;
            };
            int success = 0;
            PrintDoc.BeginPrint += (sender, e) =>
            {

            };
            PrintDoc.EndPrint += (sender, e) =>
            {
                // The callback runs only when the print job was not cancelled.
                if (!e.Cancel)
                {
                    onSuccessPrint?.Invoke(success);
                }
            };
            // The finally block disposes the document, and so the bitmap, even when Print throws.
            try
            {
                PrintDoc.Print();
            }
            finally
            {
                PrintDoc.Dispose();
            }
            return false;
        }
    }
}
