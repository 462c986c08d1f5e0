// A stand-in for the WebView2 runtime (Microsoft Edge), which can't run off Windows: in place of the
// browser's printing, this writes the page's text as a PDF, in a non-embedded Japanese CID font
// (Adobe-Japan1, UniJIS-UCS2-H), on pages of the size and margins of the print settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2
{
    static class PdfWriter
    {
        const double FontSize = 10.5, Leading = 16;

        /// <summary>
        /// ShouldPrintBackgrounds and ShouldPrintHeaderAndFooter are not read, so no header, footer
        /// or background is drawn, where WebView2 prints them when they are set.
        /// </summary>
        public static byte[] Write(string text, CoreWebView2PrintSettings settings)
        {
            double width = settings.PageWidth * 72, height = settings.PageHeight * 72;
            if (settings.Orientation == CoreWebView2PrintOrientation.Landscape) (width, height) = (height, width);
            double left = settings.MarginLeft * 72, top = settings.MarginTop * 72;
            List<string> lines = Wrap(text.Replace("\t", "    "), (width - left - settings.MarginRight * 72) / FontSize);
            int perPage = Math.Max(1, (int)((height - top - settings.MarginBottom * 72) / Leading));
            int pageCount = Math.Max(1, (lines.Count + perPage - 1) / perPage);

            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Count " + pageCount + " /Kids [" +
                    string.Join(" ", Enumerable.Range(0, pageCount).Select(i => (6 + 2 * i) + " 0 R")) + "] >>",
                "<< /Type /Font /Subtype /Type0 /BaseFont /HeiseiKakuGo-W5 /Encoding /UniJIS-UCS2-H /DescendantFonts [4 0 R] >>",
                "<< /Type /Font /Subtype /CIDFontType0 /BaseFont /HeiseiKakuGo-W5 " +
                    "/CIDSystemInfo << /Registry (Adobe) /Ordering (Japan1) /Supplement 2 >> /FontDescriptor 5 0 R /DW 1000 /W [1 95 500] >>",
                "<< /Type /FontDescriptor /FontName /HeiseiKakuGo-W5 /Flags 4 /FontBBox [-92 -250 1010 922] " +
                    "/ItalicAngle 0 /Ascent 880 /Descent -120 /CapHeight 700 /StemV 80 >>",
            };
            for (int p = 0; p < pageCount; p++)
            {
                var content = new StringBuilder("BT /F1 " + Num(FontSize) + " Tf " + Num(Leading) + " TL " +
                    Num(left) + " " + Num(height - top - FontSize) + " Td\n");
                foreach (string line in lines.Skip(p * perPage).Take(perPage))
                    content.Append('<').Append(string.Concat(line.Select(c => ((int)c).ToString("X4")))).Append("> Tj T*\n");
                content.Append("ET");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Num(Math.Round(width)) + " " + Num(Math.Round(height)) +
                    "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (7 + 2 * p) + " 0 R >>");
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }

            // Everything is ASCII, so string lengths are byte offsets.
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Breaks each line where it would pass the given width in ems (ASCII is half an em wide).</summary>
        static List<string> Wrap(string text, double ems)
        {
            var lines = new List<string>();
            foreach (string line in text.Split('\n'))
            {
                int start = 0;
                double used = 0;
                for (int i = 0; i < line.Length; i++)
                {
                    double w = line[i] < 0x80 ? 0.5 : 1;
                    if (used + w > ems && i > start) { lines.Add(line.Substring(start, i - start)); start = i; used = 0; }
                    used += w;
                }
                lines.Add(line.Substring(start));
            }
            return lines;
        }
    }
}
