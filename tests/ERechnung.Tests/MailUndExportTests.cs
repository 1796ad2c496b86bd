/*
 * Tests that invoices saved to the shared database can be mailed and exported. Gespeichert stores
 * a sample invoice under a number unique to each test, either with PDF or as XML only. The mailing
 * and export methods then read that row back by number. Sent mails are loaded from the Postfach by
 * recipient, and the subject filter on the invoice number picks the test's own mail. Attachments
 * are decoded through Bytes and Inhalt. All tests share the Datenbank collection, so xUnit runs
 * them one after another with the other members of that collection.
 */
using System.Text;
using System.Xml.Linq;
using BJ.DB;
using ERechnungDto;
using ERechnungMain;
using MimeKit;
using s2industries.ZUGFeRD;

namespace ERechnungTests;

[Collection(nameof(Datenbank))]
public class MailUndExportTests(Datenbank db, Postfach postfach)
{
    /// <summary>
    /// Applies the optional change before the ERechnung is built, so the change reaches both
    /// validation and storage. With mitPdf the invoice goes through SaveZugferdToDatabase;
    /// otherwise only the XML is saved. The number is returned unchanged, so callers can pass it
    /// straight on.
    /// </summary>
    private string Gespeichert(string nummer, bool mitPdf = false, Action<ERechnungProperties> aendere = null)
    {
        ERechnungProperties properties = DatenbankTests.Rechnung(nummer);
        aendere?.Invoke(properties);
        if (mitPdf)
            new ERechnung(properties).SaveZugferdToDatabase(db.Conn);
        else
            new ERechnung(properties).SaveXmlToDatabase(db.Conn);
        return nummer;
    }

    /// <summary>
    /// The cast throws for multipart entities, so it suits only leaf attachments. DecodeTo undoes
    /// the transfer encoding, such as base64, and yields the raw file bytes.
    /// </summary>
    private static byte[] Bytes(MimeEntity teil)
    {
        using MemoryStream stream = new();
        ((MimePart)teil).Content.DecodeTo(stream);
        return stream.ToArray();
    }

    private static string Inhalt(MimeEntity teil) => Encoding.UTF8.GetString(Bytes(teil));

    [Fact]
    public void Gespeicherte_Rechnung_an_den_Kunden_mit_weiterem_Anhang()
    {
        string nummer = Gespeichert("BL-2026-05-10-101", mitPdf: true);
        // The process id in the name gives runs in separate processes separate files.
        string agb = Path.Combine(Path.GetTempPath(), "AGB-" + Environment.ProcessId + ".txt");
        File.WriteAllText(agb, "Allgemeine Geschäftsbedingungen");

        ERechnung.SendeMailMitGespeicherterRechnung(db.Conn, nummer, "max@kunde.example", [ERechnungMailAnhang.AusDatei(agb, "text/plain")]);

        MimeMessage mail = postfach.An("max@kunde.example").Single(m => m.Subject.Contains(nummer));
        Assert.Equal("Ihre Rechnung BL-2026-05-10-101 von Beispiel Makler GmbH", mail.Subject);
        Assert.Contains("133,74 EUR", mail.HtmlBody);
        // Expected attachment order: stored XML first, then the PDF, then the extra attachments in
        // the order they were passed.
        Assert.Equal(new[] { nummer + ".xml", nummer + ".pdf", Path.GetFileName(agb) }, mail.Attachments.Select(a => ((MimePart)a).FileName));
        // The XRechnung column is cast to nvarchar(max) so it comes back as text that XDocument
        // can parse.
        string gespeichert = Convert.ToString(db.Conn.ExecuteEx("SELECT CAST(XRechnung AS nvarchar(max)) FROM Rechnungsausgangsbuch WHERE Rechnungsnummer = @Nummer", "@Nummer", nummer));
        // Both sides are compared as parsed trees, so the check does not depend on the exact
        // serialized text.
        Assert.True(XNode.DeepEquals(XDocument.Parse(gespeichert), XDocument.Parse(Inhalt(mail.Attachments.First()))));
        Assert.Contains("Rechnung " + nummer, new PdfLeser(Bytes(mail.Attachments.ElementAt(1))).Text);
        Assert.Equal("Allgemeine Geschäftsbedingungen", Inhalt(mail.Attachments.Last()));

        int vorher = postfach.Anzahl;
        // A blank address must send nothing and must not throw; the file count in the Postfach
        // stays the same.
        ERechnung.SendeMailMitGespeicherterRechnung(db.Conn, nummer, " ");
        Assert.Equal(vorher, postfach.Anzahl);
    }

    [Fact]
    public void Ersteller_erhaelt_die_Rechnung_an_seine_hinterlegte_Adresse()
    {
        string nummer = Gespeichert("BL-2026-05-11-101", mitPdf: true);

        // With the flag true, the body must mention that the invoice also went to accounting, as
        // asserted below.
        ERechnung.SendeErstellerMail(db.Conn, nummer, 31, true);

        MimeMessage mail = postfach.An("erika@makler.example").Single(m => m.Subject.Contains(nummer));
        Assert.Equal("Erstellte Rechnung " + nummer, mail.Subject);
        Assert.Contains("auch an die Buchhaltung gesendet", mail.HtmlBody);
        Assert.Equal(2, mail.Attachments.Count());
        // The same invoice with id 99 instead of 31 makes the call throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ERechnung.SendeErstellerMail(db.Conn, nummer, 99, true));
    }

    [Fact]
    public void SEPA_Ueberweisung_vom_Zahler_an_den_Rechnungssteller()
    {
        string nummer = Gespeichert("BL-2026-05-12-101");

        ERechnungMailAnhang anhang = ERechnungExport.ErstelleSepaAnhang(db.Conn, nummer);

        Assert.Equal(nummer + "-SEPA-Ueberweisung.xml", anhang.Dateiname);
        XDocument sepa = XDocument.Load(new MemoryStream(anhang.Inhalt));
        XNamespace ns = "urn:iso:std:iso:20022:tech:xsd:pain.001.001.03";
        Assert.Equal(ns + "Document", sepa.Root.Name);
        // Expected values pair with element names by position. Single requires each element to
        // occur exactly once in the whole document. In a credit transfer the customer is the
        // debtor and the seller the creditor, and the amount uses a dot as the decimal separator.
        Assert.Equal(new[] { "Max Kunde", "DE02120300000000202051", "DEUTDEFFXXX", "Beispiel Makler GmbH", Testdaten.Iban, "133.74", "Rechnung " + nummer },
            new[] { "Dbtr", "DbtrAcct", "DbtrAgt", "Cdtr", "CdtrAcct", "InstdAmt", "Ustrd" }.Select(e => sepa.Descendants(ns + e).Single().Value));
    }

    [Fact]
    public void SEPA_Folgelastschrift_mit_dem_Mandat_der_Rechnung()
    {
        // Turns the invoice into a direct debit. Clearing the seller's accounts and adding a
        // debtor IBAN gives the export the customer account to collect from.
        string nummer = Gespeichert("BL-2026-05-13-101", aendere: p =>
        {
            p.rechnungsinformationen.bezahlMethode = new Bezahlmethode
            {
                bezahlmethodeTypeCode = (int)PaymentMeansTypeCodes.SEPADirectDebit, glaeubigerIdNummer = Testdaten.GlaeubigerID, mandatesreferenz = "MANDAT-1001"
            };
            p.glaeubigerBankKonten.Clear();
            p.debitorBankKonten.Add(new BankKonto { iban = "DE02120300000000202051" });
            p.metaInformationen.sepaMandatsID = 1;
        });

        ERechnungMailAnhang anhang = ERechnungExport.ErstelleSepaAnhang(db.Conn, nummer);

        Assert.Equal(nummer + "-SEPA-Lastschrift.xml", anhang.Dateiname);
        XDocument sepa = XDocument.Load(new MemoryStream(anhang.Inhalt));
        XNamespace ns = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";
        // SeqTp RCUR marks a recurring collection. The requested collection date is expected five
        // days after today, so this value is computed at run time.
        Assert.Equal(new[] { "RCUR", "Beispiel Makler GmbH", Testdaten.Iban, "COBADEFFXXX", "Max Kunde", "DE02120300000000202051", "133.74", "MANDAT-1001", "2024-01-01",
                DateTime.Today.AddDays(5).ToString("yyyy-MM-dd"), "Rechnung " + nummer },
            new[] { "SeqTp", "Cdtr", "CdtrAcct", "CdtrAgt", "Dbtr", "DbtrAcct", "InstdAmt", "MndtId", "DtOfSgntr", "ReqdColltnDt", "Ustrd" }.Select(e => sepa.Descendants(ns + e).Single().Value));
        // CdtrSchmeId nests several Id elements; in document order the last one is the innermost,
        // which holds the creditor identifier.
        Assert.Equal(Testdaten.GlaeubigerID, sepa.Descendants(ns + "CdtrSchmeId").Single().Descendants(ns + "Id").Last().Value);
    }

    [Fact]
    public void SEPA_lehnt_eine_ungueltige_BIC_ab()
    {
        // Adds employee 32 with a bank connection whose BIC has ten characters, while ISO 9362
        // codes have eight or eleven. The invoice then drops its customer and names this employee,
        // and the export must reject that BIC.
        db.Conn.ExecuteEx("INSERT INTO Mitarbeiter (ID, Person) VALUES (@ID, @Person)", "@ID", 32, "@Person", 2);
        db.Conn.ExecuteEx("INSERT INTO MABankverbindung (Mitarbeiter, Kontoinhaber, IBAN, BIC) VALUES (@ID, @Inhaber, @Iban, @Bic)",
            "@ID", 32, "@Inhaber", "Erika Muster", "@Iban", "DE02120300000000202051", "@Bic", "SOGEDEFF12");
        string nummer = Gespeichert("BL-2026-05-14-101", aendere: p => (p.metaInformationen.kundenID, p.metaInformationen.mitarbeiterID) = (null, 32));

        ArgumentException fehler = Assert.Throws<ArgumentException>(() => ERechnungExport.ErstelleSepaAnhang(db.Conn, nummer));
        Assert.Contains("Ungültige BIC", fehler.Message);
    }

    [Fact]
    public void DATEV_Buchungszeile()
    {
        string nummer = Gespeichert("BL-2026-05-15-101");

        ERechnungMailAnhang anhang = ERechnungExport.ErstelleDatevAnhang(db.Conn, nummer);

        Assert.Equal((nummer + "-DATEV.csv", "text/csv"), (anhang.Dateiname, anhang.Medientyp));
        // 13374 is 133.74 in cents, and BL20260515101 is the invoice number without hyphens. The
        // line ends with Environment.NewLine, so the expected text depends on the platform.
        Assert.Equal("13374;;840700;BL20260515101;;1412;10001;Beratung und Fachbuch" + Environment.NewLine, Encoding.UTF8.GetString(anhang.Inhalt));
    }

    [Fact]
    public void Buchhaltung_erhaelt_SEPA_und_DATEV()
    {
        string nummer = Gespeichert("BL-2026-05-16-101");
        string[] dateien = { nummer + "-SEPA-Ueberweisung.xml", nummer + "-DATEV.csv" };
        // With the default credit-transfer payment, the attachments come in this order: SEPA file
        // first, DATEV second. The mail must keep the same order.
        Assert.Equal(dateien, ERechnungExport.ErstelleMailAnhaenge(db.Conn, nummer).Select(a => a.Dateiname));

        ERechnungExport.SendeBuchhaltungsMail(db.Conn, nummer, "buchhaltung@makler.example");

        MimeMessage mail = postfach.An("buchhaltung@makler.example").Single(m => m.Subject.Contains(nummer));
        Assert.Equal(dateien, mail.Attachments.Select(a => ((MimePart)a).FileName));
        Assert.Contains("10001", mail.HtmlBody);
        // A null connection together with an empty address must fail with ArgumentException before
        // anything is sent.
        Assert.Throws<ArgumentException>(() => ERechnungExport.SendeBuchhaltungsMail(null, nummer, ""));
    }

    [Fact]
    public void Beliebige_Mail_mit_Kopie_und_Anhang()
    {
        ERechnungMailDaten daten = new()
        {
            An = ["kunde2@kunde.example"],
            Cc = ["kopie@makler.example"],
            Betreff = "Hinweis",
            HtmlText = "<p>Ihr Vertrag</p>",
            Anhaenge = [new ERechnungMailAnhang(Encoding.UTF8.GetBytes("a;b"), "liste.csv", "text/csv")]
        };

        ERechnung.SendeMail(daten);

        MimeMessage mail = postfach.An("kunde2@kunde.example").Single();
        // The sender address is not part of daten, so it must come from the library's own mail
        // settings.
        Assert.Equal(("Hinweis", "<p>Ihr Vertrag</p>", "rechnungsversand@mailer.example", "kopie@makler.example"),
            (mail.Subject, mail.HtmlBody, mail.From.Mailboxes.Single().Address, mail.Cc.Mailboxes.Single().Address));
        Assert.Equal(("liste.csv", "a;b"), (((MimePart)mail.Attachments.Single()).FileName, Inhalt(mail.Attachments.Single())));

        // The same data, reused with an unparsable Cc entry, makes message building throw
        // FormatException.
        daten.Cc = ["keine Adresse"];
        Assert.Throws<FormatException>(() => ERechnungMailVersand.ErstelleMailMessage(daten));
    }
}
