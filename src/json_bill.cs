/*
 * Carries one bill for printing: header and customer strings, amounts held as text, and item rows
 * as invoice_item, all read field by field by ReceiptPrint. items starts as an empty list, so its
 * Count can be read unless it is set to null. Compress and Decompress make a text round trip,
 * UTF-8 then raw Deflate then Base64 and back, and touch none of the fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

public class json_bill
{
    public string logo;
    public string title;
    public string name;
    public string address;
    public string gsm;
    public string tax_no;
    public string comp_name;
    public string bill_no;
    public string bill_date;
    public string bill_cus;
    public string bill_time;
    public string bill_pro;
    public string cus_name;
    public string tr_type;
    public string amount;
    public string d_amount;
    public string tax_amount;
    public string total;
    public string remarks;
    public string qr;
    public List<invoice_item> items = new List<invoice_item>();

 
    /// <summary>
    /// The output is raw Deflate without a zlib or gzip header, so Decompress or another raw
    /// Deflate reader is needed to read it back. A null input makes GetBytes throw.
    /// </summary>
    public string Compress(string uncompressedString)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(uncompressedString);

        byte[] compressedBytes;

        using (var uncompressedStream = new MemoryStream(bytes))
        {
            using (var compressedStream = new MemoryStream())
            {
                // setting the leaveOpen parameter to true to ensure that compressedStream will not be closed when compressorStream is disposed
                // this allows compressorStream to close and flush its buffers to compressedStream and guarantees that compressedStream.ToArray() can be called afterward
                using (var compressorStream = new DeflateStream(compressedStream, CompressionLevel.Optimal, true))
                {
                    uncompressedStream.CopyTo(compressorStream);
                }

                // call compressedStream.ToArray() after the enclosing DeflateStream has closed and flushed its buffer to compressedStream
                compressedBytes = compressedStream.ToArray();
            }
        }


        return Convert.ToBase64String(compressedBytes);
    }

    /// <summary>
    /// Invalid Base64 throws FormatException, and data that is not valid Deflate throws
    /// InvalidDataException. Disposing the DeflateStream also closes compressedStream.
    /// </summary>
    public string Decompress(string compressedString)
    {
        byte[] decompressedBytes;

        var compressedStream = new MemoryStream(Convert.FromBase64String(compressedString));

        using (var decompressorStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
        {
            using (var decompressedStream = new MemoryStream())
            {
                decompressorStream.CopyTo(decompressedStream);

                decompressedBytes = decompressedStream.ToArray();
            }
        }


        return Encoding.UTF8.GetString(decompressedBytes);
    }

}
/// <summary>
/// One bill line. ReceiptPrint prints name, qty, unit_price and total, while id, unit_code, tax and
/// disc are only carried.
/// </summary>
public class invoice_item
{
    public string id;
    public string name;
    public string unit_code;
    public decimal qty;
    public decimal unit_price;
    public decimal total;
    public decimal tax;
    public decimal disc;
    public invoice_item() { }
    public invoice_item(string id, string name, string unit_code, decimal qty, decimal unit_price, decimal total, decimal tax, decimal disc)
    {
        this.id = id;
        this.name = name;
        this.unit_code = unit_code;
        this.qty = qty;
        this.unit_price = unit_price;
        this.total = total;
        this.tax = tax;
        this.disc = disc;
    }
}
