/*
 * Unit tests for invoice arithmetic and input checks that need no database. Testdaten supplies a
 * valid invoice or its properties. Each theory row then changes one input and expects
 * ArgumentException, either from the constructor, from the add methods or from Validate. The fact
 * tests pin exact rounded totals for positions, document-level allowances and charges, and tax
 * groups.
 */
using ERechnungDto;
using ERechnungMain;
using s2industries.ZUGFeRD;

namespace ERechnungTests;

public class RechnungTests
{
    /// <summary>
    /// Enum codes are cast to int once here because the add methods take integer codes.
    /// </summary>
    private const int S = (int)TaxCategoryCodes.S, E = (int)TaxCategoryCodes.E, Stueck = (int)QuantityCodes.H87;

    [Fact]
    public void Vorschau_rechnet_Positionen_Nachlaesse_Abgaben_und_Steuer_je_Satz()
    {
        ERechnung rechnung = Testdaten.Rechnung();
        rechnung.AddRechnungsPosition("Beratung", 33.333m, 3, Stueck, S, 19, nachlassProzent: 10, nachlassBegruendung: "Treuerabatt");
        rechnung.AddRechnungsPosition("Fachbuch", 12.45m, 2, Stueck, S, 7);
        rechnung.AddRechnungsPosition("Versand", 4.99m, 1, Stueck, S, 19);
        rechnung.AddDokumentenNachlaesse(5, S, 19, "Skonto");
        rechnung.AddDokumentenAbgaben(2, S, 7, "Verpackung");

        rechnung.CalculateTotalsForPreview();
        // The second call must leave every total unchanged; totals added on each call would break
        // the assertions below.
        rechnung.CalculateTotalsForPreview();

        // 3 x 33.333 = 100.00 less 10 % = 90.00; 24.90; 4.99.
        Assert.Equal(new[] { 90.00m, 24.90m, 4.99m }, Enumerable.Range(1, 3).Select(rechnung.GetPositionsGesamtNetto));
        // 90.00 net at 19 % gives 90.00 + 17.10 = 107.10.
        Assert.Equal(107.10m, rechnung.GetPositionsGesamtBrutto(1));
        // 19 %: 94.99 less 5 % (4.75) = 90.24, tax 17.15; 7 %: 24.90 plus 2 % (0.50) = 25.40, tax 1.78.
        Assert.Equal(115.64m, rechnung.GetGesamtNetto());
        Assert.Equal(115.64m + 17.15m + 1.78m, rechnung.GetGesamtBrutto());
    }

    [Fact]
    public void Steuer_wird_je_Steuergruppe_aus_den_gerundeten_Zeilen_gerundet()
    {
        ERechnung rechnung = Testdaten.Rechnung();
        for (int i = 0; i < 3; i++)
            rechnung.AddRechnungsPosition("Porto", 0.02m, 1, Stueck, S, 19);

        rechnung.CalculateTotalsForPreview();

        // Per line 0.0038 would round to 0.00; the group 0.06 x 19 % = 0.0114 gives 0.01.
        Assert.Equal(0.00m, rechnung.GetPositionsGesamtBrutto(1) - rechnung.GetPositionsGesamtNetto(1));
        // Three lines of 0.02 net give 0.06, plus tax rounded per group to 0.01, so the gross
        // total is 0.07.
        Assert.Equal(0.07m, rechnung.GetGesamtBrutto());
    }

    [Fact]
    public void Steuerbefreite_Position_braucht_einen_Grund()
    {
        ERechnung rechnung = Testdaten.Rechnung();
        // A tax-exempt position without an exemption reason is rejected; the same call with a
        // reason succeeds, and the 50 passes through untaxed.
        Assert.Throws<ArgumentException>(() => rechnung.AddRechnungsPosition("Versicherung", 50, 1, Stueck, E, 0));
        rechnung.AddRechnungsPosition("Versicherung", 50, 1, Stueck, E, 0, umsatzsteuerbefreiungsgrund: "§ 4 Nr. 10 UStG");
        rechnung.CalculateTotalsForPreview();
        Assert.Equal(50m, rechnung.GetGesamtBrutto());
    }

    /// <summary>
    /// Each factory passes one invalid header value to Testdaten.Rechnung. For IBANs, the first has
    /// 21 characters instead of the 22 a German IBAN has. The second has the right length, so it
    /// can fail only on its check digits.
    /// </summary>
    public static TheoryData<string, Func<ERechnung>> AbgelehnteKopfdaten => new()
    {
        { "Nummer kürzer als 16", () => Testdaten.Rechnung(rechnungsNummer: "BL-2026-12-1") },
        { "Postleitzahl", () => Testdaten.Rechnung(postleitzahlRechnungssteller: "7017") },
        { "E-Adresse ohne @", () => Testdaten.Rechnung(eAdresseRechnungssteller: "rechnung.example") },
        { "weder Steuernummer noch USt-ID", () => Testdaten.Rechnung(ustIDRechnungssteller: null) },
        { "USt-ID zu kurz", () => Testdaten.Rechnung(ustIDRechnungssteller: "DE1") },
        { "Telefon mit zu wenig Ziffern", () => Testdaten.Rechnung(telefonnummerRechnungssteller: "07") },
        { "leere Referenz", () => Testdaten.Rechnung(rechnungsempfaengerReferenz: "") },
        { "Bezahlart", () => Testdaten.Rechnung(bezahlArtCode: (int)PaymentMeansTypeCodes.Unknown) },
        { "Lastschrift ohne Gläubiger-ID", () => Testdaten.Rechnung(bezahlArtCode: (int)PaymentMeansTypeCodes.SEPADirectDebit, mandatsreferenz: "M-1") },
        { "Lastschrift mit kurzer Gläubiger-ID", () => Testdaten.Rechnung(bezahlArtCode: (int)PaymentMeansTypeCodes.SEPADirectDebit, GlaeubigerIDNummer: "DE98ZZZ", mandatsreferenz: "M-1") },
        { "Lastschrift ohne Mandat", () => Testdaten.Rechnung(bezahlArtCode: (int)PaymentMeansTypeCodes.SEPADirectDebit, GlaeubigerIDNummer: Testdaten.GlaeubigerID) },
        { "IBAN-Länge", () => Testdaten.Rechnung(ibanKonto: "DE8937040044053201300") },
        { "IBAN-Prüfsumme", () => Testdaten.Rechnung(ibanKonto: "DE88370400440532013000") },
        { "fällig vor Rechnungsdatum", () => Testdaten.Rechnung(faelligkeitsDatum: new DateTime(2026, 12, 13)) },
    };

    [Theory]
    [MemberData(nameof(AbgelehnteKopfdaten))]
    public void Konstruktor_lehnt_ungueltige_Kopfdaten_ab(string fall, Func<ERechnung> erstelle)
    {
        // The lambda runs inside Assert.Throws, so the constructor itself must throw; fall only
        // labels the case.
        Assert.Throws<ArgumentException>(erstelle);
        Assert.NotNull(fall);
    }

    [Fact]
    public void Konstruktor_nimmt_Steuernummer_und_Lastschrift_an()
    {
        // A tax number can replace the VAT id, and a direct debit is accepted once both the
        // creditor id and the mandate reference are present.
        ERechnung rechnung = Testdaten.Rechnung(ustIDRechnungssteller: null, steuernummerRechnungssteller: "99/123/45678",
            bezahlArtCode: (int)PaymentMeansTypeCodes.SEPADirectDebit, GlaeubigerIDNummer: Testdaten.GlaeubigerID, mandatsreferenz: "M-1");
        rechnung.AddRechnungsPosition("Beratung", 100, 1, Stueck, S, 19);
        rechnung.Validate();
        Assert.Equal("Invoice", rechnung.getArt());
    }

    public static TheoryData<string, Action<ERechnung>> AbgelehntePositionen => new()
    {
        { "Name zu kurz", r => r.AddRechnungsPosition("AB", 1, 1, Stueck, S, 19) },
        { "negativer Preis", r => r.AddRechnungsPosition("Beratung", -1, 1, Stueck, S, 19) },
        { "Menge 0", r => r.AddRechnungsPosition("Beratung", 1, 0, Stueck, S, 19) },
        { "Einheit unbekannt", r => r.AddRechnungsPosition("Beratung", 1, 1, (int)QuantityCodes.Unknown, S, 19) },
        { "Standard mit 0 %", r => r.AddRechnungsPosition("Beratung", 1, 1, Stueck, S, 0, umsatzsteuerbefreiungsgrund: "frei") },
        { "befreit mit 19 %", r => r.AddRechnungsPosition("Beratung", 1, 1, Stueck, E, 19) },
        { "Nachlass über 100 %", r => r.AddRechnungsPosition("Beratung", 1, 1, Stueck, S, 19, nachlassProzent: 101, nachlassBegruendung: "zu viel") },
        { "Nachlass ohne Grund", r => r.AddRechnungsPosition("Beratung", 1, 1, Stueck, S, 19, nachlassProzent: 5) },
        { "Zeitraum nur mit Beginn", r => r.AddRechnungsPosition("Beratung", 1, 1, Stueck, S, 19, abrechnungszeitraumStart: new DateTime(2026, 1, 1)) },
        { "Zeitraum verkehrt", r => r.AddRechnungsPosition("Beratung", 1, 1, Stueck, S, 19, abrechnungszeitraumStart: new DateTime(2026, 2, 1), abrechnungszeitraumEnde: new DateTime(2026, 1, 1)) },
        { "Dokumentnachlass 0 %", r => r.AddDokumentenNachlaesse(0, S, 19, "Skonto") },
        { "Dokumentabgabe ohne Grund", r => r.AddDokumentenAbgaben(2, S, 19, " ") },
        { "Dokumentnachlass befreit mit 7 %", r => r.AddDokumentenNachlaesse(2, E, 7, "Skonto") },
    };

    [Theory]
    [MemberData(nameof(AbgelehntePositionen))]
    public void Positionen_Nachlaesse_und_Abgaben_werden_geprueft(string fall, Action<ERechnung> hinzufuegen)
    {
        // Each case gets a fresh valid invoice, so every rejection stems from that case's single
        // call.
        Assert.Throws<ArgumentException>(() => hinzufuegen(Testdaten.Rechnung()));
        Assert.NotNull(fall);
    }

    /// <summary>
    /// Each action breaks one part of otherwise valid properties, and the failure only has to come
    /// from Validate or the constructor.
    /// </summary>
    public static TheoryData<string, Action<ERechnungProperties>> AbgelehnteRechnungen => new()
    {
        { "keine Position", p => p.listeRechnungsPositionen.Clear() },
        { "Gutschrift", p => p.rechnungsinformationen.rechnungsArt = (int)InvoiceType.CreditNote },
        { "ohne Rechnungsdatum", p => p.rechnungsinformationen.rechnungsDatum = default },
        { "weder Fälligkeit noch Beschreibung", p => p.rechnungsinformationen.faelligkeitsBeschreibung = null },
        { "kein Geschäftsprozess", p => p.processKontrolle = null },
        { "Empfänger ohne Straße", p => p.rechnungsempfaenger.strasse = "" },
        { "Ländercode", p => p.rechnungsempfaenger.setTypeCode(1) },
        { "E-Mail mit Anzeigename", p => p.rechnungsempfaengerElektronischeAdresse.adresse = "Max <max@kunde.example>" },
        { "USt-ID doppelt", p => p.rechnungsstellerSteuerInformationen.Add(new SteuerRegistrierung { steuerNummer = "DE999999999", steuerTypCode = (int)TaxRegistrationSchemeID.VA }) },
        { "kein Bankkonto", p => p.glaeubigerBankKonten.Clear() },
        { "ausländische IBAN", p => p.glaeubigerBankKonten[0].iban = "AT611904300234573201" },
        { "Lastschrift ohne Schuldnerkonto", p => p.rechnungsinformationen.bezahlMethode = new Bezahlmethode
            { bezahlmethodeTypeCode = (int)PaymentMeansTypeCodes.SEPADirectDebit, glaeubigerIdNummer = Testdaten.GlaeubigerID, mandatesreferenz = "M-1" } },
        { "Nachlass ohne passende Steuergruppe", p => p.listeRechnungsNachlaesse.Add(new DokumentNachlassAbgabe(0, 5, new Steuer(7) { steuerKategorieCode = S }, "Skonto")) },
    };

    [Theory]
    [MemberData(nameof(AbgelehnteRechnungen))]
    public void Validate_lehnt_unvollstaendige_Rechnungen_ab(string fall, Action<ERechnungProperties> aendere)
    {
        ERechnungProperties properties = Testdaten.Properties();
        // The unchanged properties must validate first, so a later failure can be pinned to the
        // one change.
        new ERechnung(properties).Validate();
        aendere(properties);
        // Construction and validation both sit inside the lambda, so the ArgumentException may
        // come from either.
        Assert.Throws<ArgumentException>(() => new ERechnung(properties).Validate());
        Assert.NotNull(fall);
    }
}
