/*
 * Runs ERechnung and RechnungsParteinFunktionen against the test database of the shared Datenbank
 * fixture. The tests check number allocation, party and bank lookups, the rejection of unusable
 * SEPA mandates, storing invoice XML, and building templates from stored invoices or contracts.
 * Every test uses the same database, so each one takes its own invoice numbers and IDs, and
 * Zweigstelle adds Mandant 712 only when it is missing. Rechnung builds one fixed invoice from
 * Testdaten, and Gespeichert reads its row back from Rechnungsausgangsbuch by invoice number.
 */
using System.Data;
using System.Xml.Linq;
using BJ.DB;
using ERechnungDto;
using ERechnungMain;
using ERechnungPartein;
using s2industries.ZUGFeRD;

namespace ERechnungTests;

[Collection(nameof(Datenbank))]
public class DatenbankTests(Datenbank db)
{
    /// <summary>
    /// The same namespace the invoice XML uses for its ram: elements; the asserts need it to find
    /// them in the stored XRechnung.
    /// </summary>
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

    /// <summary>
    /// An invoice of Mandant 711 to customer 1001: a 19 % line with 10 % discount and a 7 % line.
    /// </summary>
    internal static ERechnungProperties Rechnung(string nummer)
    {
        ERechnungProperties p = Testdaten.Properties();
        p.rechnungsinformationen.rechnungsNummer = nummer;
        p.rechnungsinformationen.rechnungsbeschreibung = "Beratung und Fachbuch";
        p.metaInformationen.mandantenID = 711;
        p.metaInformationen.kundenID = 1001;
        p.metaInformationen.username = "5";
        // The discount applies to the first position, the 19 % "Beratung" line: 10 % of 100.00 is
        // 10.00, which leaves 90.00.
        p.listeRechnungsPositionen[0].nachlassProzent = 10;
        p.listeRechnungsPositionen[0].nachlassBegruendung = "Treuerabatt";
        // Adds a 7 % line of 2 × 12.45 = 24.90 with no discount, matching the amounts the XML test
        // asserts.
        p.listeRechnungsPositionen.Add(new Rechnungsposition(2, "Fachbuch", 12.45m, 2, 0, "")
        {
            einheitsCode = (int)QuantityCodes.H87, steuerKategorieCode = (int)TaxCategoryCodes.S, umsatzsteuerSatz = 7, beschreibung = "2. Auflage"
        });
        return p;
    }

    /// <summary>
    /// The CAST to nvarchar(max) is rewritten to text by the T-SQL translation. Single() fails when
    /// there is no row or more than one, so every read also checks that the number is unique.
    /// </summary>
    private DataRow Gespeichert(string nummer) => db.Conn.Fill(
        "SELECT ID, Mandanten, Brutto, Netto, Username, CAST(XRechnung AS nvarchar(max)) AS XRechnung, ZUGFeRD FROM Rechnungsausgangsbuch WHERE Rechnungsnummer = @Nummer",
        "@Nummer", nummer).Rows.Cast<DataRow>().Single();

    [Fact]
    public void Rechnungsnummer_beginnt_mit_101_und_fuellt_Luecken()
    {
        // A date with no invoices yet starts its numbering at 101.
        Assert.Equal("BL-2026-06-01-101", ERechnung.CreateRechnungsnummer(db.Conn, new DateTime(2026, 6, 1), 711));

        // Number 101 is taken in Rechnungsausgangsbuch and 103 in Rechnungen, so the expected 102
        // shows that both tables are checked and that the lowest free number is returned.
        db.Conn.ExecuteEx("INSERT INTO Rechnungsausgangsbuch (Mandanten, Rechnungsnummer) VALUES (@Mandant, @Nummer)", "@Mandant", 711, "@Nummer", "BL-2026-06-02-101");
        db.Conn.ExecuteEx("INSERT INTO Rechnungen (Ersteller, Rechnungsnummer) VALUES (@Mandant, @Nummer)", "@Mandant", 711, "@Nummer", "BL-2026-06-02-103");
        Assert.Equal("BL-2026-06-02-102", ERechnung.CreateRechnungsnummer(db.Conn, new DateTime(2026, 6, 2), 711));
    }

    [Fact]
    public void Parteien_fuer_Kunde_Mitarbeiter_Mandant_und_SEPA_Mandat()
    {
        RechnungsParteien kunde = RechnungsParteinFunktionen.GetRechnungsPartein(db.Conn, 711, KID: 1001);
        Assert.Equal(("Beispiel Makler GmbH", "Königstraße 1", "70173"), (kunde.rechnungssteller.name, kunde.rechnungssteller.strasse, kunde.rechnungssteller.postleitzahl));
        // For a customer, the seller's tax number is expected with scheme FC.
        Assert.Equal(("99/123/45678", (int)TaxRegistrationSchemeID.FC), kunde.GetSteuerRegistrierungenRechnungssteller().Select(s => (s.steuerNummer, s.steuerTypCode)).Single());
        Assert.Equal(("Max Kunde", "Hauptstraße 5", "Hinterhaus", "max@kunde.example"),
            (kunde.rechnungsempfaenger.name, kunde.rechnungsempfaenger.strasse, kunde.rechnungsempfaenger.extraAdresszeile, kunde.eAdresseRechnungsempfaenger.adresse));
        Assert.Equal((1001m, 1m, "MANDAT-1001", Testdaten.GlaeubigerID), (kunde.kundenID, kunde.sepaMandatsID, kunde.bezahlmethode.mandatesreferenz, kunde.bezahlmethode.glaeubigerIdNummer));

        RechnungsParteien mitarbeiter = RechnungsParteinFunktionen.GetRechnungsPartein(db.Conn, 711, MiID: 31);
        Assert.Equal(("Erika Muster", "Weinsteige 12", "erika@makler.example", 31m),
            (mitarbeiter.rechnungsempfaenger.name, mitarbeiter.rechnungsempfaenger.strasse, mitarbeiter.eAdresseRechnungsempfaenger.adresse, mitarbeiter.mitarbeiterID));

        RechnungsParteien mandant = RechnungsParteinFunktionen.GetRechnungsPartein(db.Conn, 711, MaID: 711);
        Assert.Equal(("Beispiel Makler GmbH", "rechnung@makler.example", 711m), (mandant.rechnungsempfaenger.name, mandant.eAdresseRechnungsempfaenger.adresse, mandant.empfMandantenID));

        RechnungsParteien sepa = RechnungsParteinFunktionen.GetRechnungsPartein(db.Conn, 711, SepaID: 1);
        Assert.Null(sepa.lastschriftFehler);
        Assert.Equal(("Max Kunde", 1001m, 1m), (sepa.rechnungsempfaenger.name, sepa.kundenID, sepa.sepaMandatsID));

        // Passing more than one kind of recipient at once is rejected.
        Assert.Throws<ArgumentException>(() => RechnungsParteinFunktionen.GetRechnungsPartein(db.Conn, 711, KID: 1001, MiID: 31));
        // An unknown Mandant gives an empty seller rather than an exception.
        Assert.Null(RechnungsParteinFunktionen.GetRechnungsPartein(db.Conn, 799, KID: 1001).rechnungssteller.name);
    }

    /// <summary>
    /// The rows cover, in order: an ID that does not exist, no Mandant, a different Mandant, no
    /// valid-from date, a valid-from date 30 days ahead, a Mandant without a creditor ID, and an
    /// empty mandate reference.
    /// </summary>
    [Theory]
    [InlineData(999, null, null, null, 711, "nicht gefunden")]
    [InlineData(11, null, "M-11", -30, 711, "kein Mandant zugeordnet")]
    [InlineData(12, 712, "M-12", -30, 711, "gehört zu Mandant 712")]
    [InlineData(13, 711, "M-13", null, 711, "Gültigkeitsdatum")]
    [InlineData(14, 711, "M-14", 30, 711, "erst ab")]
    [InlineData(15, 712, "M-15", -30, 712, "keine Gläubiger-ID")]
    [InlineData(16, 711, "", -30, 711, "fehlt die Mandatsreferenz")]
    public void Unbrauchbares_SEPA_Mandat_wird_gemeldet(int sepaID, int? mandant, string referenz, int? gueltigInTagen, int aussteller, string fehler)
    {
        // Mandant 712 must exist before the rows that refer to it are inserted.
        Zweigstelle();
        // ID 999 is not inserted, so that row tests a mandate that cannot be found.
        if (sepaID != 999)
            db.Conn.ExecuteEx("INSERT INTO SepaMandat (ID, Mandanten, Konto, Mandatsreferenz, MandatsreferenzSeit) VALUES (@ID, @Mandant, 99, @Referenz, @Seit)",
                "@ID", sepaID, "@Mandant", mandant, "@Referenz", referenz, "@Seit", gueltigInTagen.HasValue ? DateTime.Now.AddDays(gueltigInTagen.Value) : null);

        RechnungsParteien parteien = RechnungsParteinFunktionen.GetRechnungsPartein(db.Conn, aussteller, SepaID: sepaID);

        // Each unusable mandate is reported in lastschriftFehler and leaves the recipient empty.
        Assert.Contains(fehler, parteien.lastschriftFehler);
        Assert.Null(parteien.rechnungsempfaenger.name);
    }

    [Fact]
    public void SEPA_Mandat_ohne_EMail_der_Person_oder_ohne_Kunden()
    {
        db.Conn.ExecuteEx("INSERT INTO Person VALUES (3, 'Anna', 'Kunde', 1)");
        db.Conn.ExecuteEx("INSERT INTO KundenPersonen (KundenID, PersonID, Typ) VALUES (1001, 3, 'Haushalt')");
        // Account 3 ties mandate 3 to customer 1001 and person 3; account 4 names customer 9999
        // and no person, so mandate 4 leads to no customer.
        db.Conn.ExecuteEx("INSERT INTO KUBankverbindung (ID, Kunden, Person) VALUES (3, 1001, 3), (4, 9999, NULL)");
        db.Conn.ExecuteEx("INSERT INTO SepaMandat VALUES (3, 711, 3, 'M-3', '2023-01-01'), (4, 711, 4, 'M-4', '2023-01-01')");

        RechnungsParteien ohneEMail = RechnungsParteinFunktionen.GetRechnungsPartein(db.Conn, 711, SepaID: 3);
        // The name comes from the person, and the missing e-mail comes back as an empty string,
        // not null.
        Assert.Equal(("Anna Kunde", "", 1001m), (ohneEMail.rechnungsempfaenger.name, ohneEMail.eAdresseRechnungsempfaenger.adresse, ohneEMail.kundenID));

        RechnungsParteien ohneKunden = RechnungsParteinFunktionen.GetRechnungsPartein(db.Conn, 711, SepaID: 4);
        // Without a customer, the name and kundenID stay null, but the mandate ID is still
        // returned.
        Assert.Equal((null, null, 4m), (ohneKunden.rechnungsempfaenger.name, ohneKunden.kundenID, ohneKunden.sepaMandatsID));
    }

    [Fact]
    public void Bankkonto_des_Mandanten_oder_des_SEPA_Mandats()
    {
        // With false the ID is read as a Mandant, with true as a SEPA mandate (mandate 1 here).
        BankKonto mandant = ERechnung.GetBankKonto(db.Conn, 711, false);
        Assert.Equal(("DE89 3704 0044 0532 0130 00", "COBADEFFXXX", "Commerzbank"), (mandant.iban, mandant.bic, mandant.bankName));
        BankKonto mandat = ERechnung.GetBankKonto(db.Conn, 1, true);
        Assert.Equal(("DE02 1203 0000 0000 2020 51", "DEUTDEFFXXX", "Deutsche Bank"), (mandat.iban, mandat.bic, mandat.bankName));
        // An unknown Mandant gives a BankKonto with no IBAN, not null.
        Assert.Null(ERechnung.GetBankKonto(db.Conn, 799, false).iban);
    }

    [Fact]
    public void XML_wird_gespeichert_und_doppelte_Nummer_oder_fremder_Lauf_abgelehnt()
    {
        ERechnung rechnung = new(Rechnung("BL-2026-05-04-101"));
        rechnung.AddNotiz("Vielen Dank für Ihren Auftrag.");
        rechnung.SaveXmlToDatabase(db.Conn);

        DataRow row = Gespeichert("BL-2026-05-04-101");
        // 19 %: 100.00 less 10 % = 90.00, tax 17.10; 7 %: 24.90, tax 1.74.
        Assert.Equal((711m, 114.90m, 133.74m, "5"), (row["Mandanten"], row["Netto"], row["Brutto"], row["Username"]));
        // Only the XML is saved here; the ZUGFeRD column stays NULL.
        Assert.Equal(DBNull.Value, row["ZUGFeRD"]);
        XDocument xml = XDocument.Parse((string)row["XRechnung"]);
        // The second child of the root is ExchangedDocument, whose ID is the invoice number.
        Assert.Equal("BL-2026-05-04-101", xml.Root.Elements().ElementAt(1).Element(Ram + "ID").Value);
        Assert.Equal("Vielen Dank für Ihren Auftrag.", xml.Descendants(Ram + "IncludedNote").Single().Value);
        XElement settlement = xml.Descendants(Ram + "ApplicableHeaderTradeSettlement").Single();
        Assert.Equal(new[] { ("19.00", "17.10"), ("7.00", "1.74") }, settlement.Elements(Ram + "ApplicableTradeTax")
            .Select(t => (t.Element(Ram + "RateApplicablePercent").Value, t.Element(Ram + "CalculatedAmount").Value)));

        // Saving the same number again fails with a plain Exception.
        Exception doppelt = Assert.Throws<Exception>(() => new ERechnung(Rechnung("BL-2026-05-04-101")).SaveXmlToDatabase(db.Conn));
        Assert.Contains("bereits vorhanden", doppelt.Message);

        // RETURNING is PostgreSQL syntax and passes through the translation unchanged; this run
        // belongs to Mandant 712, while the invoice is for 711.
        int fremderLauf = Convert.ToInt32(db.Conn.ExecuteEx("INSERT INTO Rechnungslauf (MandantenID) VALUES (@Mandant) RETURNING ID", "@Mandant", 712));
        ERechnungProperties imLauf = Rechnung("BL-2026-05-04-102");
        imLauf.metaInformationen.rechnungslaufID = fremderLauf;
        imLauf.metaInformationen.leistungszeitraumVon = new DateTime(2026, 4, 1);
        imLauf.metaInformationen.leistungszeitraumBis = new DateTime(2026, 4, 30);
        ArgumentException lauf = Assert.Throws<ArgumentException>(() => new ERechnung(imLauf).SaveXmlToDatabase(db.Conn));
        Assert.Contains("stimmen nicht überein", lauf.Message);
        // The mismatch is rejected before any row is written.
        Assert.Empty(db.Conn.Fill("SELECT ID FROM Rechnungsausgangsbuch WHERE Rechnungsnummer = @Nummer", "@Nummer", "BL-2026-05-04-102").Rows);
    }

    [Fact]
    public void Vorlage_aus_gespeicherter_Rechnung()
    {
        new ERechnung(Rechnung("BL-2026-05-05-101")).SaveXmlToDatabase(db.Conn);
        int id = Convert.ToInt32(Gespeichert("BL-2026-05-05-101")["ID"]);

        // The invoice was saved with username "5"; asking with 6 returns no template.
        ERechnungProperties vorlage = ERechnung.GetRechnungAlsVorlage(db.Conn, id, 711, 5);

        // The number and date are cleared, so an invoice built from the template needs new ones.
        Assert.Null(vorlage.rechnungsinformationen.rechnungsNummer);
        Assert.Equal(default, vorlage.rechnungsinformationen.rechnungsDatum);
        Assert.Equal(("Beratung und Fachbuch", 711, 1001), (vorlage.rechnungsinformationen.rechnungsbeschreibung, vorlage.metaInformationen.mandantenID, vorlage.metaInformationen.kundenID));
        Assert.Equal(("Beispiel Makler GmbH", "Max Kunde", "max@kunde.example", "0711 123456"),
            (vorlage.rechnungssteller.name, vorlage.rechnungsempfaenger.name, vorlage.rechnungsempfaengerElektronischeAdresse.adresse, vorlage.rechnungsstellerKontakt.telefonnummer));
        Assert.Equal(("DE123456789", (int)TaxRegistrationSchemeID.VA), vorlage.rechnungsstellerSteuerInformationen.Select(s => (s.steuerNummer, s.steuerTypCode)).Single());
        Assert.Equal((int)PaymentMeansTypeCodes.SEPACreditTransfer, vorlage.rechnungsinformationen.bezahlMethode.bezahlmethodeTypeCode);
        // Positions come back with their price, quantity, unit, tax rate and discount as they were
        // stored.
        Assert.Equal(new[] { ("Beratung", 100m, 1m, (int)QuantityCodes.HUR, 19m, 10m, "Treuerabatt"), ("Fachbuch", 12.45m, 2m, (int)QuantityCodes.H87, 7m, 0m, "") },
            vorlage.listeRechnungsPositionen.Select(p => (p.name, p.nettoEinheitsPreis, p.inRechnungGestelleMenge, p.einheitsCode, p.umsatzsteuerSatz, p.nachlassProzent, p.nachlassBegruendung)));
        Assert.Equal("2. Auflage", vorlage.listeRechnungsPositionen[1].beschreibung);

        Assert.Null(ERechnung.GetRechnungAlsVorlage(db.Conn, id, 711, 6));
    }

    [Fact]
    public void Vorlage_aus_Vertrag_wird_mit_Einheit_Nummer_und_Datum_gespeichert()
    {
        ERechnungProperties vorlage = ERechnung.GetRechnungAlsVorlageVonVertrag(db.Conn, 501, 711, 5);

        Rechnungsposition position = vorlage.listeRechnungsPositionen.Single();
        // The contract's billing period is expected to start on 15 March of the current year and
        // to run three months.
        DateTime start = new(DateTime.Today.Year, 3, 15);
        Assert.Equal(("Privathaftpflicht Komfort (PHV-01)", 100.00m, 19m, start, start.AddMonths(3)),
            (position.name, position.nettoEinheitsPreis, position.umsatzsteuerSatz, position.abrechnungszeitraumStart.Value, position.abrechnungszeitraumEnde.Value));
        Assert.Equal(("Max Kunde", "DE89 3704 0044 0532 0130 00", 1001), (vorlage.rechnungsempfaenger.name, vorlage.glaeubigerBankKonten.Single().iban, vorlage.metaInformationen.kundenID));
        // The template from the contract does not validate yet; the unit code, number and date are
        // set below before it is saved.
        Assert.Throws<ArgumentException>(() => new ERechnung(vorlage).Validate());

        position.einheitsCode = (int)QuantityCodes.C62;
        vorlage.rechnungsinformationen.rechnungsNummer = "BL-2026-05-06-101";
        vorlage.rechnungsinformationen.rechnungsDatum = DateTime.Today;
        new ERechnung(vorlage).SaveXmlToDatabase(db.Conn);

        // 100.00 net at 19 % gives 119.00 gross.
        Assert.Equal((100.00m, 119.00m), (Gespeichert("BL-2026-05-06-101")["Netto"], Gespeichert("BL-2026-05-06-101")["Brutto"]));
        Assert.Null(ERechnung.GetRechnungAlsVorlageVonVertrag(db.Conn, 501, 711, 6));

        Zweigstelle();
        // Contract 502 belongs to Mandant 712, so Mandant 711 gets no template for it.
        db.Conn.ExecuteEx("INSERT INTO Vertraege (ID, Mandanten, Kunden, Produkte, Gesellschaften, Beitrag, Beginndatum) VALUES (502, 712, 1001, 1, 1, 119.00, '2020-03-15')");
        Assert.Null(ERechnung.GetRechnungAlsVorlageVonVertrag(db.Conn, 502, 711, 5));
    }

    /// <summary>
    /// Inserts Mandant 712 only when it is missing, because the database is shared by all tests and
    /// by every row of the theory.
    /// </summary>
    private void Zweigstelle() =>
        db.Conn.ExecuteEx("INSERT INTO Mandanten (ID, Nummer, Name) SELECT 712, 'ZW', 'Zweigstelle' WHERE NOT EXISTS (SELECT 1 FROM Mandanten WHERE ID = 712)");
}
