/*
 * Builds the accounting attachments for an invoice that has already been issued and can mail them
 * to an accounting address. The two attachments are a SEPA payment XML (direct debit or credit
 * transfer) and a one-line DATEV CSV booking. Each public entry point first calls LadeExportdaten.
 * That method reads the newest invoice row and parses its stored XML invoice for the payment type,
 * the buyer name and the payee IBAN. The private overloads take the resulting Exportdaten, so a
 * mail loads the invoice row only once. Direct debits read the stored mandate and the issuer's
 * bank account; transfers read the payer's bank account. The mail body comes from
 * ERechnungMailTexte, which HTML-encodes the strings it inserts.
 */
using BJ.DB;

using SEPA;
using SEPA.Transaktion;
using SEPA.Transaktion.Lastschrift;
using SEPA.Transaktion.Ueberweisung;

using s2industries.ZUGFeRD;

using System.Data;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace ERechnungMain {
  public static class ERechnungExport {
    /// <summary>
    /// Returns the SEPA attachment first and the DATEV attachment second, as built by the private
    /// overload from a single load.
    /// </summary>
    public static List<ERechnungMailAnhang> ErstelleMailAnhaenge(IDbConnection conn, string rechnungsnummer) {
      var daten = LadeExportdaten(conn, rechnungsnummer);
      return ErstelleMailAnhaenge(conn, daten);
    }

    public static ERechnungMailAnhang ErstelleSepaAnhang(IDbConnection conn, string rechnungsnummer) {
      var daten = LadeExportdaten(conn, rechnungsnummer);
      return ErstelleSepaAnhang(conn, daten);
    }

    /// <summary>
    /// LadeExportdaten lets through only direct debit and credit transfer, so every other value
    /// here is a transfer. Invalid file-name characters in the number are replaced, so invoice
    /// "R/17" becomes "R_17-SEPA-Lastschrift.xml".
    /// </summary>
    private static ERechnungMailAnhang ErstelleSepaAnhang(IDbConnection conn, Exportdaten daten) {
      var inhalt = daten.Zahlungsart == PaymentMeansTypeCodes.SEPADirectDebit
        ? ErstelleSepaLastschrift(conn, daten)
        : ErstelleSepaUeberweisung(conn, daten);
      return daten.Zahlungsart == PaymentMeansTypeCodes.SEPADirectDebit
        ? ERechnungMailAnhang.SepaLastschrift(inhalt, SichererDateiname(daten.Rechnungsnummer) + "-SEPA-Lastschrift.xml")
        : ERechnungMailAnhang.SepaUeberweisung(inhalt, SichererDateiname(daten.Rechnungsnummer) + "-SEPA-Ueberweisung.xml");
    }

    public static ERechnungMailAnhang ErstelleDatevAnhang(IDbConnection conn, string rechnungsnummer) {
      var daten = LadeExportdaten(conn, rechnungsnummer);
      return ErstelleDatevAnhang(daten);
    }

    /// <summary>
    /// Versendet SEPA und DATEV für eine bereits ausgestellte Rechnung an die angegebene
    /// Buchhaltungsadresse.
    /// </summary>
    public static void SendeBuchhaltungsMail(IDbConnection conn, string rechnungsnummer, string buchhaltungsEMail) {
      // Checked before any database access, so a missing address fails without querying anything.
      if (string.IsNullOrWhiteSpace(buchhaltungsEMail)) throw new ArgumentException("Buchhaltungs-E-Mail fehlt.");

      var daten = LadeExportdaten(conn, rechnungsnummer);
      // The attachments are built inside the initializer, before SendeMail runs, so any failure in
      // SEPA or DATEV generation throws before a mail is sent.
      var mail = new ERechnungMailDaten {
        An = [buchhaltungsEMail],
        Betreff = $"SEPA und DATEV zur Rechnung {daten.Rechnungsnummer}",
        HtmlText = ERechnungMailTexte.FuerBuchhaltung(
          daten.Rechnungsnummer,
          daten.Rechnungsdatum,
          daten.Brutto,
          daten.Rechnungssteller,
          daten.Rechnungsempfaenger,
          daten.Ersteller,
          ZahlungsartText(daten.Zahlungsart),
          daten.Debitorenkonto),
        Anhaenge = ErstelleMailAnhaenge(conn, daten)
      };
      ERechnung.SendeMail(mail);
    }

    private static List<ERechnungMailAnhang> ErstelleMailAnhaenge(IDbConnection conn, Exportdaten daten) => [
        ErstelleSepaAnhang(conn, daten),
        ErstelleDatevAnhang(daten)
      ];

    private static ERechnungMailAnhang ErstelleDatevAnhang(Exportdaten daten) =>
      ERechnungMailAnhang.DatevBuchung(ErstelleDatevBuchung(daten), SichererDateiname(daten.Rechnungsnummer) + "-DATEV.csv");

    private static Exportdaten LadeExportdaten(IDbConnection conn, string rechnungsnummer) {
      // Rows sharing an invoice number are ordered newest first, and only the top one is used.
      // Debitorenkonto takes the customer's revDebitorenkonto, then the employee's Datev value,
      // then "", skipping empty strings. A mandant without a name yields "" as Rechnungssteller.
      var sql = @"
      SELECT TOP 1 rb.Mandanten, rb.EmpfKunden, rb.EmpfMitarbeiter, rb.EmpfMandanten, rb.SepaMandat,
        rb.Rechnungsnummer, rb.Rechnungsdatum, rb.Brutto, rb.Beschreibung, rb.Username AS Ersteller, CAST(rb.XRechnung AS nvarchar(max)) AS XRechnung,
        ISNULL(man.Name, '') AS Rechnungssteller,
        COALESCE(NULLIF(fd.revDebitorenkonto, ''), NULLIF(mi.Datev, ''), '') AS Debitorenkonto
      FROM Rechnungsausgangsbuch rb
      JOIN Mandanten man ON man.ID = rb.Mandanten
      LEFT JOIN Firmendetails fd ON fd.Kunden = rb.EmpfKunden
      LEFT JOIN Mitarbeiter mi ON mi.ID = rb.EmpfMitarbeiter
      WHERE rb.Rechnungsnummer = @Rechnungsnummer
      ORDER BY rb.ID DESC";
      var table = conn.Fill(sql, "@Rechnungsnummer", rechnungsnummer);
      if (table.Rows.Count == 0) throw new Exception($"Keine Rechnung zu {rechnungsnummer} gefunden.");

      var row = table.Rows[0];
      var xml = Wert(row, "XRechnung");
      // A row without stored XML cannot be exported, because the payment type and buyer name come
      // only from that XML.
      if (string.IsNullOrWhiteSpace(xml)) throw new Exception($"Keine Rechnungs-XML zu {rechnungsnummer} gefunden.");

      // Elements are matched by local name, so namespace prefixes in the XML do not matter. Only
      // the first payment-means element is read. Malformed XML, a missing element or a non-integer
      // TypeCode throws.
      var doc = XDocument.Parse(xml);
      var payment = doc.Descendants().First(e => e.Name.LocalName == "SpecifiedTradeSettlementPaymentMeans");
      var typeCode = int.Parse(payment.Elements().First(e => e.Name.LocalName == "TypeCode").Value, CultureInfo.InvariantCulture);
      // The cast accepts any integer, which is why the check below restricts it to the two SEPA
      // codes.
      var zahlungsart = (PaymentMeansTypeCodes)typeCode;
      if (zahlungsart != PaymentMeansTypeCodes.SEPACreditTransfer &&
          zahlungsart != PaymentMeansTypeCodes.SEPADirectDebit)
        throw new Exception($"Die Zahlungsart {typeCode} der Rechnung {rechnungsnummer} ist weder SEPA-Überweisung noch SEPA-Lastschrift.");
      // Rechnungsempfaenger comes from the buyer party in the XML, not from the database.
      // GlaeubigerIban is "" when the payee account is absent, and only the transfer path rejects
      // that.
      return new Exportdaten {
        EmpfKunden = NullableInt(row, "EmpfKunden"),
        EmpfMitarbeiter = NullableInt(row, "EmpfMitarbeiter"),
        EmpfMandanten = NullableInt(row, "EmpfMandanten"),
        SepaMandat = NullableInt(row, "SepaMandat"),
        Rechnungsnummer = Wert(row, "Rechnungsnummer"),
        Rechnungsdatum = Convert.ToDateTime(row["Rechnungsdatum"]),
        Brutto = Convert.ToDecimal(row["Brutto"]),
        Beschreibung = Wert(row, "Beschreibung"),
        Rechnungssteller = Wert(row, "Rechnungssteller"),
        Ersteller = Wert(row, "Ersteller"),
        Rechnungsempfaenger = ParteiName(doc, "BuyerTradeParty"),
        Zahlungsart = zahlungsart,
        GlaeubigerIban = KontoWert(payment, "PayeePartyCreditorFinancialAccount", "IBANID"),
        Debitorenkonto = Wert(row, "Debitorenkonto")
      };
    }

    /// <summary>
    /// A direct debit needs the mandate id stored on the invoice row. Without it the method throws
    /// before querying.
    /// </summary>
    private static byte[] ErstelleSepaLastschrift(IDbConnection conn, Exportdaten daten) {
      if (!daten.SepaMandat.HasValue) throw new Exception($"Für die SEPA-Lastschrift {daten.Rechnungsnummer} ist kein SEPA-Mandat gespeichert.");

      // Joins the mandate to the debtor's account and to the issuer's account. The creditor ID
      // comes from the settings row with Art 41; that join is a left join, so a missing row gives
      // an empty ID. The debtor name falls back to the buyer name from the XML.
      var sql = @"
      SELECT TOP 1 sepa.Mandatsreferenz, sepa.MandatsreferenzSeit, me.Wert AS GlaeubigerID,
        REPLACE(kub.IBAN, ' ', '') AS DebitorIban,
        ISNULL(NULLIF(kub.Kontoinhaber, ''), @Rechnungsempfaenger) AS DebitorName,
        REPLACE(mb.IBAN, ' ', '') AS GlaeubigerIban, REPLACE(mb.BIC, ' ', '') AS GlaeubigerBic
      FROM SepaMandat sepa
      JOIN KUBankverbindung kub ON kub.ID = sepa.Konto
      JOIN MandantenBankverbindung mb ON mb.Mandanten = sepa.Mandanten
      LEFT JOIN MandantenEinstellungen me ON me.Mandanten = sepa.Mandanten AND me.Art = 41
      WHERE sepa.ID = @SepaMandat";
      var table = conn.Fill(sql, "@SepaMandat", daten.SepaMandat.Value, "@Rechnungsempfaenger", daten.Rechnungsempfaenger);
      if (table.Rows.Count == 0) throw new Exception($"SEPA-Mandat oder Bankverbindung für {daten.Rechnungsnummer} wurde nicht gefunden.");

      var row = table.Rows[0];
      // For a direct debit the issuer is the sending party, so its BIC is validated here.
      var absender = ErstelleAbsenderBankverbindung(daten.Rechnungssteller, Wert(row, "GlaeubigerBic"), Wert(row, "GlaeubigerIban"), "Rechnungssteller (MandantenBankverbindung)");
      // The collection date is five days after today. Texts are cut to SEPA field lengths: 70 for
      // the name, 140 for the remittance text and 35 for the mandate reference and creditor ID.
      var transaktion = new Lastschrift(
        OhneLeerzeichen(Wert(row, "DebitorIban")),
        Kurz(Wert(row, "DebitorName"), 70),
        DateTime.Today.AddDays(5),
        daten.Brutto,
        Kurz("Rechnung " + daten.Rechnungsnummer, 140),
        Kurz(Wert(row, "Mandatsreferenz"), 35),
        Convert.ToDateTime(row["MandatsreferenzSeit"]),
        Kurz(OhneLeerzeichen(Wert(row, "GlaeubigerID")), 35));

      // The debit type is fixed to Folgelastschrift for every export.
      return Sepa.Create(daten.Rechnungssteller, new Dictionary<Bankverbindung, List<Lastschrift>> {
        { absender, [transaktion] }
      }, Sepa.LastschriftTyp.Folgelastschrift);
    }

    /// <summary>
    /// For a transfer the invoice payer is the sender and the issuer is the recipient. The
    /// recipient IBAN is the payee account taken from the invoice XML.
    /// </summary>
    private static byte[] ErstelleSepaUeberweisung(IDbConnection conn, Exportdaten daten) {
      var zahler = LadeZahlerBankdaten(conn, daten);
      var glaeubigerIban = OhneLeerzeichen(daten.GlaeubigerIban);
      if (string.IsNullOrWhiteSpace(glaeubigerIban)) throw new Exception($"In der Rechnung {daten.Rechnungsnummer} fehlt das Gläubigerkonto.");

      var absender = ErstelleAbsenderBankverbindung(zahler.Name, zahler.Bic, zahler.Iban, "Zahler der Rechnung");
      var transaktion = new Ueberweisung(
        glaeubigerIban,
        Kurz(daten.Rechnungssteller, 70),
        daten.Brutto,
        DateTime.Today,
        Kurz("Rechnung " + daten.Rechnungsnummer, 140));

      return Sepa.Create(zahler.Name, new Dictionary<Bankverbindung, List<Ueberweisung>> {
        { absender, [transaktion] }
      });
    }

    /// <summary>
    /// The bank table is chosen from the first recipient id that is set, checked in the order
    /// customer, employee, mandant. When several accounts exist, the one with the lowest ID is
    /// used.
    /// </summary>
    private static Bankdaten LadeZahlerBankdaten(IDbConnection conn, Exportdaten daten) {
      string sql;
      object id;
      if (daten.EmpfKunden.HasValue) {
        sql = @"SELECT TOP 1 ISNULL(NULLIF(Kontoinhaber, ''), @Name) AS Name, IBAN, BIC FROM KUBankverbindung WHERE Kunden = @ID ORDER BY ID";
        id = daten.EmpfKunden.Value;
      }
      else if (daten.EmpfMitarbeiter.HasValue) {
        sql = @"SELECT TOP 1 ISNULL(NULLIF(b.Kontoinhaber, ''), @Name) AS Name, b.IBAN, b.BIC FROM MABankverbindung b WHERE b.Mitarbeiter = @ID ORDER BY b.ID";
        id = daten.EmpfMitarbeiter.Value;
      }
      else if (daten.EmpfMandanten.HasValue) {
        // Mandant accounts have no Kontoinhaber column here, so the buyer name from the XML is
        // always used as the payer name.
        sql = @"SELECT TOP 1 @Name AS Name, b.IBAN, b.BIC FROM MandantenBankverbindung b WHERE b.Mandanten = @ID ORDER BY b.ID";
        id = daten.EmpfMandanten.Value;
      }
      else
        throw new Exception($"Der Zahler der Rechnung {daten.Rechnungsnummer} ist nicht in den Rechnungsmetadaten hinterlegt.");

      // The buyer name is passed as @Name so that the ISNULL fallbacks above can use it.
      var table = conn.Fill(sql, "@ID", id, "@Name", daten.Rechnungsempfaenger);
      if (table.Rows.Count == 0) throw new Exception($"Für den Zahler der Rechnung {daten.Rechnungsnummer} wurde keine Bankverbindung gefunden.");
      return new Bankdaten(Wert(table.Rows[0], "Name"), Wert(table.Rows[0], "IBAN"), Wert(table.Rows[0], "BIC"));
    }

    private static byte[] ErstelleDatevBuchung(Exportdaten daten) {
      // The amount is in cents, rounded half away from zero. For example, 123.455 becomes 12345.5,
      // which rounds to "12346", and -10.005 becomes "-1001".
      var betrag = decimal.Round(daten.Brutto * 100, 0, MidpointRounding.AwayFromZero).ToString("F0", CultureInfo.InvariantCulture);
      // The fields are amount, an empty field, a fixed "840700", the invoice number without
      // hyphens, an empty field, the date as ddMM (3 March gives "0303"), the debtor account and
      // the booking text. Only the text is sanitized, and an empty description falls back to
      // "Rechnung " plus the number.
      var felder = new[] {
      betrag, "", "840700", daten.Rechnungsnummer.Replace("-", ""),
      "", daten.Rechnungsdatum.ToString("ddMM"), daten.Debitorenkonto,
      Saeubern(string.IsNullOrWhiteSpace(daten.Beschreibung) ? $"Rechnung {daten.Rechnungsnummer}" : daten.Beschreibung)
    };
      // Produces a single semicolon-separated line encoded as UTF-8 without a byte-order mark. The
      // line ending is Environment.NewLine, so it differs between platforms.
      return new UTF8Encoding(false).GetBytes(string.Join(";", felder) + Environment.NewLine);
    }

    /// <summary>
    /// Throws if the party element or its Name child is missing. Only the first match is used.
    /// </summary>
    private static string ParteiName(XDocument doc, string partei) =>
      doc.Descendants().First(e => e.Name.LocalName == partei).Elements()
        .First(e => e.Name.LocalName == "Name").Value;

    /// <summary>
    /// Searches all descendants, not just direct children. It returns "" when either the container
    /// or the element is missing.
    /// </summary>
    private static string KontoWert(XElement payment, string container, string element) =>
      payment.Descendants().FirstOrDefault(e => e.Name.LocalName == container)?
        .Descendants().FirstOrDefault(e => e.Name.LocalName == element)?.Value ?? "";

    /// <summary>
    /// DBNull maps to "", so callers never get null from a column.
    /// </summary>
    private static string Wert(DataRow row, string spalte) => row[spalte] == DBNull.Value ? "" : row[spalte].ToString() ?? "";
    /// <summary>
    /// DBNull maps to null, which is how the recipient branches in LadeZahlerBankdaten tell which
    /// recipient is set.
    /// </summary>
    private static int? NullableInt(DataRow row, string spalte) => row[spalte] == DBNull.Value ? null : Convert.ToInt32(row[spalte]);

    /// <summary>
    /// All whitespace is removed from the BIC before validation. The error message reports the
    /// length after that removal. herkunft is used only in that message.
    /// </summary>
    private static BankverbindungAbsender ErstelleAbsenderBankverbindung(string name, string bic, string iban, string herkunft) {
      bic = OhneLeerzeichen(bic);
      if (!Bankverbindung.ValBIC(bic))
        throw new ArgumentException($"Ungültige BIC für {herkunft} '{name}': '{bic}' ({bic.Length} Zeichen nach Entfernen von Leerraum). Erwartet werden 8 oder 11 Zeichen.");
      // The name is cut to 70 characters, and the IBAN is stripped of whitespace like the BIC.
      return new BankverbindungAbsender(Kurz(name, 70), bic, OhneLeerzeichen(iban));
    }

    /// <summary>
    /// Removes every whitespace character, including tabs and line breaks, not only spaces. null
    /// becomes "".
    /// </summary>
    private static string OhneLeerzeichen(string wert) => new((wert ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
    /// <summary>
    /// Returns the first laenge characters; for example, a 75-character name keeps its first 70.
    /// Throws on null because Length is read directly.
    /// </summary>
    private static string Kurz(string wert, int laenge) => wert.Length <= laenge ? wert : wert.Substring(0, laenge);
    /// <summary>
    /// Replaces semicolons with commas and line breaks with spaces, so the text cannot add a CSV
    /// field or a line.
    /// </summary>
    private static string Saeubern(string wert) => (wert ?? "").Replace(";", ",").Replace("\r", " ").Replace("\n", " ");
    private static string ZahlungsartText(PaymentMeansTypeCodes zahlungsart) =>
      zahlungsart == PaymentMeansTypeCodes.SEPADirectDebit ? "SEPA-Lastschrift" : "SEPA-Überweisung";
    /// <summary>
    /// Each character that the current platform forbids in file names becomes '_'. The length of
    /// the string stays the same.
    /// </summary>
    private static string SichererDateiname(string wert) => new(wert.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    private sealed record Bankdaten(string Name, string Iban, string Bic);

    /// <summary>
    /// Carries the loaded invoice data between the loading step and the SEPA, DATEV and mail
    /// builders. The string properties default to "".
    /// </summary>
    private sealed class Exportdaten {
      public int? EmpfKunden { get; init; }
      public int? EmpfMitarbeiter { get; init; }
      public int? EmpfMandanten { get; init; }
      public int? SepaMandat { get; init; }
      public string Rechnungsnummer { get; init; } = "";
      public DateTime Rechnungsdatum { get; init; }
      public decimal Brutto { get; init; }
      public string Beschreibung { get; init; } = "";
      public string Rechnungssteller { get; init; } = "";
      public string Ersteller { get; init; } = "";
      public string Rechnungsempfaenger { get; init; } = "";
      public PaymentMeansTypeCodes Zahlungsart { get; init; }
      public string GlaeubigerIban { get; init; } = "";
      public string Debitorenkonto { get; init; } = "";
    }
  }

  /// <summary>
  /// Holds the bytes, file name and media type of one mail attachment. The factory methods fix the
  /// media type for each export kind.
  /// </summary>
  public sealed class ERechnungMailAnhang {
    public byte[] Inhalt { get; }
    public string Dateiname { get; }
    public string Medientyp { get; }

    public ERechnungMailAnhang(byte[] inhalt, string dateiname, string medientyp) {
      Inhalt = inhalt;
      Dateiname = dateiname;
      Medientyp = medientyp;
    }

    public static ERechnungMailAnhang SepaLastschrift(byte[] inhalt, string dateiname = "SEPA-Lastschrift.xml") =>
      new(inhalt, dateiname, "application/xml");

    public static ERechnungMailAnhang SepaUeberweisung(byte[] inhalt, string dateiname = "SEPA-Ueberweisung.xml") =>
      new(inhalt, dateiname, "application/xml");

    public static ERechnungMailAnhang DatevBuchung(byte[] inhalt, string dateiname = "DATEV-Buchungen.csv") =>
      new(inhalt, dateiname, "text/csv");

    /// <summary>
    /// Reads the whole file into memory and uses only its file name, without the directory, as the
    /// attachment name.
    /// </summary>
    public static ERechnungMailAnhang AusDatei(string dateipfad, string medientyp) =>
      new(File.ReadAllBytes(dateipfad), Path.GetFileName(dateipfad), medientyp);
  }

  /// <summary>
  /// Collects what a mail needs. The recipient lists and attachments start empty, and the sender
  /// has a fixed default.
  /// </summary>
  public sealed class ERechnungMailDaten {
    public string Von { get; set; } = "rechnungsversand@mailer.example";
    public List<string> An { get; set; } = [];
    public List<string> Cc { get; set; } = [];
    public List<string> Bcc { get; set; } = [];
    public string Betreff { get; set; } = "";
    public string HtmlText { get; set; } = "";
    public List<ERechnungMailAnhang> Anhaenge { get; set; } = [];
  }

  internal static class ERechnungMailTexte {
    /// <summary>
    /// The flag only switches the sentence saying whether the accounting data was also sent.
    /// </summary>
    public static string FuerErsteller(string rechnungsnummer, bool buchhaltungsMailGesendet) =>
      "<p>Hallo,</p>" +
      $"<p>anbei erhalten Sie die von Ihnen erstellte Rechnung <strong>{Html(rechnungsnummer)}</strong> als PDF und XML.</p>" +
      (buchhaltungsMailGesendet
        ? "<p>Die Buchungs- und Zahlungsdaten wurden auch an die Buchhaltung gesendet.</p>"
        : "<p>Die Buchungs- und Zahlungsdaten wurden nicht an die Buchhaltung gesendet.</p>") +
      "<p>Sie können die Rechnung an den Kunden senden, indem Sie diese Mail weiterleiten oder den E-Mail-Versand in der Fakturierung verwenden.</p>" +
      "<p>Viele Grüße<br />Automatischer Rechnungsversand</p>";

    public static string FuerKunden(string rechnungsnummer, DateTime rechnungsdatum, decimal brutto, string rechnungssteller) =>
      $"<p>Guten Tag,</p>" +
      $"<p>anbei erhalten Sie Ihre Rechnung <strong>{Html(rechnungsnummer)}</strong> von {Html(rechnungssteller)} als PDF und als elektronisch verarbeitbare XML-Datei.</p>" +
      $"<p><strong>Die wichtigsten Rechnungsdaten auf einen Blick:</strong></p>" +
      $"<ul><li><strong>Rechnungsnummer:</strong> {Html(rechnungsnummer)}</li><li><strong>Rechnungsdatum:</strong> {rechnungsdatum:dd.MM.yyyy}</li><li><strong>Rechnungssteller:</strong> {Html(rechnungssteller)}</li><li><strong>Rechnungsbetrag:</strong> {Betrag(brutto)}</li></ul>" +
      $"<p>Bitte berücksichtigen Sie die in der Rechnung genannten Zahlungsbedingungen. Bei Rückfragen wenden Sie sich bitte an Ihren bekannten Ansprechpartner.</p>" +
      $"<p>Mit freundlichen Grüßen<br />{Html(rechnungssteller)}</p>";

    public static string FuerBuchhaltung(
      string rechnungsnummer,
      DateTime rechnungsdatum,
      decimal brutto,
      string rechnungssteller,
      string rechnungsempfaenger,
      string ersteller,
      string zahlungsart,
      string debitorenkonto) =>
      $"<p>Hallo,</p>" +
      $"<p>für die Rechnung <strong>{Html(rechnungsnummer)}</strong> stehen die Buchungs- und Zahlungsdaten bereit. Im Anhang befinden sich die SEPA-Datei für den Zahlungsverkehr und die DATEV-Datei für die Buchung.</p>" +
      $"<p><strong>Die wichtigsten Rechnungsdaten auf einen Blick:</strong></p>" +
      $"<ul><li><strong>Rechnungsnummer:</strong> {Html(rechnungsnummer)}</li><li><strong>Rechnungsdatum:</strong> {rechnungsdatum:dd.MM.yyyy}</li><li><strong>Rechnungssteller:</strong> {Html(rechnungssteller)}</li><li><strong>Rechnungsempfänger:</strong> {Html(rechnungsempfaenger)}</li><li><strong>Rechnungsbetrag:</strong> {Betrag(brutto)}</li><li><strong>Zahlungsart:</strong> {Html(zahlungsart)}</li><li><strong>Debitorenkonto:</strong> {Html(debitorenkonto)}</li><li><strong>Erstellt von:</strong> {Html(ersteller)}</li></ul>" +
      $"<p>Die DATEV-Datei kann für die Verbuchung und die SEPA-Datei für die weitere Verarbeitung im Zahlungsverkehr verwendet werden.</p>" +
      $"<p>Viele Grüße<br />Automatischer Rechnungsversand</p>";

    /// <summary>
    /// Formats with German separators and two decimals, so 1234.5 becomes "1.234,50 EUR".
    /// </summary>
    private static string Betrag(decimal betrag) =>
      betrag.ToString("N2", CultureInfo.GetCultureInfo("de-DE")) + " EUR";

    /// <summary>
    /// Treats null as "" before encoding, so every inserted string is escaped for HTML.
    /// </summary>
    private static string Html(string wert) => WebUtility.HtmlEncode(wert ?? "");
  }
}
