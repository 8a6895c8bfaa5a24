/*
 * Describes one cell of a printed row: its text, share of the printable width, alignment and font
 * size in points. Each new TextColumn appends its text to error.txt under Program.get_path().
 */
using System.Drawing;
using System.IO;


namespace Printer
{
    public class TextColumn
    {
        public string Text { get; set; }
        public float RelativeWidth { get; set; }
        public StringAlignment Alignment { get; set; }
        public float FontSize { get; set; }
        public TextColumn(string text, float relativeWidth = 1.0f, StringAlignment alignment = StringAlignment.Near
            , float fontSize=10)
        {
            File.AppendAllText(Program.get_path() + "\\error.txt", "\nText:" + text);
            Text = text;
            RelativeWidth = relativeWidth;
            Alignment = alignment;
            FontSize = fontSize;
        }
    }
}
