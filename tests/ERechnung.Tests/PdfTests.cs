/*
 * Saves sample invoices through the PDF-producing save methods, reads the resulting
 * Rechnungsausgangsbuch row, and inspects the PDF with PdfLeser. The tests check the stored format
 * code, the visible text, the embedded XML, the XMP conformance data, and that nothing is stored
 * when the template is missing.
 */
using System.Data;
using System.Xml.Linq;
using BJ.DB;
using ERechnungDto;
using ERechnungMain;

namespace ERechnungTests;

[Collection(nameof(Datenbank))]
public class PdfTests(Datenbank db)
{
    /// <summary>
    /// Single fails when the number matches no row or more than one row.
    /// </summary>
    private DataRow Gespeichert(string nummer) => db.Conn.Fill(
        "SELECT Format, CAST(XRechnung AS nvarchar(max)) AS XRechnung, ZUGFeRD FROM Rechnungsausgangsbuch WHERE Rechnungsnummer = @Nummer",
        "@Nummer", nummer).Rows.Cast<DataRow>().Single();

    [Fact]
    public void ZUGFeRD_PDF_traegt_Text_XML_und_XRechnung_Metadaten()
    {
        ERechnungProperties properties = DatenbankTests.Rechnung("BL-2026-05-07-101");
        properties.einleitungstext = "Für unsere Leistungen berechnen wir:";
        new ERechnung(properties).SaveZugferdToDatabase(db.Conn);

        DataRow row = Gespeichert("BL-2026-05-07-101");
        PdfLeser pdf = new((byte[])row["ZUGFeRD"]);
        Assert.Equal(2, row["Format"]);
        foreach (string text in new[] { "Rechnung BL-2026-05-07-101", "Max Kunde", "Hauptstraße 5", "Für unsere Leistungen", "Beratung", "Fachbuch",
                     "Summe Netto   114,90", "USt 19,00 %   17,10", "USt 7,00 %   1,74", "Summe Brutto   133,74", "USt-ID: DE123456789" })
            Assert.Contains(text, pdf.Text.Replace(".", ","));

        // Exactly one embedded file is expected, and it must equal the stored XML as a parsed
        // tree.
        byte[] eingebettet = Assert.Single(pdf.EingebetteteDateien()).Value;
        Assert.True(XNode.DeepEquals(XDocument.Parse((string)row["XRechnung"]), XDocument.Load(new MemoryStream(eingebettet))));

        XNamespace fx = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";
        // The XMP must declare the XRECHNUNG profile with version 3p0.
        Assert.Equal("XRECHNUNG", pdf.Xmp.Descendants(fx + "ConformanceLevel").Single().Value);
        Assert.Equal("3p0", pdf.Xmp.Descendants(fx + "Version").Single().Value);
    }

    [Fact]
    public void PDF_und_XML_nebeneinander()
    {
        new ERechnung(DatenbankTests.Rechnung("BL-2026-05-08-101")).SavePdfAndXmlToDatabase(db.Conn);

        DataRow row = Gespeichert("BL-2026-05-08-101");
        PdfLeser pdf = new((byte[])row["ZUGFeRD"]);
        Assert.Equal(3, row["Format"]);
        Assert.Contains("Rechnung BL-2026-05-08-101", pdf.Text);
        // Unlike the ZUGFeRD save, this stores the PDF without an embedded file and keeps the XML
        // in its own column.
        Assert.Empty(pdf.EingebetteteDateien());
        // The second child of the XML root, and in it the first child, must hold the invoice
        // number.
        Assert.Equal("BL-2026-05-08-101", XDocument.Parse((string)row["XRechnung"]).Root.Elements().ElementAt(1).Elements().First().Value);
    }

    [Fact]
    public void Fehlende_Vorlage()
    {
        FileNotFoundException fehler = Assert.Throws<FileNotFoundException>(() =>
            new ERechnung(DatenbankTests.Rechnung("BL-2026-05-09-101")).SaveZugferdToDatabase(db.Conn, "keine/Vorlagen/"));
        // The message is the template folder, with its trailing slash dropped by Path.Combine,
        // joined with 711.html.
        Assert.Equal(Path.Combine("keine/Vorlagen", "711.html"), fehler.Message);
        // A missing template leaves no row behind.
        Assert.Empty(db.Conn.Fill("SELECT ID FROM Rechnungsausgangsbuch WHERE Rechnungsnummer = @Nummer", "@Nummer", "BL-2026-05-09-101").Rows);
    }
}
