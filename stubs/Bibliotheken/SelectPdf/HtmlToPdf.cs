// Stand-in for the SelectPdf HTML renderer (not served here): no layout engine. It writes the
// text of the HTML, line by line, in the standard font Helvetica onto real A4 PDF pages.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SelectPdf
{
    public enum PdfPageSize { A4 }

    public enum PdfPageOrientation { Portrait }

    public enum RenderingEngine { WebKitRestricted }

    public static class GlobalProperties
    {
        // Stored only; the stand-in checks no licence.
        public static string LicenseKey { get; set; }
    }

    public class HtmlToPdfOptions
    {
        public int MarginTop { get; set; }
        public int MarginRight { get; set; }
        public int MarginBottom { get; set; }
        public int MarginLeft { get; set; }
        public PdfPageSize PdfPageSize { get; set; }
        public PdfPageOrientation PdfPageOrientation { get; set; }
        public RenderingEngine RenderingEngine { get; set; }
        public int WebPageWidth { get; set; }
    }

    public class HtmlToPdf
    {
        private const float Breite = 595, Hoehe = 842, Schrift = 10, Zeilenabstand = 13, Rand = 40;

        public HtmlToPdfOptions Options { get; } = new HtmlToPdfOptions();

        /// <summary>
        /// Ignores baseUrl and the options for page size, orientation, rendering engine and web
        /// page width. Pages are always A4 portrait and no images or style sheets are loaded,
        /// whereas SelectPdf applies these options and resolves relative links against baseUrl.
        /// </summary>
        public PdfDocument ConvertHtmlString(string html, string baseUrl)
        {
            // Adds a fixed border of 40 points to each margin, so margins of 0 still leave white
            // space, unlike SelectPdf, where only the margins that are set apply.
            float links = Rand + Options.MarginLeft, oben = Rand + Options.MarginTop;
            int zeichenProZeile = (int)((Breite - links - Rand - Options.MarginRight) / (Schrift * 0.5f));
            int zeilenProSeite = (int)((Hoehe - oben - Rand - Options.MarginBottom) / Zeilenabstand);
            List<string> zeilen = TextZeilen(html).SelectMany(z => Umbrechen(z, zeichenProZeile)).ToList();
            List<byte[]> seiten = new List<byte[]>();
            for (int start = 0; start == 0 || start < zeilen.Count; start += zeilenProSeite)
            {
                StringBuilder inhalt = new StringBuilder(FormattableString.Invariant($"BT /F1 {Schrift} Tf {Zeilenabstand} TL {links} {Hoehe - oben} Td\n"));
                foreach (string zeile in zeilen.Skip(start).Take(zeilenProSeite))
                    inhalt.Append('(').Append(Escape(zeile)).Append(") Tj T*\n");
                inhalt.Append("ET");
                seiten.Add(WinAnsi(inhalt.ToString()));
            }
            return new PdfDocument(SchreibePdf(seiten));
        }

        /// <summary>
        /// The text of the body: block ends become line breaks, table cells are set apart by spaces.
        /// </summary>
        private static IEnumerable<string> TextZeilen(string html)
        {
            string text = Regex.Replace(html, @"<(head|style|script)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|tr|h\d|li|table|thead|tbody)\s*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</t[dh]\s*>", "   ", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Replace('\u00A0', ' ');
            return text.Split('\n').Select(z => Regex.Replace(z, " {4,}", "   ").Trim()).Where(z => z.Length > 0);
        }

        private static IEnumerable<string> Umbrechen(string zeile, int laenge)
        {
            while (zeile.Length > laenge)
            {
                int schnitt = zeile.LastIndexOf(' ', laenge);
                if (schnitt <= 0)
                    schnitt = laenge;
                yield return zeile.Substring(0, schnitt);
                zeile = zeile.Substring(schnitt).TrimStart();
            }
            yield return zeile;
        }

        private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        // WinAnsiEncoding at 0x80..0x9F; the rest of it follows Latin-1.
        private const string WinAnsi80 = "€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008DŽ\u008F\u0090‘’“”•–—˜™š›œ\u009DžŸ";

        private static byte[] WinAnsi(string text) =>
            text.Select(c => WinAnsi80.IndexOf(c) is int i and >= 0 ? (byte)(0x80 + i) : c <= 0xFF ? (byte)c : (byte)'?').ToArray();

        private static byte[] SchreibePdf(List<byte[]> seiten)
        {
            MemoryStream pdf = new MemoryStream();
            List<long> offsets = new List<long>();
            void Schreibe(string text) => pdf.Write(Encoding.ASCII.GetBytes(text));
            void Objekt(string inhalt, byte[] stream = null)
            {
                offsets.Add(pdf.Position);
                Schreibe($"{offsets.Count} 0 obj\n{inhalt}\n");
                if (stream != null)
                {
                    Schreibe("stream\n");
                    pdf.Write(stream);
                    Schreibe("\nendstream\n");
                }
                Schreibe("endobj\n");
            }

            Schreibe("%PDF-1.4\n");
            // Objects: 1 catalog, 2 page tree, 3 font, then page and content for each page.
            string kids = string.Join(" ", seiten.Select((_, i) => $"{4 + 2 * i} 0 R"));
            Objekt("<< /Type /Catalog /Pages 2 0 R >>");
            Objekt($"<< /Type /Pages /Kids [{kids}] /Count {seiten.Count} >>");
            Objekt("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int i = 0; i < seiten.Count; i++)
            {
                Objekt(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Breite} {Hoehe}] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>"));
                Objekt($"<< /Length {seiten[i].Length} >>", seiten[i]);
            }
            long xref = pdf.Position;
            Schreibe($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
            foreach (long offset in offsets)
                Schreibe(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            Schreibe($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return pdf.ToArray();
        }
    }

    public class PdfDocument
    {
        private byte[] inhalt;

        internal PdfDocument(byte[] inhalt) => this.inhalt = inhalt;

        public void Save(Stream stream) => stream.Write(inhalt);

        // Releases the rendered document; it cannot be saved afterwards.
        public void Close() => inhalt = null;
    }
}
