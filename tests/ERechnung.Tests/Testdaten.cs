/*
 * Test fixtures for one invoice, built two ways: Rechnung passes a default for every field to the
 * ERechnung constructor, and Properties fills an ERechnungProperties object step by step with the
 * same seller, buyer, reference and bank data. Tests name only the arguments they want to change
 * and keep the rest.
 */
using ERechnungDto;
using ERechnungMain;
using s2industries.ZUGFeRD;

namespace ERechnungTests;

/// <summary>
/// A valid invoice of Mandant 711; each test changes only what it is about.
/// </summary>
internal static class Testdaten
{
    /// <summary>
    /// Iban is both the default ibanKonto of Rechnung and the IBAN of the bank account in
    /// Properties, so the two fixtures stay in line.
    /// </summary>
    public const string Iban = "DE89370400440532013000";
    public const string GlaeubigerID = "DE98ZZZ09999999999";

    /// <summary>
    /// Every parameter has a default so a test can override a single named argument. A DateTime
    /// cannot be a constant default, so rechnungsDatum comes in as null and is replaced below by
    /// the same fixed date that Properties sets. faelligkeitsDatum, the creditor ID, the mandate
    /// reference and the tax number stay null unless a test passes them. The BIC and bank name are
    /// not parameters, so tests cannot change them.
    /// </summary>
    public static ERechnung Rechnung(string rechnungsNummer = "BL-2026-12-14-101", string nameRechnungssteller = "Beispiel Makler GmbH",
        string postleitzahlRechnungssteller = "70173", string stadtRechnungssteller = "Stuttgart", string strasseRechnungssteller = "Königstraße 1",
        string eAdresseRechnungssteller = "rechnung@makler.example", string ustIDRechnungssteller = "DE123456789", string kontaktNameRechnungssteller = "Erika Muster",
        string emailAdresseRechnungssteller = "erika@makler.example", string telefonnummerRechnungssteller = "0711 123456",
        string nameRechnungsempfaenger = "Max Kunde", string postleitzahlRechnungsempfaenger = "10115", string stadtRechnungsempfaenger = "Berlin",
        string strasseRechnungsempfaenger = "Hauptstraße 5", string eAdresseRechnungsempfaenger = "max@kunde.example", string rechnungsempfaengerReferenz = "K-4711",
        int bezahlArtCode = (int)PaymentMeansTypeCodes.SEPACreditTransfer, string GlaeubigerIDNummer = null, string mandatsreferenz = null,
        string faelligkeitsBeschreibung = "Zahlbar innerhalb von 10 Tagen", string ibanKonto = Iban, DateTime? rechnungsDatum = null,
        DateTime? faelligkeitsDatum = null, string steuernummerRechnungssteller = null) =>
        new(rechnungsNummer, nameRechnungssteller, postleitzahlRechnungssteller, stadtRechnungssteller, strasseRechnungssteller, eAdresseRechnungssteller,
            ustIDRechnungssteller, kontaktNameRechnungssteller, emailAdresseRechnungssteller, telefonnummerRechnungssteller, nameRechnungsempfaenger,
            postleitzahlRechnungsempfaenger, stadtRechnungsempfaenger, strasseRechnungsempfaenger, eAdresseRechnungsempfaenger, rechnungsempfaengerReferenz,
            bezahlArtCode, GlaeubigerIDNummer, mandatsreferenz, faelligkeitsBeschreibung, ibanKonto,
            rechnungsDatum: rechnungsDatum ?? new DateTime(2026, 12, 14), faelligkeitsDatum: faelligkeitsDatum,
            bicKonto: "COBADEFFXXX", bankNameKonto: "Commerzbank", steuernummerRechnungssteller: steuernummerRechnungssteller);

    /// <summary>
    /// The same invoice as properties, with one position at 19 %.
    /// </summary>
    public static ERechnungProperties Properties()
    {
        ERechnungProperties p = new("BL-2026-12-14-101");
        p.rechnungsinformationen.rechnungsDatum = new DateTime(2026, 12, 14);
        p.rechnungsinformationen.faelligkeitsBeschreibung = "Zahlbar innerhalb von 10 Tagen";
        // This is the same payment code as Rechnung's default bezahlArtCode, and no creditor ID or
        // mandate is set, just as Rechnung leaves them null.
        p.rechnungsinformationen.bezahlMethode = new Bezahlmethode { bezahlmethodeTypeCode = (int)PaymentMeansTypeCodes.SEPACreditTransfer };
        p.rechnungssteller = new Partei { name = "Beispiel Makler GmbH", postleitzahl = "70173", stadt = "Stuttgart", strasse = "Königstraße 1" };
        p.rechnungsstellerKontakt = new Kontakt { name = "Erika Muster", emailAdresse = "erika@makler.example", telefonnummer = "0711 123456" };
        p.rechnungsstellerElektronischeAdresse = new ElektronischeAdresse { adresse = "rechnung@makler.example" };
        // Add works only because the constructor has already created this list. The VAT ID is
        // recorded with scheme VA, and no tax number is added, which matches Rechnung's default of
        // null.
        p.rechnungsstellerSteuerInformationen.Add(new SteuerRegistrierung { steuerNummer = "DE123456789", steuerTypCode = (int)TaxRegistrationSchemeID.VA });
        p.rechnungsempfaenger = new Partei { name = "Max Kunde", postleitzahl = "10115", stadt = "Berlin", strasse = "Hauptstraße 5" };
        p.rechnungsempfaengerElektronischeAdresse = new ElektronischeAdresse { adresse = "max@kunde.example" };
        p.rechnungsempfaengerReferenz = "K-4711";
        // The BIC is the same literal that Rechnung passes as bicKonto.
        p.glaeubigerBankKonten.Add(new BankKonto { iban = Iban, bic = "COBADEFFXXX" });
        // The position uses hours as its unit and the standard tax category, which gives the 19 %
        // rate described in the summary.
        p.listeRechnungsPositionen.Add(new Rechnungsposition(1, "Beratung", 100m, 1, 0, "")
        {
            einheitsCode = (int)QuantityCodes.HUR, steuerKategorieCode = (int)TaxCategoryCodes.S, umsatzsteuerSatz = 19
        });
        return p;
    }
}
