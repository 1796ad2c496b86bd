/*
 * Turns an ERechnung into a PDF: GeneratePdfStream loads the client's HTML template, fills its %…%
 * placeholders with recipient, date, subject, texts and tax IDs, and renders it with SelectPdf's
 * HtmlToPdf. BuildHtmlPositionen supplies the position table with totals and VAT rows, and
 * FormatMehrzeiligenText turns line breaks into <br /> for both. LicenseManager must hold the
 * SelectPdf key before any call.
 */
using ERechnungMain;
using SelectPdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace ElektronischeRechnungCreatePDF
{
    class ERechnungCreatePDF
    {
        /// <summary>
        /// Fills the client template {pfadVorlage}/{mandantenID}.html and renders it to an A4
        /// portrait PDF. Throws if the license key is empty or the template is missing. The
        /// returned stream is not rewound.
        /// </summary>
        public static MemoryStream GeneratePdfStream(ERechnungMain.ERechnung rechnung, string pfadVorlage, int mandantenID, Dictionary<decimal, decimal> UStInformationen, bool LangerDateiname = true)
        {
            // The key is copied into SelectPdf's global setting on every call, so it must be set
            // beforehand.
            if (string.IsNullOrEmpty(LicenseManager.licenseKeySelectPDF))
                throw new Exception("Fehlender Lizenkey");
            GlobalProperties.LicenseKey = LicenseManager.licenseKeySelectPDF;
            string currentDirectory = Environment.CurrentDirectory;
            string templateFilePath = Path.Combine(pfadVorlage, mandantenID.ToString() + ".html");
            string templateContent;
            if (File.Exists(templateFilePath))
            {
                templateContent = File.ReadAllText(templateFilePath);
            }
            else
                throw new FileNotFoundException(templateFilePath);

            // StringBuilder.Replace fills every occurrence, so a placeholder may appear several
            // times in the template.
            StringBuilder html = new StringBuilder(templateContent);
            html.Replace("%Empfänger%", rechnung.GetRechnungsempfaengerMitAdresse());
            // The format after the colon starts with a space, so the date is inserted with a
            // leading space.
            html.Replace("%Rechnungsdatum%", $"{rechnung.getRechnungsDatum(): dd.MM.yyyy}");
            string Artname = "Rechnung";
            // Only "CreditNote" gives Gutschrift; "Invoice", any other value and null all give
            // Rechnung.
            switch (rechnung.getArt())
            {
                case "Invoice":
                    Artname = "Rechnung";
                    break;
                case "CreditNote":
                    Artname = "Gutschrift";
                    break;
                default:
                    Artname = "Rechnung";
                    break;
            }
            html.Replace("%BLLogoPath%", Path.Combine(pfadVorlage, "711.jpg"));

            html.Replace("%Betreffzeile%", $"{Artname} {rechnung.getRechnungsnummer()}");
            html.Replace("%Einleitung%", FormatMehrzeiligenText(rechnung.GetEinleitungstext()));
            html.Replace("%Text%", "");
            // Without positions the whole table is left out, including totals, VAT rows and the
            // exemption reason, since BuildHtmlPositionen writes them together.
            if (rechnung.GetAnzahlPositionen() > 0)
            {
                var htmlpositionen = BuildHtmlPositionen(rechnung, UStInformationen);
                html.Replace("%Rechnungspositionen%", htmlpositionen.ToString());
            }
            else
            {
                html.Replace("%Rechnungspositionen%", "");
            }

            var steuerkennungen = WebUtility.HtmlEncode(rechnung.GetSteuerkennungen());
            html.Replace("%Steuerkennungen%", steuerkennungen);
            var grussformel = FormatMehrzeiligenText(rechnung.GetSchlusstext());
            // The check runs on the raw template, so a token carried in by an earlier replacement
            // text does not count. Templates without %Steuerkennungen% get the tax IDs after the
            // closing text, separated by <br />. Encoding them once above serves both paths.
            if (!templateContent.Contains("%Steuerkennungen%"))
                grussformel = grussformel + "<br />" + steuerkennungen;

            html.Replace("%Grussformel%", grussformel);

            HtmlToPdf converter = new HtmlToPdf();

            // Client 624 gets margins of 65 top and 20 elsewhere on a 600-pixel page width. Every
            // other client renders without margins, with the restricted WebKit engine and a
            // 1024-pixel width, so spacing comes from the template itself.
            switch (mandantenID)
            {
                case 624:
                    // Ränder
                    converter.Options.MarginTop = 65;
                    converter.Options.MarginRight = 20;
                    converter.Options.MarginBottom = 20;
                    converter.Options.MarginLeft = 20;
                    converter.Options.PdfPageSize = SelectPdf.PdfPageSize.A4;
                    converter.Options.WebPageWidth = 600;
                    break;
                default:
                    converter.Options.MarginTop = 0;
                    converter.Options.MarginRight = 0;
                    converter.Options.MarginBottom = 0;
                    converter.Options.MarginLeft = 0;
                    converter.Options.RenderingEngine = RenderingEngine.WebKitRestricted;
                    converter.Options.WebPageWidth = 1024;
                    break;
            }

            // Seitengröße
            converter.Options.PdfPageSize = SelectPdf.PdfPageSize.A4;
            converter.Options.PdfPageOrientation = PdfPageOrientation.Portrait;

            // Konvertieren
            PdfDocument document = converter.ConvertHtmlString(html.ToString(), Path.Combine(currentDirectory, pfadVorlage) + Path.DirectorySeparatorChar);

            MemoryStream stream = new MemoryStream();
            document.Save(stream);
            document.Close();
            return stream;
        }

        /// <summary>
        /// CRLF is replaced first, because in the other order "a\r\nb" would become "a\r&lt;br
        /// /&gt;b". For example, "a\r\nb\nc" gives "a&lt;br /&gt;b&lt;br /&gt;c", and null or empty
        /// gives "". Nothing is HTML-encoded here, so callers wanting escaped text encode before
        /// calling.
        /// </summary>
        private static string FormatMehrzeiligenText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            return text.Replace("\r\n", "<br />").Replace("\n", "<br />");
        }

        private static StringBuilder BuildHtmlPositionen(ERechnungMain.ERechnung rechnung, Dictionary<decimal, decimal> UStInformationen)
        {
            // The table has eight columns, and the extra-text and summary rows below are laid out
            // against this count.
            StringBuilder htmlBuilder = new();
            htmlBuilder.Append(@"<table style=""width: 900px"">");
            htmlBuilder.Append("<thead>");
            htmlBuilder.Append("<tr>");
            htmlBuilder.Append(@"<th style=""text-align:left; border-bottom: 1px solid;"">Postion</th>");
            htmlBuilder.Append(@"<th style=""text-align:left; border-bottom: 1px solid;"">Artikel</th>");
            htmlBuilder.Append(@"<th style=""text-align:right; border-bottom: 1px solid;"">Anzahl</th>");
            htmlBuilder.Append(@"<th style=""text-align:right; border-bottom: 1px solid;"">Preis (€)</th>");
            htmlBuilder.Append(@"<th style=""text-align:right; border-bottom: 1px solid;"">Rabatt (%)</th>");
            htmlBuilder.Append(@"<th style=""text-align:right; border-bottom: 1px solid;"">USt-<br/>Satz (%)</th>");
            htmlBuilder.Append(@"<th style=""text-align:right; border-bottom: 1px solid;"">Gesamt-<br/>Netto (€)</th>");
            htmlBuilder.Append(@"<th style=""text-align:right; border-bottom: 1px solid;"">Gesamt-<br/>Brutto (€)</th>");
            htmlBuilder.Append("</tr>");
            htmlBuilder.Append("</thead>");
            htmlBuilder.Append("<tbody>");
            for (int i = 1; i <= rechnung.GetAnzahlPositionen(); i++)
            {
                // Positions with an empty name are skipped together with their extra text. The
                // first cell still shows i, so with position 2 empty the table shows 1 and 3.
                if (!string.IsNullOrEmpty(rechnung.GetPositionsBezeichnung(i)))
                {


                    htmlBuilder.Append("<tr>");
                    htmlBuilder.Append(@"<td style=""border-bottom: 1px solid;"">" + i.ToString() + "</td>");
                    htmlBuilder.Append(@"<td style=""border-bottom: 1px solid;"">" + WebUtility.HtmlEncode(rechnung.GetPositionsBezeichnung(i)) + "</td>");
                    // " #,##0.00" keeps the leading space and uses the current culture's
                    // separators: 1234.5 gives " 1,234.50" under en-US and " 1.234,50" under
                    // de-DE.
                    htmlBuilder.Append(@"<td style=""border-bottom: 1px solid; text-align: right;"">" + $"{rechnung.GetPositionsAnzahl(i): #,##0.00}" + "</td>");
                    htmlBuilder.Append(@"<td style=""border-bottom: 1px solid; text-align: right;"">" + $"{rechnung.GetPositionsPreis(i): #,##0.00}" + "</td>");
                    htmlBuilder.Append(@"<td style=""border-bottom: 1px solid; text-align: right;"">" + $"{rechnung.GetPositionsRabatt(i): #,##0.00}" + "</td>");
                    htmlBuilder.Append(@"<td style=""border-bottom: 1px solid; text-align: right;"">" + $"{rechnung.GetPositionsUStSatz(i): #,##0.00}" + "</td>");
                    htmlBuilder.Append(@"<td style=""border-bottom: 1px solid; text-align: right;"">" + $"{rechnung.GetPositionsGesamtNetto(i): #,##0.00}" + "</td>");
                    htmlBuilder.Append(@"<td style=""border-bottom: 1px solid; text-align: right;"">" + $"{rechnung.GetPositionsGesamtBrutto(i): #,##0.00}" + "</td>");
                    htmlBuilder.Append("</tr>");

                    string zusatztext = rechnung.GetPositionsZusatztext(i);
                    // Extra text sits in its own row: an empty first cell, then one cell spanning
                    // the other seven columns. Encoding before converting line breaks escapes
                    // markup in the text while the inserted <br /> tags survive.
                    if (!string.IsNullOrWhiteSpace(zusatztext))
                        htmlBuilder.Append(@"<tr><td></td><td colspan=""7"" style=""padding: 4px 0 10px; text-align: left; word-wrap: break-word;"">" + FormatMehrzeiligenText(WebUtility.HtmlEncode(zusatztext)) + "</td></tr>");
                }
            }

            // Summary rows have six cells: four blanks, the label under the discount column and
            // the amount under the VAT-rate column.
            htmlBuilder.Append("<tr>");
            htmlBuilder.Append("<td>&nbsp;</td>");
            htmlBuilder.Append("<td>&nbsp;</td>");
            htmlBuilder.Append("<td>&nbsp;</td>");
            htmlBuilder.Append("<td>&nbsp;</td>");
            htmlBuilder.Append("<td>Summe Netto</td>");
            htmlBuilder.Append(@"<td style=""text-align: right;"">" + $"{rechnung.GetGesamtNetto(): #,##0.00}" + "</td>");
            htmlBuilder.Append("</tr>");

            // Writes one row per dictionary entry in its enumeration order, with the key as rate
            // and the value as amount. For example, 19 → 38 prints "USt  19.00 %" and " 38.00"
            // under en-US. An empty dictionary writes no VAT rows.
            foreach (var ustsatzinfo in UStInformationen)
            {
                htmlBuilder.Append("<tr>");
                htmlBuilder.Append("<td>&nbsp;</td>");
                htmlBuilder.Append("<td>&nbsp;</td>");
                htmlBuilder.Append("<td>&nbsp;</td>");
                htmlBuilder.Append("<td>&nbsp;</td>");
                htmlBuilder.Append("<td>USt " + $"{ustsatzinfo.Key: #,##0.00}" + " %</td>");
                htmlBuilder.Append(@"<td style=""text-align: right;"">" + $"{ustsatzinfo.Value: #,##0.00}" + "</td>");
                htmlBuilder.Append("</tr>");
            }
            htmlBuilder.Append("<tr>");
            htmlBuilder.Append("<td>&nbsp;</td>");
            htmlBuilder.Append("<td>&nbsp;</td>");
            htmlBuilder.Append("<td>&nbsp;</td>");
            htmlBuilder.Append("<td>&nbsp;</td>");
            htmlBuilder.Append("<td>Summe Brutto</td>");
            htmlBuilder.Append(@"<td style=""text-align: right;"">" + $"{rechnung.GetGesamtBrutto(): #,##0.00}" + "</td>");
            htmlBuilder.Append("</tr>");

            // A non-blank exemption reason spans all eight columns and is encoded before its line
            // breaks are converted.
            string befreiungsgrund = rechnung.GetUStBefreiungsgrund();
            if (!string.IsNullOrWhiteSpace(befreiungsgrund))
                htmlBuilder.Append(@"<tr><td colspan=""8"" style=""padding: 10px 0; text-align: left; word-wrap: break-word;"">Steuerbefreiung: " + FormatMehrzeiligenText(WebUtility.HtmlEncode(befreiungsgrund)) + "</td></tr>");

            htmlBuilder.Append("</tbody>");
            htmlBuilder.Append("</table>");
            return htmlBuilder;
        }
    }
}
