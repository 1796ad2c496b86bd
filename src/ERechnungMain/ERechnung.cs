/*
 * Builds German electronic invoices around one ERechnungProperties object. The checking
 * constructor, AddRechnungsPosition and the document allowance and charge methods fill it. Static
 * helpers can instead fill it from database rows or from a stored CII XML, so that an earlier
 * invoice or a contract yields a template. CreateXmlObject validates that data, clears and
 * recomputes the sums kept in the instance fields, and maps everything onto a ZUGFeRD
 * InvoiceDescriptor. The save methods serialise that descriptor as XRechnung CII, optionally
 * render a plain PDF or a PDF with the XML embedded, and insert one row into Rechnungsausgangsbuch
 * under a lock after checking that the invoice number is still free. The getters for totals and
 * line amounts only return computed values after CreateXmlObject has run through a save or
 * CalculateTotalsForPreview, and the static mail methods resend XML and PDF that were already
 * stored.
 */
using ElektronischeRechnungCreatePDF;
using System.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ERechnungPartein;
using BJ.DB;
using s2industries.ZUGFeRD;
using System.Net;
using ERechnungDto;

namespace ERechnungMain
{
    /// <summary>
    /// Instance state is the properties object plus the derived totals below. Every total is
    /// rebuilt from properties each time CreateXmlObject runs, so positions, allowances and charges
    /// may still change between a preview and a save.
    /// </summary>
    public class ERechnung
    {
        /// <summary>
        /// Default template folder handed to the PDF generator when a save method gets no path. It
        /// has no trailing slash, which matches the form the save methods produce when they strip
        /// one from a caller's path.
        /// </summary>
        private const string defaultPathVorlage = "ERechnung/pdfVorlagen";
        /// <summary>
        /// Values written to the Format column of Rechnungsausgangsbuch: 1 by SaveXmlToDatabase
        /// (XML only, no PDF), 2 by SaveZugferdToDatabase (PDF with embedded XML) and 3 by
        /// SavePdfAndXmlToDatabase (plain PDF next to the XML).
        /// </summary>
        private const int FormatXRechnung = 1;
        private const int FormatZugferd = 2;
        private const int FormatPdfUndXml = 3;
        /// <summary>
        /// All invoice data. It is set once by a constructor, extended by the Add methods, refilled
        /// with tax groups by SteuernErrechnen and read by every getter and by the PDF generator
        /// through this instance.
        /// </summary>
        private ERechnungProperties properties;

        /// <summary>
        /// Sum of all position net totals after position discounts but before document allowances
        /// and charges. SteuernErrechnen adds to it and ResetBerechneteWerte zeroes it, so it is
        /// only meaningful after a calculation has run.
        /// </summary>
        public decimal summeAllerZeilen;
        /// <summary>
        /// Sum of the computed amounts of all document allowances. GesamtbetragErrechnen
        /// accumulates it, and it is passed to SetTotals as allowanceTotalAmount.
        /// </summary>
        private decimal summeAllerDokumentenNachlaesse = 0;
        /// <summary>
        /// Sum of the computed amounts of all document charges, accumulated the same way and passed
        /// as chargeTotalAmount.
        /// </summary>
        private decimal summeAllerDokumentenAbgaben = 0;
        /// <summary>
        /// Line total minus document allowances plus document charges. It is the tax basis passed
        /// to SetTotals, the value GetGesamtNetto returns and the Netto value stored in the
        /// database.
        /// </summary>
        private decimal summeAllerZeilenMitNachlaessenAbgaben;
        /// <summary>
        /// Sum of the rounded tax amounts of all tax groups, so tax is rounded once per group and
        /// not once per line.
        /// </summary>
        private decimal summeUmsatzsteuer;
        /// <summary>
        /// Gross total: the tax basis plus all tax. It is stored as Brutto and used in the customer
        /// mail text.
        /// </summary>
        private decimal gesamtbetragRechnung;
        /// <summary>
        /// No method of this class assigns it, so it stays null. GetValueOrDefault(0) then makes
        /// the outstanding amount equal to the gross total, and SetTotals receives null as the
        /// prepaid amount.
        /// </summary>
        private decimal? summeBereitsGezahlt = null;
        /// <summary>
        /// Gross total minus the prepaid amount, passed as duePayableAmount.
        /// </summary>
        private decimal summeAusstehend;
        /// <summary>
        /// Passed to SetTotals as roundingAmount. Like summeBereitsGezahlt, it is only initialised
        /// here.
        /// </summary>
        private decimal? gesamtbetragRundung = null;

        /// <summary>
        /// Checks every argument before anything is built and throws ArgumentException at the first
        /// broken rule. A constructed instance therefore holds a number of at least 16 characters,
        /// five-character postal codes, a supported invoice and payment type and an IBAN with a
        /// valid check sum. These checks only test lengths and an '@' for addresses and accept a
        /// 22-character IBAN of any country. Validate, run by every save and preview, later applies
        /// the stricter rules.
        /// </summary>
        public ERechnung(string rechnungsNummer, string nameRechnungssteller, string postleitzahlRechnungssteller, string stadtRechnungssteller,
            string strasseRechnungssteller, string eAdresseRechnungssteller, string ustIDRechnungssteller, string kontaktNameRechnungssteller,
            string emailAdresseRechnungssteller, string telefonnummerRechnungssteller, string nameRechnungsempfaenger, string postleitzahlRechnungsempfaenger,
            string stadtRechnungsempfaenger, string strasseRechnungsempfaenger, string eAdresseRechnungsempfaenger,
            string rechnungsempfaengerReferenz, int bezahlArtCode, string GlaeubigerIDNummer, string mandatsreferenz, string faelligkeitsBeschreibung,
            string ibanKonto,
            DateTime? rechnungsDatum = null,
            int waehrung = (int)CurrencyCodes.EUR, int rechnungsArt = (int)InvoiceType.Invoice,
            string addressLine3Rechnungssteller = null,
            int laenderCodeRechnungsempfaenger = (int)CountryCodes.DE,
            string addressLine3Rechnungsempfaenger = null,
            string bezahlmethodenInformation = "",
            DateTime? faelligkeitsDatum = null,
            string bicKonto = "",
            string bankNameKonto = null, string nameKonto = null,
            string steuernummerRechnungssteller = null)
        {
            // Same minimum as PruefeKopfdaten. A number from CreateRechnungsnummer has the mandant
            // number plus 15 further characters ("-yyyy-MM-dd-" and a three-digit counter), so a
            // one-character mandant number already gives 16 characters.
            if (rechnungsNummer.Length < 16)
                throw new ArgumentException("rechnungsNummer ist nicht mindestens 16 Zeichen lang. Die Rechnungsnummer: " + rechnungsNummer);
            if (nameRechnungssteller.Length < 2)
                throw new ArgumentException("nameRechnungssteller ist nicht mindestens 2 Zeichen lang. Der Name: " + nameRechnungssteller);
            // Any int is cast to InvoiceType, and only Invoice and CorrectionInvoice are accepted.
            // Validate repeats this rule.
            if (!new List<InvoiceType>() { InvoiceType.Invoice, InvoiceType.CorrectionInvoice }.Contains((InvoiceType)rechnungsArt))
                throw new ArgumentException($"{nameof(rechnungsArt)} ist keine unterstützte Rechnungsart. Die Rechnungsart: {rechnungsArt}");
            // Only the length is tested here. PruefePartei later also requires five ASCII digits
            // when the party's country is DE.
            if (postleitzahlRechnungssteller.Length != 5)
                throw new ArgumentException("postleitzahlRechnungssteller ist nicht 5 Zeichen lang. Die Postleitzahl: " + postleitzahlRechnungssteller);
            if (stadtRechnungssteller.Length < 3)
                throw new ArgumentException("stadtRechnungssteller ist nicht mindestens 3 Zeichen lang. Die Stadt: " + stadtRechnungssteller);
            if (strasseRechnungssteller.Length < 3)
                throw new ArgumentException("strasseRechnungssteller ist nicht mindestens 3 Zeichen lang. Die Straße: " + strasseRechnungssteller);
            if (eAdresseRechnungssteller.Length < 5 || !eAdresseRechnungssteller.Contains("@"))
                throw new ArgumentException("eAdresseRechnungssteller ist nicht mindestens 5 Zeichen lang oder enthält kein '@'. Die eAdresse: " + eAdresseRechnungssteller);
            // At least one of tax number and VAT id must be given. Each one given becomes its own
            // tax registration further down.
            if (string.IsNullOrWhiteSpace(steuernummerRechnungssteller) && string.IsNullOrWhiteSpace(ustIDRechnungssteller))
                throw new ArgumentException("Steuernummer oder USt-ID des Rechnungsstellers fehlt.");
            // A VAT id, when present, must have at least five characters after trimming.
            if (!string.IsNullOrWhiteSpace(ustIDRechnungssteller) && ustIDRechnungssteller.Trim().Length < 5)
                throw new ArgumentException("USt-ID des Rechnungsstellers ist zu kurz.", nameof(ustIDRechnungssteller));
            if (kontaktNameRechnungssteller.Length < 2)
                throw new ArgumentException("kontaktNameRechnungssteller ist nicht mindestens 2 Zeichen lang. Der Name: " + kontaktNameRechnungssteller);
            if (emailAdresseRechnungssteller.Length < 5 || !emailAdresseRechnungssteller.Contains("@"))
                throw new ArgumentException("emailAdresseRechnungssteller ist nicht mindestens 5 Zeichen lang oder enthält kein '@'. Die EMail Adresse: " + emailAdresseRechnungssteller);
            // Spaces, slashes and dashes do not count toward the 15-character limit, but digits
            // are counted on the original text. For example, "0123 / 456-78" becomes "012345678",
            // which has 9 characters and 9 digits and passes.
            string ohneSonderzeichen = telefonnummerRechnungssteller.Replace(" ", "").Replace("/", "").Replace("-", "");
            if (ohneSonderzeichen.Length > 15 || telefonnummerRechnungssteller.Count(char.IsDigit) < 3)
                throw new ArgumentException("telefonnummerRechnungssteller ist nicht maximal 15 Zeichen lang oder enthält weniger als 3 Ziffern. Die Telefonnummer: " + telefonnummerRechnungssteller);
            if (nameRechnungsempfaenger.Length < 3)
                throw new ArgumentException("nameRechnungsempfaenger ist nicht mindestens 2 Zeichen lang. Der Name: " + nameRechnungsempfaenger);
            if (postleitzahlRechnungsempfaenger.Length != 5)
                throw new ArgumentException("postleitzahlRechnungsempfaenger ist nicht 5 Zeichen lang. Die Postleitzahl: " + postleitzahlRechnungsempfaenger);
            if (stadtRechnungsempfaenger.Length < 3)
                throw new ArgumentException("stadtRechnungsempfaenger ist nicht mindestens 3 Zeichen lang. Die Stadt: " + stadtRechnungsempfaenger);
            if (strasseRechnungsempfaenger.Length < 3)
                throw new ArgumentException("strasseRechnungsempfaenger ist nicht mindestens 3 Zeichen lang. Die Straße: " + strasseRechnungsempfaenger);
            if (eAdresseRechnungsempfaenger.Length < 5 || !eAdresseRechnungsempfaenger.Contains("@"))
                throw new ArgumentException("eAdresseRechnungsempfaenger ist nicht mindestens 5 Zeichen lang oder enthält kein '@'. Die eAdresse: " + eAdresseRechnungsempfaenger);
            // Only an exactly empty string is rejected here. Null or whitespace passes, but
            // PruefeKopfdaten later requires a non-blank reference.
            if (rechnungsempfaengerReferenz == "")
                throw new ArgumentException("rechnungsempfaengerReferenz ist nicht ausgefüllt");
            // Only SEPA credit transfer and SEPA direct debit are accepted. This choice also
            // decides below which bank account list receives the IBAN.
            if (bezahlArtCode != (int)PaymentMeansTypeCodes.SEPACreditTransfer && bezahlArtCode != (int)PaymentMeansTypeCodes.SEPADirectDebit)
                throw new ArgumentException($"{nameof(bezahlArtCode)} ist keine der definierten Bezahlmethoden. Die Bezahlart: {bezahlArtCode}");
            // For direct debit, each null check comes before the length check on the same value,
            // so Replace and Length below never run on null. The creditor id must have 18
            // characters without spaces, and the mandate reference must have 1 to 35 characters.
            if (bezahlArtCode == (int)PaymentMeansTypeCodes.SEPADirectDebit && GlaeubigerIDNummer == null)
                throw new ArgumentException("GlaeubigerIDNummer ist null");
            if (bezahlArtCode == (int)PaymentMeansTypeCodes.SEPADirectDebit && GlaeubigerIDNummer.Replace(" ", "").Length != 18)
                throw new ArgumentException("GlaeubigerIDNummer ist nicht 18 Zeichen lang obwohl Lastschrift als Bezahlmethode gesetzt ist. Die GläubigerID: " + GlaeubigerIDNummer);
            if (bezahlArtCode == (int)PaymentMeansTypeCodes.SEPADirectDebit && mandatsreferenz == null)
                throw new ArgumentException("mandatsreferenz ist null");
            if (bezahlArtCode == (int)PaymentMeansTypeCodes.SEPADirectDebit && (mandatsreferenz.Length > 35 || mandatsreferenz.Length < 1))
                throw new ArgumentException("mandatsreferenz ist nicht zwischen 1 und 35 Zeichen lang obwohl Lastschrift als Bezahlmethode gesetzt ist. Die Mandatsreferenz: " + mandatsreferenz);
            // Like the reference above, only the empty string is rejected. PruefeKopfdaten
            // requires the description only when no due date is set.
            if (faelligkeitsBeschreibung == "")
                throw new ArgumentException("faelligkeitsBeschreibung ist nicht ausgefüllt");
            // The length check runs before the check-sum test because IstGueltigeIban cuts the
            // first four characters off and needs at least that many.
            if (ibanKonto.Replace(" ", "").Length != 22)
                throw new ArgumentException("ibanKonto ist nicht 22 Zeichen lang. Die IBAN: " + ibanKonto.Replace(" ", ""));
            if (!IstGueltigeIban(ibanKonto))
                throw new ArgumentException("ibanKonto hat keine gültige Prüfsumme. Die IBAN: " + ibanKonto);

            // The invoice number goes into the ERechnungProperties constructor. The date is only
            // overwritten when one is given; otherwise the value ERechnungProperties starts with
            // stays.
            properties = new ERechnungProperties(rechnungsNummer);
            if (rechnungsDatum != null)
                properties.rechnungsinformationen.rechnungsDatum = (DateTime)rechnungsDatum;
            properties.rechnungsinformationen.rechnungsArt = rechnungsArt;
            // The seller party gets no country code here, unlike the recipient below, so it keeps
            // the value Partei starts with.
            properties.rechnungssteller = new Partei()
            {
                name = nameRechnungssteller,
                postleitzahl = postleitzahlRechnungssteller,
                stadt = stadtRechnungssteller,
                strasse = strasseRechnungssteller,
                extraAdresszeile = addressLine3Rechnungssteller
            };
            properties.rechnungsstellerElektronischeAdresse = new ElektronischeAdresse()
            {
                adresse = eAdresseRechnungssteller,
            };
            // The contact department is always empty; SetSellerContact in CreateXmlObject also
            // passes an empty department.
            properties.rechnungsstellerKontakt = new Kontakt()
            {
                name = kontaktNameRechnungssteller,
                emailAdresse = emailAdresseRechnungssteller,
                telefonnummer = telefonnummerRechnungssteller,
                oragnisationsAbteilung = ""
            };
            // A tax number is registered with scheme FC and a VAT id with scheme VA. Each is added
            // at most once, which keeps the rule in PruefeKopfdaten of at most one registration
            // per scheme.
            if (!string.IsNullOrWhiteSpace(steuernummerRechnungssteller))
                properties.rechnungsstellerSteuerInformationen.Add(new SteuerRegistrierung()
                {
                    steuerNummer = steuernummerRechnungssteller.Trim(),
                    steuerTypCode = (int)TaxRegistrationSchemeID.FC
                });
            if (!string.IsNullOrWhiteSpace(ustIDRechnungssteller))
                properties.rechnungsstellerSteuerInformationen.Add(new SteuerRegistrierung()
                {
                    steuerNummer = ustIDRechnungssteller.Trim(),
                    steuerTypCode = (int)TaxRegistrationSchemeID.VA
                });
            properties.rechnungsempfaenger = new Partei()
            {
                name = nameRechnungsempfaenger,
                postleitzahl = postleitzahlRechnungsempfaenger,
                stadt = stadtRechnungsempfaenger,
                strasse = strasseRechnungsempfaenger,
                extraAdresszeile = addressLine3Rechnungsempfaenger
            };
            // The recipient's country defaults to DE. PruefePartei later requires a defined
            // CountryCodes value and, for DE, a five-digit postcode.
            properties.rechnungsempfaenger.setTypeCode(laenderCodeRechnungsempfaenger);
            properties.rechnungsempfaengerElektronischeAdresse = new ElektronischeAdresse()
            {
                adresse = eAdresseRechnungsempfaenger,
            };
            properties.rechnungsempfaengerReferenz = rechnungsempfaengerReferenz;
            // The creditor id and mandate reference are stored whatever the payment type, so for
            // credit transfer they may be null. SetPaymentMeans still receives them.
            properties.rechnungsinformationen.bezahlMethode = new Bezahlmethode()
            {
                bezahlmethodeTypeCode = bezahlArtCode,
                bezahlmethodeText = bezahlmethodenInformation,
                glaeubigerIdNummer = GlaeubigerIDNummer,
                mandatesreferenz = mandatsreferenz
            };
            properties.rechnungsinformationen.faelligkeitsBeschreibung = faelligkeitsBeschreibung;
            // This check only compares when both dates are given and runs after most fields are
            // filled. The exception still stops construction, so no partly built instance is
            // returned. PruefeKopfdaten compares again against the date part of the invoice date.
            if (faelligkeitsDatum != null && rechnungsDatum != null && faelligkeitsDatum < rechnungsDatum)
                throw new ArgumentException("faelligkeitsDatum ist kleiner als das Rechnungsdatum");
            properties.rechnungsinformationen.faelligkeitsDatum = faelligkeitsDatum;
            // Credit transfer puts the account into the creditor list and direct debit into the
            // debtor list. Validate and CreateXmlObject read element 0 of the list that matches
            // the payment type.
            if (properties.rechnungsinformationen.bezahlMethode.bezahlmethodeTypeCode == (int)PaymentMeansTypeCodes.SEPACreditTransfer)
            {
                properties.glaeubigerBankKonten.Add(new BankKonto()
                {
                    iban = ibanKonto,
                    bic = bicKonto,
                    bankName = bankNameKonto,
                });
            }
            else if (properties.rechnungsinformationen.bezahlMethode.bezahlmethodeTypeCode == (int)PaymentMeansTypeCodes.SEPADirectDebit)
            {
                properties.debitorBankKonten.Add(new BankKonto()
                {
                    iban = ibanKonto,
                    bic = bicKonto,
                    bankName = bankNameKonto,
                });
            }
        }

        /// <summary>
        /// Wraps existing properties without any checks, for example those returned by the template
        /// methods. Broken or incomplete data only shows up when Validate runs inside
        /// CreateXmlObject.
        /// </summary>
        public ERechnung(ERechnungProperties properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// Erstellt die Rechnungsnummer auf der Basis der letzten abspeicherung
        /// Format:     "BL-Jahr-Monat-Tag-NummerDerRechnungAnDemTag"
        /// </summary>
        public static string CreateRechnungsnummer(IDbConnection Conn, DateTime Rechnungsdatum, decimal Ersteller)
        {
            string returnValue;
            string strSql;
            Object objResult;

            int iLaufendenummer;
            // Looks up the number prefix. One mandant ID gets a fixed literal and every other
            // mandant gets its Nummer column. If no row comes back, the prefix becomes "xxx" with
            // neither date nor dash.
            strSql = "SELECT Top 1 CASE Mandanten.ID WHEN 711 THEN 'BL' ELSE mandanten.Nummer END Nummer FROM Mandanten WHERE ID = @ManID";
            objResult = Conn.ExecuteEx(strSql, "@ManID", Ersteller);

            if (objResult == null)
                returnValue = "xxx";
            else
                returnValue = objResult + "-" + Rechnungsdatum.ToString("yyyy") + "-" + Rechnungsdatum.ToString("MM") + "-" + Rechnungsdatum.ToString("dd") + "-";

            // Takes the highest numeric value of the last three characters among this creator's
            // numbers with the prefix in both tables and adds one. If nothing matches, it takes
            // 101. For example, existing suffixes 101, 102 and 104 give 105.
            string sEnthalteneNummern = @"
        SELECT ISNULL(MAX(RIGHT(Rechnungsnummer,3))+1,'101')
        FROM (
            SELECT rb.Rechnungsnummer
            FROM Rechnungsausgangsbuch rb
            WHERE rb.Mandanten = @Ersteller

            UNION

            SELECT rn.Rechnungsnummer
            FROM Rechnungen rn
            WHERE rn.Ersteller = @Ersteller
        ) AS t
        WHERE t.Rechnungsnummer LIKE @Praefix + '%'";
            strSql = sEnthalteneNummern;
            objResult = Conn.ExecuteEx(strSql, "@Ersteller", Ersteller, "@Praefix", returnValue);

            // If the counter parses, a list from 101 up to the counter is built and the smallest
            // value not yet used with this prefix is chosen, so gaps are refilled. With 101, 102
            // and 104 used, the list is 101 to 105 and 103 comes back. If parsing fails, the first
            // scalar is appended as it is.
            if (int.TryParse(objResult.ToString(), out iLaufendenummer))
            {
                StringBuilder csv = new StringBuilder();
                // The loop includes the counter itself. Because the counter lies one above the
                // highest suffix in use, at least the last token is still free.
                for (int i = 101; i < iLaufendenummer + 1; i++)
                {
                    csv.Append("," + i.ToString());
                }

                // Unlike the counter query, the inner query here compares against the numbers of
                // every creator in both tables, so a number with this prefix counts as used
                // whichever creator holds it.
                strSql = @"
        SELECT TOP 1 token FROM dbo.list2tbl(@Liste, ',') WHERE @Praefix + Token
        NOT IN (SELECT * FROM (
          SELECT rb.Rechnungsnummer
              FROM Rechnungsausgangsbuch rb
              UNION
              SELECT rn.Rechnungsnummer
              FROM Rechnungen rn) AS t
          WHERE Rechnungsnummer LIKE @Praefix + '%')
        ORDER BY token ASC
        ";

                // Substring(1) drops the comma that the loop put before the first entry.
                objResult = Conn.ExecuteEx(strSql, "@Liste", csv.ToString().Substring(1), "@Praefix", returnValue);
            }

            // Result is the prefix followed by the chosen counter, for example
            // "<Nummer>-yyyy-MM-dd-103".
            returnValue += objResult.ToString();
            return returnValue;
        }

        /// <summary>
        /// Fügt eine Rechnungsposition hinzu
        /// </summary>
        /// <param name="name">beziehungsweise Bezeichnung</param>
        /// <param name="nachlassProzent">default 0 für 0%</param>
        /// <param name="nachlassBegruendung">default "" = keine Nachlassbegründung</param>
        public void AddRechnungsPosition(string name, decimal nettoEinheitsPreis, decimal inRechnungGestelleMenge, int einheitsCode, int steuerKategorieCode, decimal steuerSatz,
            string beschreibung = null,
            DateTime? abrechnungszeitraumStart = null, DateTime? abrechnungszeitraumEnde = null,
            string umsatzsteuerbefreiungsgrund = "", decimal nachlassProzent = 0, string nachlassBegruendung = "")
        {
            // All position rules are checked before the object is built. The new id is Count + 1,
            // so ids are 1-based and match the id parameter of the GetPositions getters as long as
            // positions are only appended.
            PruefePosition(name, nettoEinheitsPreis, inRechnungGestelleMenge, einheitsCode, steuerKategorieCode, steuerSatz,
                abrechnungszeitraumStart, abrechnungszeitraumEnde, umsatzsteuerbefreiungsgrund, nachlassProzent, nachlassBegruendung);
            Rechnungsposition item = new Rechnungsposition(properties.listeRechnungsPositionen.Count + 1, name, nettoEinheitsPreis, inRechnungGestelleMenge, nachlassProzent, nachlassBegruendung)
            {
                beschreibung = beschreibung,
                einheitsCode = einheitsCode,
                steuerKategorieCode = steuerKategorieCode,
                umsatzsteuerSatz = steuerSatz,
                abrechnungszeitraumStart = abrechnungszeitraumStart,
                abrechnungszeitraumEnde = abrechnungszeitraumEnde
            };

            // For a zero rate, the reason is resolved and stored now. A document-level reason wins
            // over the one passed here, and PruefePosition has already made sure at least one of
            // them exists.
            if (steuerSatz == 0)
                item.umsatzsteuerbefreiungsgrund = ResolveUStBefreiungsgrund(umsatzsteuerbefreiungsgrund, true);

            if (nachlassProzent != 0)
            {
                if (nachlassBegruendung == "")
                    throw new ArgumentException("Wenn nachlassBegruendung leer ist bei einem gegebenen nachlassProzent, ist die Rechnung nicht Valide");
            }

            properties.listeRechnungsPositionen.Add(item);
        }

        /// <summary>
        /// Shared by AddRechnungsPosition and Validate. This way, positions placed directly into
        /// properties, parsed from XML or built from a contract are held to the same rules as added
        /// ones.
        /// </summary>
        private void PruefePosition(string name, decimal nettoEinheitsPreis, decimal inRechnungGestelleMenge, int einheitsCode,
            int steuerKategorieCode, decimal steuerSatz, DateTime? abrechnungszeitraumStart, DateTime? abrechnungszeitraumEnde,
            string umsatzsteuerbefreiungsgrund, decimal nachlassProzent, string nachlassBegruendung)
        {
            // The name must be non-blank with at least three characters. AddVertragsPosition
            // therefore falls back to "Vertrag <number>" for shorter product texts.
            if (string.IsNullOrWhiteSpace(name) || name.Length < 3)
                throw new ArgumentException($"{nameof(name)}: {name} ist nicht mindestens 3 Zeichen lang. Der Name: {name}");
            // Negative amounts are expressed through the quantity and not the price. For example,
            // a credit line of quantity -2 at 50 gives -100.
            if (nettoEinheitsPreis < 0)
                throw new ArgumentException("nettoEinheitsPreis muss positiv sein, bei gewollten negativen Preisen die Anzahl Negativ machen");
            // A quantity of zero is rejected, while negative quantities are allowed.
            if (inRechnungGestelleMenge == 0)
                throw new ArgumentException("Menge darf nicht 0 sein.", nameof(inRechnungGestelleMenge));
            // The unit must be a defined QuantityCodes member other than Unknown. Units that
            // QuantityCodeZuInt could not map and contract positions carry Unknown, so Validate
            // rejects them until a real unit is set.
            if (!Enum.IsDefined(typeof(QuantityCodes), einheitsCode) || ((QuantityCodes)einheitsCode).ToString() == "Unknown")
                throw new ArgumentException("Ungültige Einheit.", nameof(einheitsCode));
            // Only the standard (S) and exempt (E) categories are supported.
            if (!new List<int> { (int)TaxCategoryCodes.S, (int)TaxCategoryCodes.E }.Contains(steuerKategorieCode))
                throw new ArgumentException($"{nameof(steuerKategorieCode)} ist keine der definierten Steuerkategorien. Der Code: {steuerKategorieCode}");
            if (steuerSatz < 0.0M || steuerSatz > 100.0M)
                throw new ArgumentException($"{nameof(steuerSatz)} ist nicht zwischen 0 und 100. Der Steuersatz: {steuerSatz}");
            // Together with the next check, this ties rate 0 to category E and any positive rate
            // to category S. A tax group key of category and rate therefore always has the
            // category implied by the rate.
            if (steuerKategorieCode == (int)TaxCategoryCodes.S && steuerSatz == 0)
                throw new ArgumentException("steuerSatz muss für die Steuerkategorie Standard größer 0 sein.");
            if (steuerKategorieCode == (int)TaxCategoryCodes.E && steuerSatz != 0)
                throw new ArgumentException("steuerSatz muss für die Steuerkategorie Ausgenommen 0 sein.");
            // A zero rate needs an exemption reason either on the position or at document level.
            // ResolveUStBefreiungsgrund later relies on this when it is called with required set
            // to true.
            if (steuerSatz == 0 && string.IsNullOrWhiteSpace(umsatzsteuerbefreiungsgrund) && string.IsNullOrWhiteSpace(properties.umsatzsteuerbefreiungsgrund))
                throw new ArgumentException("umsatzsteuerbefreiungsgrund ist nicht gesetzt obwohl steuerSatz 0 ist.");
            // The position discount may be 0 to 100 percent inclusive. A non-zero discount needs a
            // non-blank reason, which CreateXmlObject writes into the line's allowance.
            if (nachlassProzent < 0 || nachlassProzent > 100)
                throw new ArgumentException($"{nameof(nachlassProzent)} ist nicht zwischen 0 und 100. Der Nachlass: {nachlassProzent}");
            if (nachlassProzent != 0 && string.IsNullOrWhiteSpace(nachlassBegruendung))
                throw new ArgumentException("nachlassBegruendung ist nicht gesetzt obwohl nachlassProzent nicht 0 ist.");
            // The billing period must be fully set or fully absent. Start may equal end but must
            // not come after it.
            if ((abrechnungszeitraumStart.HasValue && !abrechnungszeitraumEnde.HasValue) || (!abrechnungszeitraumStart.HasValue && abrechnungszeitraumEnde.HasValue))
                throw new ArgumentException("abrechnungszeitraumStart und abrechnungszeitraumEnde müssen beide gesetzt werden wenn einer gesetzt ist.");
            if (abrechnungszeitraumStart.HasValue && abrechnungszeitraumEnde.HasValue && abrechnungszeitraumStart.Value > abrechnungszeitraumEnde.Value)
                throw new ArgumentException($"{nameof(abrechnungszeitraumEnde)}({abrechnungszeitraumEnde}) ist vor {nameof(abrechnungszeitraumStart)}({abrechnungszeitraumStart})");
        }

        public static ERechnungProperties GetRechnung(string rechnungsnummer)
        {
            return new ERechnungProperties();
        }

        /// <summary>
        /// Liefert die Daten und den Rechnungsempfänger, in eine ERechnungProperties verpackt zurück
        /// </summary>
        /// <param name="Conn">Datenbank Connection</param>
        /// <param name="rechnungsID">Die RechnungsID aus er Datenbank</param>
        /// <param name="mandantenID">Der Mandant vor von dem, dem Rechnungsvorlage bilden soll liegt</param>
        /// <param name="userID">Der user, der die Funktion nutzt. Wichtig für die Autorisierung.</param>
        /// <returns>
        /// Eine vollständig ausgfüllte ERechnungProperties, die alles enthält, damit eine Rechnung statt hat-
        /// ten kann.
        /// </returns>
        public static ERechnungProperties GetRechnungAlsVorlage(IDbConnection Conn, int rechnungsID, int mandantenID, decimal userID)
        {
            // Returns a row only if the user holds a role of type 28 for the invoice's mandant and
            // the invoice belongs to the given mandant. Otherwise the method returns null, so
            // callers cannot tell a missing invoice from missing rights.
            string strRechVor = @"
        SELECT TOP 1 rb.XRechnung, rb.Beschreibung, rb.EmpfKunden, rb.EmpfMitarbeiter, rb.EmpfMandanten, rb.SepaMandat
        FROM Rechnungsausgangsbuch rb
        JOIN UserRollen ur ON ur.Mandanten = rb.Mandanten
          AND ur.Rollentypen = 28
          AND ur.Usernamen = @UserID
        WHERE rb.ID = @RechnungsID
          AND rb.Mandanten = @MandantenID";

            DataTable data = Conn.Fill(strRechVor,
                "@RechnungsID", rechnungsID,
                "@MandantenID", mandantenID,
                "@UserID", userID);

            if (data.Rows.Count == 0)
            {
                return null;
            }

            DataRow Row = data.Rows[0];
            string xml;
            // Depending on the column type, the driver returns bytes or text. Bytes are decoded as
            // UTF-8 before parsing.
            if (Row["XRechnung"] is byte[] xmlBytes)
                xml = Encoding.UTF8.GetString(xmlBytes);
            else
                xml = Row["XRechnung"].ToString();
            if (xml == null)
                throw new NoNullAllowedException("XML aus der Datenbank laden hat null returned");

            // The stored XML supplies parties, payment type and positions. Description and
            // recipient ids come from the row, because the XML does not carry them.
            ERechnungProperties vorlage = ParseVorlageFromXml(xml);
            vorlage.rechnungsinformationen.rechnungsbeschreibung = Row["Beschreibung"].ToString();
            vorlage.metaInformationen.mandantenID = mandantenID;
            int? kundenID = null;
            // Each recipient id is only copied when the column is not DBNull. At most one of the
            // three may be set when the invoice is saved again, as CheckEmpfaengerFelderVorSave
            // enforces.
            if (Row["EmpfKunden"] != DBNull.Value)
            {
                kundenID = Convert.ToInt32(Row["EmpfKunden"]);
                vorlage.metaInformationen.kundenID = kundenID;
            }

            if (Row["EmpfMitarbeiter"] != DBNull.Value)
                vorlage.metaInformationen.mitarbeiterID = Convert.ToInt32(Row["EmpfMitarbeiter"]);
            if (Row["EmpfMandanten"] != DBNull.Value)
                vorlage.metaInformationen.empfMandantenID = Convert.ToInt32(Row["EmpfMandanten"]);
            if (Row["SepaMandat"] != DBNull.Value)
                vorlage.metaInformationen.sepaMandatsID = Convert.ToInt32(Row["SepaMandat"]);

            // Must run after sepaMandatsID has been copied, because FillSepaMandatAusDb returns
            // early while that id is null.
            FillSepaMandatAusDb(Conn, vorlage);
            // Number, date and due terms are cleared so the copy cannot reuse them.
            // PruefeKopfdaten rejects the template until a new number, a date and a due date or
            // due description are set.
            vorlage.rechnungsinformationen.rechnungsNummer = null;
            vorlage.rechnungsinformationen.rechnungsDatum = default(DateTime);
            vorlage.rechnungsinformationen.faelligkeitsBeschreibung = null;
            vorlage.rechnungsinformationen.faelligkeitsDatum = null;
            return vorlage;
        }

        /// <summary>
        /// Erstellt eine leere Rechnungsvorlage für einen Vertrag.
        /// </summary>
        public static ERechnungProperties GetRechnungAlsVorlageVonVertrag(IDbConnection Conn, int vertragsID, int mandantenID, decimal userID)
        {
            // Reads one contract of the mandant, but only if the user holds a role of type 28 for
            // that mandant. The recipient comes from, in order, the customer's person, the
            // customer record and the contract's person. The type is 'Firma' when no first name is
            // found, and an e-mail linked to the person is preferred over one stored only on the
            // customer.
            string strVertrag = @"
        SELECT TOP 1 v.ID, v.Mandanten, m.Name AS Mandant, m.Nummer AS MandantNr,
          COALESCE(NULLIF(v.Kunden, 0), kundenLink.KundenID) AS Kunden,
          ISNULL(v.Policenummer, '') AS Policenummer, v.Antragsnummer,
          LTRIM(RTRIM(COALESCE(p.Tarif, p.Kurzbezeichnung, p.Langbezeichnung, p.Bemerkung) + ' (' + p.Nummer + ')')) AS Produkt,
          g.Name AS Gesellschaft, v.Beitrag, v.Zahlweise, COALESCE(v.Hauptfaelligkeit, v.Beginndatum) AS Hauptfaelligkeit, v.Beginndatum, v.Endedatum, sp.Steuer AS UmsatzsteuerSatz,
          COALESCE(kundenPerson.Vorname, NULLIF(kunde.Vorname, ''), vertragsPerson.Vorname) AS EmpfaengerVorname,
          COALESCE(kundenPerson.Name, NULLIF(kunde.Name, ''), vertragsPerson.Name) AS EmpfaengerName,
          COALESCE(kundenLink.Typ, NULLIF(kunde.Art, ''), CASE WHEN ISNULL(COALESCE(kundenPerson.Vorname, NULLIF(kunde.Vorname, ''), vertragsPerson.Vorname), '') = '' THEN 'Firma' ELSE 'Haushalt' END) AS EmpfaengerTyp,
          kunde.Postleitzahl AS EmpfaengerPostleitzahl,
          kunde.Ort AS EmpfaengerOrt,
          kunde.Strasse AS EmpfaengerStrasse,
          kunde.Hausnummer AS EmpfaengerHausnummer,
          kunde.AdressZusatz AS EmpfaengerAdressZusatz,
          kundenMail.Nummer AS EmpfaengerEMail
        FROM Vertraege v
        JOIN Produkte p ON p.ID = v.Produkte
        JOIN Sparten sp ON sp.Nummer = p.Sparte
        JOIN Gesellschaften g ON g.ID = v.Gesellschaften
        JOIN Mandanten m ON m.ID = v.Mandanten
        LEFT JOIN Person vertragsPerson ON vertragsPerson.ID = v.Person
        OUTER APPLY (
          SELECT TOP 1 kp.KundenID, kp.Typ
          FROM KundenPersonen kp
          WHERE kp.PersonID = v.Person
          ORDER BY CASE WHEN kp.KundenID = NULLIF(v.Kunden, 0) THEN 0 ELSE 1 END
        ) kundenLink
        LEFT JOIN Kunden kunde ON kunde.ID = COALESCE(NULLIF(v.Kunden, 0), kundenLink.KundenID)
        LEFT JOIN Person kundenPerson ON kundenPerson.ID = kunde.Person
        OUTER APPLY (
          SELECT TOP 1 kuk.Nummer
          FROM KUKommunikation kuk
          WHERE kuk.Art LIKE '%E-Mail%'
            AND (
              kuk.Person = COALESCE(kundenPerson.ID, vertragsPerson.ID)
              OR (kuk.Kunden = kunde.ID AND kuk.Person IS NULL)
            )
          ORDER BY CASE WHEN kuk.Person = COALESCE(kundenPerson.ID, vertragsPerson.ID) THEN 0 ELSE 1 END
        ) kundenMail
        JOIN UserRollen ur ON ur.Mandanten = @MandantenID
          AND ur.Rollentypen = 28
          AND ur.Usernamen = @UserID
        WHERE v.ID = @VertragsID
          AND v.Mandanten = @MandantenID";

            DataTable vertragDaten = Conn.Fill(strVertrag,
                "@VertragsID", vertragsID,
                "@MandantenID", mandantenID,
                "@UserID", userID);

            // No row means either the contract does not exist for this mandant or the user lacks
            // the role; both give null.
            if (vertragDaten.Rows.Count == 0)
            {
                return null;
            }

            DataRow vertrag = vertragDaten.Rows[0];
            // The customer id is the one the query resolved: the contract's own customer, or else
            // the customer linked through the contract person.
            int? kundenID = vertrag["Kunden"] != DBNull.Value ? Convert.ToInt32(vertrag["Kunden"]) : null;
            // Without a customer id, -1 is passed in its place. The remaining three arguments are
            // -1 in both calls.
            RechnungsParteien parteien = kundenID == null
                ? RechnungsParteinFunktionen.GetRechnungsPartein(Conn, mandantenID, -1, -1, -1, -1)
                : RechnungsParteinFunktionen.GetRechnungsPartein(Conn, mandantenID, (int)kundenID, -1, -1, -1);
            // Only fills the recipient from the contract row when the parties lookup produced no
            // usable recipient.
            FillRechnungsempfaengerAusVertragWennNoetig(parteien, vertrag);

            // The mandant's own account is fetched (isLastschrift false) and added as the creditor
            // account, matching the SEPA credit transfer set in CreateLeereVorlageAusParteien.
            BankKonto bankKonto = GetBankKonto(Conn, mandantenID, false);
            ERechnungProperties vorlage = CreateLeereVorlageAusParteien(parteien, mandantenID, kundenID, vertrag);
            vorlage.glaeubigerBankKonten.Add(bankKonto);
            // The username is the numeric user id as text and is stored with the invoice when it
            // is saved.
            vorlage.metaInformationen.username = userID.ToString();
            // The mandate id comes from the parties lookup, but payment stays credit transfer, so
            // no creditor id or mandate reference is filled here.
            vorlage.metaInformationen.sepaMandatsID = parteien.sepaMandatsID != null ? Convert.ToInt32(parteien.sepaMandatsID) : null;
            AddVertragsPosition(vorlage, vertrag);
            return vorlage;
        }

        /// <summary>
        /// Builds the template from fixed texts and the parties. The due date is today plus ten
        /// days, matching the ten days named in the closing text. Number and invoice date stay
        /// unset, so PruefeKopfdaten rejects the template until they are set.
        /// </summary>
        private static ERechnungProperties CreateLeereVorlageAusParteien(RechnungsParteien parteien, int mandantenID, int? kundenID, DataRow vertrag)
        {
            string vertragsnummer = GetVertragsnummer(vertrag);
            string produkt = vertrag["Produkt"].ToString() ?? "Vertrag";
            ERechnungProperties vorlage = new ERechnungProperties()
            {
                rechnungssteller = parteien.rechnungssteller,
                rechnungsstellerKontakt = parteien.kontaktRechnungssteller,
                rechnungsstellerElektronischeAdresse = parteien.eAdresseRechnungssteller,
                rechnungsempfaenger = parteien.rechnungsempfaenger,
                rechnungsempfaengerElektronischeAdresse = parteien.eAdresseRechnungsempfaenger,
                rechnungsempfaengerReferenz = "Rechnung",
                einleitungstext = "Rechnung zum Vertrag " + vertragsnummer,
                schlusstext = "Bitte überweisen Sie den Betrag innerhalb von 10 Tagen unter Verwendung der Rechnungsnummer.",
            };
            vorlage.rechnungsstellerSteuerInformationen.AddRange(parteien.GetSteuerRegistrierungenRechnungssteller());
            // The description reads "Vertrag <number> - <product>", with the number from
            // GetVertragsnummer.
            vorlage.rechnungsinformationen.rechnungsbeschreibung = "Vertrag " + vertragsnummer + " - " + produkt;
            vorlage.rechnungsinformationen.rechnungsArt = (int)InvoiceType.Invoice;
            // The payment terms text is the same string as the closing text.
            vorlage.rechnungsinformationen.faelligkeitsBeschreibung = vorlage.schlusstext;
            vorlage.rechnungsinformationen.faelligkeitsDatum = DateTime.Today.AddDays(10);
            vorlage.rechnungsinformationen.rechnungsNummer = null;
            vorlage.rechnungsinformationen.rechnungsDatum = default(DateTime);
            vorlage.rechnungsinformationen.bezahlMethode = new Bezahlmethode()
            {
                bezahlmethodeTypeCode = (int)PaymentMeansTypeCodes.SEPACreditTransfer,
                bezahlmethodeText = "SEPA Überweisung"
            };
            vorlage.metaInformationen.mandantenID = mandantenID;
            vorlage.metaInformationen.kundenID = kundenID;
            return vorlage;
        }

        /// <summary>
        /// Leaves parties untouched when a usable recipient already exists or when the contract row
        /// has no last name. In the second case the placeholder or missing recipient stays and
        /// later fails PruefePartei.
        /// </summary>
        private static void FillRechnungsempfaengerAusVertragWennNoetig(RechnungsParteien parteien, DataRow vertrag)
        {
            if (HatGueltigenRechnungsempfaenger(parteien))
                return;

            string nachname = Convert.ToString(vertrag["EmpfaengerName"]);
            if (string.IsNullOrWhiteSpace(nachname))
                return;

            string vorname = Convert.ToString(vertrag["EmpfaengerVorname"]);
            string typ = Convert.ToString(vertrag["EmpfaengerTyp"]);
            // Missing recipient objects are created first so their fields can be assigned.
            parteien.rechnungsempfaenger = parteien.rechnungsempfaenger ?? new Partei();
            parteien.eAdresseRechnungsempfaenger = parteien.eAdresseRechnungsempfaenger ?? new ElektronischeAdresse();
            // A company gets only the name column. Anyone else gets "first last", trimmed, so an
            // empty first name leaves just the last name.
            parteien.rechnungsempfaenger.name = typ == "Firma"
                ? nachname
                : (vorname + " " + nachname).Trim();
            // Convert.ToString turns DBNull into an empty string, so missing address columns
            // become empty texts that PruefePartei later rejects.
            parteien.rechnungsempfaenger.postleitzahl = Convert.ToString(vertrag["EmpfaengerPostleitzahl"]);
            parteien.rechnungsempfaenger.stadt = Convert.ToString(vertrag["EmpfaengerOrt"]);
            parteien.rechnungsempfaenger.strasse = CombineStrasseUndHausnummer(Convert.ToString(vertrag["EmpfaengerStrasse"]), Convert.ToString(vertrag["EmpfaengerHausnummer"]));
            parteien.rechnungsempfaenger.extraAdresszeile = Convert.ToString(vertrag["EmpfaengerAdressZusatz"]);
            parteien.eAdresseRechnungsempfaenger.adresse = Convert.ToString(vertrag["EmpfaengerEMail"]);
        }

        /// <summary>
        /// A blank name or the placeholder text "Keine Person/Firma gefunden" (compared
        /// case-insensitively) both count as no recipient.
        /// </summary>
        private static bool HatGueltigenRechnungsempfaenger(RechnungsParteien parteien)
        {
            string name = parteien.rechnungsempfaenger?.name ?? "";
            return !string.IsNullOrWhiteSpace(name)
                && !string.Equals(name, "Keine Person/Firma gefunden", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins street and house number with one space after trimming both. A blank number returns
        /// the street as it is (or "" for null), and a blank street returns just the number.
        /// </summary>
        private static string CombineStrasseUndHausnummer(string strasse, string hausnummer)
        {
            if (string.IsNullOrWhiteSpace(hausnummer))
                return strasse ?? "";
            if (string.IsNullOrWhiteSpace(strasse))
                return hausnummer;
            return strasse.Trim() + " " + hausnummer.Trim();
        }

        /// <summary>
        /// Turns the contract premium, read as a gross amount, into one net position of quantity 1
        /// with no discount. For example, 119 at 19% gives 119 / 1.19 = 100. The net value is not
        /// rounded here.
        /// </summary>
        private static void AddVertragsPosition(ERechnungProperties vorlage, DataRow vertrag)
        {
            string produkt = vertrag["Produkt"].ToString() ?? "Vertrag";
            string vertragsnummer = GetVertragsnummer(vertrag);
            decimal brutto = Convert.ToDecimal(vertrag["Beitrag"]);
            decimal steuerSatz = Convert.ToDecimal(vertrag["UmsatzsteuerSatz"]);
            (DateTime abrechnungszeitraumStart, DateTime abrechnungszeitraumEnde) = GetAbrechnungszeitraum(vertrag);
            decimal netto = brutto / (1M + steuerSatz / 100M);

            // Product texts shorter than three characters would fail PruefePosition, so the name
            // falls back to "Vertrag <number>".
            vorlage.listeRechnungsPositionen.Add(new Rechnungsposition(1,
                produkt.Length < 3 ? "Vertrag " + vertragsnummer : produkt,
                netto,
                1,
                0,
                "")
            {
                beschreibung = "" + vertrag["Gesellschaft"] + ", Vertrag " + vertragsnummer + ", Zahlweise " + vertrag["Zahlweise"],
                einheitsCode = (int)QuantityCodes.Unknown,
                steuerKategorieCode = steuerSatz == 0M ? (int)TaxCategoryCodes.E : (int)TaxCategoryCodes.S,
                umsatzsteuerSatz = steuerSatz,
                abrechnungszeitraumStart = abrechnungszeitraumStart,
                abrechnungszeitraumEnde = abrechnungszeitraumEnde
            });
        }

        /// <summary>
        /// For a monthly interval the start is the due day in the current month; for any other
        /// interval it is the due month and day in the current year. The end adds the interval. For
        /// example, quarterly with a due date of 15 April gives 15 April to 15 July of this year,
        /// which may lie before or after today.
        /// </summary>
        private static (DateTime, DateTime) GetAbrechnungszeitraum(DataRow vertrag)
        {
            DateTime hauptfaelligkeit = Convert.ToDateTime(vertrag["Hauptfaelligkeit"]);
            int monate = GetZahlweiseMonate(Convert.ToString(vertrag["Zahlweise"]));
            DateTime heute = DateTime.Today;
            DateTime start = monate == 1
                ? GetDatumMitTag(heute.Year, heute.Month, hauptfaelligkeit.Day)
                : GetDatumMitTag(heute.Year, hauptfaelligkeit.Month, hauptfaelligkeit.Day);
            return (start, start.AddMonths(monate));
        }

        /// <summary>
        /// Maps interval codes and words, case-insensitively and trimmed, to months. Any other
        /// value, null included, counts as yearly with 12 months.
        /// </summary>
        private static int GetZahlweiseMonate(string zahlweise)
        {
            return zahlweise?.Trim().ToUpperInvariant() switch
            {
                "M" or "MONATLICH" => 1,
                "V" or "Q" or "VIERTELJÄHRLICH" or "VIERTELJAEHRLICH" => 3,
                "H" or "HALBJÄHRLICH" or "HALBJAEHRLICH" => 6,
                _ => 12
            };
        }

        /// <summary>
        /// Clamps the day to the month's length. Day 31 in a 30-day month becomes 30, and in
        /// February it becomes 28 or 29.
        /// </summary>
        private static DateTime GetDatumMitTag(int jahr, int monat, int tag)
        {
            return new DateTime(jahr, monat, Math.Min(tag, DateTime.DaysInMonth(jahr, monat)));
        }

        /// <summary>
        /// Prefers the policy number, then the application number, then the contract ID, skipping
        /// blank values.
        /// </summary>
        private static string GetVertragsnummer(DataRow vertrag)
        {
            string policenummer = vertrag["Policenummer"].ToString();
            if (!string.IsNullOrWhiteSpace(policenummer))
                return policenummer;
            string antragsnummer = vertrag["Antragsnummer"].ToString();
            if (!string.IsNullOrWhiteSpace(antragsnummer))
                return antragsnummer;
            return vertrag["ID"].ToString();
        }

        /// <summary>
        /// Only runs for direct debit with a mandate id. It reads the creditor id from the mandant
        /// setting with Art 41 and the mandate reference. Only mandates valid since a time before
        /// now are accepted, newest first.
        /// </summary>
        private static void FillSepaMandatAusDb(IDbConnection Conn, ERechnungProperties vorlage)
        {
            if (vorlage.metaInformationen.sepaMandatsID == null)
                return;
            if (vorlage.rechnungsinformationen.bezahlMethode?.bezahlmethodeTypeCode != (int)PaymentMeansTypeCodes.SEPADirectDebit)
                return;

            string strSepaMandat = @"
        SELECT TOP 1 me.Wert AS GlaeubigerID, sepa.Mandatsreferenz
        FROM SepaMandat sepa
        LEFT JOIN MandantenEinstellungen me ON me.Mandanten = sepa.Mandanten
          AND me.Art = 41
        WHERE sepa.ID = @SepaMandatID
          AND sepa.MandatsreferenzSeit < GETDATE()
        ORDER BY sepa.MandatsreferenzSeit DESC, sepa.ID DESC";

            DataTable data = Conn.Fill(strSepaMandat,
                "@SepaMandatID", vorlage.metaInformationen.sepaMandatsID);
            // With no matching mandate, the values already in the template, such as those parsed
            // from XML, stay as they are.
            if (data.Rows.Count == 0)
                return;
            vorlage.rechnungsinformationen.bezahlMethode.glaeubigerIdNummer = data.Rows[0]["GlaeubigerID"].ToString();
            vorlage.rechnungsinformationen.bezahlMethode.mandatesreferenz = data.Rows[0]["Mandatsreferenz"].ToString();
        }

        /// <summary>
        /// Wird benutzt, um aus einer XML Datei aus der Datenbank
        /// wieder eine ERechnungProperties (zurück) zu machen
        /// </summary>
        /// <param name="xml">Die ausgelesene XML Datei aus der Datenbank</param>
        /// <returns>Fertige ERechnungProperties ohne Rechnungsempfänger</returns>
        private static ERechnungProperties ParseVorlageFromXml(string xml)
        {
            XDocument document = XDocument.Parse(xml);
            if (document == null)
                throw new ArgumentException("Rechnungsvorlage XML wurde vom XDocument Parser als null returned");

            // Namespaces of the UN/CEFACT Cross Industry Invoice format that the save methods
            // write: rsm for the root and message, ram for business entities, udt for data types
            // such as indicators and date strings.
            XNamespace rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
            XNamespace ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
            XNamespace udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

            // Every GetRequired call throws InvalidOperationException with the element path, so a
            // template missing a mandatory part is rejected as a whole.
            XElement root = document.Root ?? throw new InvalidOperationException("Pflichtelement fehlt: rsm:CrossIndustryInvoice");
            XElement transaction = GetRequiredElement(root, rsm + "SupplyChainTradeTransaction", "rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction");
            XElement agreement = GetRequiredElement(transaction, ram + "ApplicableHeaderTradeAgreement", "rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement");
            XElement settlement = GetRequiredElement(transaction, ram + "ApplicableHeaderTradeSettlement", "rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement");
            ERechnungProperties properties = new ERechnungProperties();
            // A missing or non-numeric type code gives Invoice. Other numeric codes are kept and
            // later rejected by PruefeKopfdaten.
            properties.rechnungsinformationen.rechnungsArt = GetInt(root.Element(rsm + "ExchangedDocument")?.Element(ram + "TypeCode"), (int)InvoiceType.Invoice);
            properties.rechnungsempfaengerReferenz = GetRequiredValue(agreement, ram + "BuyerReference", "rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:BuyerReference");
            properties.rechnungsinformationen.bezahlMethode = ParseBezahlmethode(
                GetRequiredElement(settlement, ram + "SpecifiedTradeSettlementPaymentMeans", "rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans"),
                ram);

            // Buyer and seller are read the same way. Contact and tax registrations are only read
            // for the seller.
            XElement buyer = GetRequiredElement(agreement, ram + "BuyerTradeParty", "rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:BuyerTradeParty");
            XElement seller = GetRequiredElement(agreement, ram + "SellerTradeParty", "rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:SellerTradeParty");
            properties.rechnungsempfaenger = ParsePartei(buyer, ram);
            properties.rechnungsempfaengerElektronischeAdresse = ParseElektronischeAdresse(buyer, ram);
            properties.rechnungssteller = ParsePartei(seller, ram);
            properties.rechnungsstellerElektronischeAdresse = ParseElektronischeAdresse(seller, ram);
            properties.rechnungsstellerKontakt = ParseKontakt(seller, ram);
            // Each registration's schemeID attribute must be exactly FC or VA, and anything else
            // throws ArgumentException naming the xml argument. The value must be non-blank.
            foreach (XElement registration in seller.Elements(ram + "SpecifiedTaxRegistration"))
            {
                XElement idElement = GetRequiredElement(registration, ram + "ID", "ram:SellerTradeParty/ram:SpecifiedTaxRegistration/ram:ID");
                string schemeID = (string)idElement.Attribute("schemeID");
                TaxRegistrationSchemeID registrationScheme = schemeID switch
                {
                    nameof(TaxRegistrationSchemeID.FC) => TaxRegistrationSchemeID.FC,
                    nameof(TaxRegistrationSchemeID.VA) => TaxRegistrationSchemeID.VA,
                    _ => throw new ArgumentException("Rechnungsvorlage enthält einen unbekannten Steuerregistrierungscode.", nameof(xml))
                };
                properties.rechnungsstellerSteuerInformationen.Add(new SteuerRegistrierung()
                {
                    steuerNummer = PflichtText(idElement.Value, "Steuerregistrierung"),
                    steuerTypCode = (int)registrationScheme
                });
            }

            // Each line item is parsed with its required parts, so one incomplete line rejects the
            // whole template.
            IEnumerable<XElement> items = transaction.Elements(ram + "IncludedSupplyChainTradeLineItem");
            foreach (XElement item in items)
            {
                Rechnungsposition parsedItem = ParseRechnungsposition(item, ram, udt);
                if (parsedItem != null)
                    properties.listeRechnungsPositionen.Add(parsedItem);
            }

            // The document-level exemption reason is the first non-blank reason among the header
            // tax entries. If there is none, it is the reason of the first zero-rate position that
            // has one, and otherwise "". Because a document-level reason wins in
            // ResolveUStBefreiungsgrund, it then applies to every zero-rate position.
            properties.umsatzsteuerbefreiungsgrund = settlement.Elements(ram + "ApplicableTradeTax")
                .Select(x => x.Element(ram + "ExemptionReason")?.Value)
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))
                ?? properties.listeRechnungsPositionen.FirstOrDefault(x => x.umsatzsteuerSatz == 0 && !string.IsNullOrWhiteSpace(x.umsatzsteuerbefreiungsgrund))?.umsatzsteuerbefreiungsgrund
                ?? "";

            return properties;
        }

        /// <summary>
        /// Name, first address line, postcode and city are required, and the third line is
        /// optional. No other address element, the country included, is read.
        /// </summary>
        private static Partei ParsePartei(XElement party, XNamespace ram)
        {
            XElement address = GetRequiredElement(party, ram + "PostalTradeAddress", "ram:PostalTradeAddress");
            return new Partei()
            {
                name = GetRequiredValue(party, ram + "Name", "ram:Name"),
                strasse = GetRequiredValue(address, ram + "LineOne", "ram:PostalTradeAddress/ram:LineOne"),
                extraAdresszeile = address.Element(ram + "LineThree")?.Value,
                postleitzahl = GetRequiredValue(address, ram + "PostcodeCode", "ram:PostalTradeAddress/ram:PostcodeCode"),
                stadt = GetRequiredValue(address, ram + "CityName", "ram:PostalTradeAddress/ram:CityName"),
            };
        }

        /// <summary>
        /// Name, phone number and e-mail of the seller's contact are all required. No department is
        /// read, and the Kontakt object keeps its initial department value.
        /// </summary>
        private static Kontakt ParseKontakt(XElement party, XNamespace ram)
        {
            XElement contact = GetRequiredElement(party, ram + "DefinedTradeContact", "ram:DefinedTradeContact");
            return new Kontakt()
            {
                name = GetRequiredValue(contact, ram + "PersonName", "ram:DefinedTradeContact/ram:PersonName"),
                telefonnummer = GetRequiredValue(GetRequiredElement(contact, ram + "TelephoneUniversalCommunication", "ram:DefinedTradeContact/ram:TelephoneUniversalCommunication"), ram + "CompleteNumber", "ram:DefinedTradeContact/ram:TelephoneUniversalCommunication/ram:CompleteNumber"),
                emailAdresse = GetRequiredValue(GetRequiredElement(contact, ram + "EmailURIUniversalCommunication", "ram:DefinedTradeContact/ram:EmailURIUniversalCommunication"), ram + "URIID", "ram:DefinedTradeContact/ram:EmailURIUniversalCommunication/ram:URIID"),
            };
        }

        /// <summary>
        /// The address text is required. The schemeID is only copied when it parses as an int;
        /// otherwise typeCode keeps the value ElektronischeAdresse starts with, and
        /// PruefeElektronischeAdresse decides whether that passes.
        /// </summary>
        private static ElektronischeAdresse ParseElektronischeAdresse(XElement party, XNamespace ram)
        {
            XElement communication = GetRequiredElement(party, ram + "URIUniversalCommunication", "ram:URIUniversalCommunication");
            XElement uriID = GetRequiredElement(communication, ram + "URIID", "ram:URIUniversalCommunication/ram:URIID");
            ElektronischeAdresse adresse = new ElektronischeAdresse()
            {
                adresse = GetRequiredElementValue(uriID, "ram:URIUniversalCommunication/ram:URIID")
            };
            if (int.TryParse(uriID.Attribute("schemeID")?.Value, out int typeCode))
                adresse.typeCode = typeCode;
            return adresse;
        }

        /// <summary>
        /// A missing or non-numeric type code gives Unknown, which PruefeKopfdaten rejects.
        /// Creditor id and mandate reference are not read here; for direct debit,
        /// FillSepaMandatAusDb supplies them.
        /// </summary>
        private static Bezahlmethode ParseBezahlmethode(XElement paymentMeans, XNamespace ram)
        {
            int typeCode = GetInt(GetRequiredElement(paymentMeans, ram + "TypeCode", "ram:SpecifiedTradeSettlementPaymentMeans/ram:TypeCode"), (int)PaymentMeansTypeCodes.Unknown);
            return new Bezahlmethode()
            {
                bezahlmethodeTypeCode = typeCode,
                bezahlmethodeText = paymentMeans.Element(ram + "Information")?.Value,
            };
        }

        /// <summary>
        /// Takes the first line allowance or charge whose ChargeIndicator is "false" as the line
        /// discount, so line charges are ignored.
        /// </summary>
        private static Rechnungsposition ParseRechnungsposition(XElement item, XNamespace ram, XNamespace udt)
        {
            XElement product = GetRequiredElement(item, ram + "SpecifiedTradeProduct", "ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedTradeProduct");
            XElement agreement = GetRequiredElement(item, ram + "SpecifiedLineTradeAgreement", "ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeAgreement");
            XElement delivery = GetRequiredElement(item, ram + "SpecifiedLineTradeDelivery", "ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeDelivery");
            XElement settlement = GetRequiredElement(item, ram + "SpecifiedLineTradeSettlement", "ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeSettlement");
            XElement tax = GetRequiredElement(settlement, ram + "ApplicableTradeTax", "ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeSettlement/ram:ApplicableTradeTax");
            XElement allowanceCharge = settlement.Elements(ram + "SpecifiedTradeAllowanceCharge")
                .FirstOrDefault(x => x.Element(ram + "ChargeIndicator")?.Element(udt + "Indicator")?.Value == "false");

            decimal netPrice = GetDecimal(GetRequiredElement(GetRequiredElement(agreement, ram + "NetPriceProductTradePrice", "ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice"), ram + "ChargeAmount", "ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:ChargeAmount"));
            XElement quantity = GetRequiredElement(delivery, ram + "BilledQuantity", "ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeDelivery/ram:BilledQuantity");
            // A quantity that cannot be parsed counts as 1. The unit comes from the unitCode
            // attribute of the same element.
            decimal quantityValue = GetDecimal(quantity, 1);
            decimal allowanceBase = GetDecimal(allowanceCharge?.Element(ram + "BasisAmount"));
            decimal discountPercent = GetDecimal(allowanceCharge?.Element(ram + "CalculationPercent"));
            // If no percent is given but a basis is, the percent is derived from the actual amount
            // and rounded to two decimals. For example, an actual amount of 10 on a basis of 200
            // gives 5.00.
            if (discountPercent == 0 && allowanceBase != 0)
            {
                decimal discountAmount = GetDecimal(allowanceCharge?.Element(ram + "ActualAmount"));
                if (allowanceBase != 0)
                    discountPercent = Decimal.Round(discountAmount / allowanceBase * 100, 2);
            }

            decimal vatPercent = GetDecimal(GetRequiredElement(tax, ram + "RateApplicablePercent", "ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeSettlement/ram:ApplicableTradeTax/ram:RateApplicablePercent"));
            // The line total is not read; SteuernErrechnen recomputes it from quantity, price and
            // discount. A missing LineID gives position id 0.
            return new Rechnungsposition()
            {
                positionsId = GetInt(item.Element(ram + "AssociatedDocumentLineDocument")?.Element(ram + "LineID"), 0),
                name = GetRequiredValue(product, ram + "Name", "ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedTradeProduct/ram:Name"),
                beschreibung = product.Element(ram + "Description")?.Value,
                nettoEinheitsPreis = netPrice,
                inRechnungGestelleMenge = quantityValue,
                einheitsCode = QuantityCodeZuInt(quantity.Attribute("unitCode")?.Value),
                steuerKategorieCode = TaxCategoryCodeZuInt(GetRequiredValue(tax, ram + "CategoryCode", "ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeSettlement/ram:ApplicableTradeTax/ram:CategoryCode")),
                umsatzsteuerSatz = vatPercent,
                abrechnungszeitraumStart = GetDate(settlement.Element(ram + "BillingSpecifiedPeriod")?.Element(ram + "StartDateTime")?.Element(udt + "DateTimeString")?.Value),
                abrechnungszeitraumEnde = GetDate(settlement.Element(ram + "BillingSpecifiedPeriod")?.Element(ram + "EndDateTime")?.Element(udt + "DateTimeString")?.Value),
                nachlassProzent = discountPercent,
                nachlassBegruendung = allowanceCharge?.Element(ram + "Reason")?.Value ?? "",
                umsatzsteuerbefreiungsgrund = tax.Element(ram + "ExemptionReason")?.Value ?? "",
            };
        }

        /// <summary>
        /// Also accepts a null parent, so calls can be nested without checks in between; either
        /// case throws with the given path.
        /// </summary>
        private static XElement GetRequiredElement(XElement parent, XName name, string pfad)
        {
            if (parent == null)
                throw new InvalidOperationException("Pflichtelement fehlt: " + pfad);
            XElement element = parent.Element(name);
            if (element == null)
                throw new InvalidOperationException("Pflichtelement fehlt: " + pfad);
            return element;
        }

        private static string GetRequiredValue(XElement parent, XName name, string pfad)
        {
            return GetRequiredElementValue(GetRequiredElement(parent, name, pfad), pfad);
        }

        /// <summary>
        /// An element containing only whitespace counts as missing, just like an absent one.
        /// </summary>
        private static string GetRequiredElementValue(XElement element, string pfad)
        {
            if (element == null || string.IsNullOrWhiteSpace(element.Value))
                throw new InvalidOperationException("Pflichtwert fehlt: " + pfad);
            return element.Value;
        }

        /// <summary>
        /// Parses the unit by enum name, ignoring case. Enum.TryParse also accepts numeric strings,
        /// even undefined ones, which PruefePosition then rejects through Enum.IsDefined. Blank or
        /// unknown codes give Unknown.
        /// </summary>
        private static int QuantityCodeZuInt(string unitCode)
        {
            if (string.IsNullOrWhiteSpace(unitCode))
                return (int)QuantityCodes.Unknown;
            return Enum.TryParse(unitCode, true, out QuantityCodes value)
                ? (int)value
                : (int)QuantityCodes.Unknown;
        }

        /// <summary>
        /// Blank or unknown category codes give S. For a zero-rate line this yields S with rate 0,
        /// which PruefePosition rejects.
        /// </summary>
        private static int TaxCategoryCodeZuInt(string categoryCode)
        {
            if (string.IsNullOrWhiteSpace(categoryCode))
                return (int)TaxCategoryCodes.S;
            return Enum.TryParse(categoryCode, true, out TaxCategoryCodes value)
                ? (int)value
                : (int)TaxCategoryCodes.S;
        }

        /// <summary>
        /// A null element or non-numeric text gives the default value.
        /// </summary>
        private static int GetInt(XElement element, int defaultValue = 0)
        {
            return Int32.TryParse(element?.Value, out int value) ? value : defaultValue;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Any, so "19.00" gives 19 and
        /// "1,000.50" gives 1000.50. A null element or unparsable text gives the default value.
        /// </summary>
        private static decimal GetDecimal(XElement element, decimal defaultValue = 0)
        {
            return Decimal.TryParse(element?.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal value)
                ? value
                : defaultValue;
        }

        /// <summary>
        /// An eight-character value is first tried as the compact year-month-day form used in CII
        /// date strings. Any other text goes through culture-dependent parsing, and unparsable text
        /// gives null.
        /// </summary>
        private static DateTime? GetDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            if (value.Length == 8 && DateTime.TryParseExact(value, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime zugferdDate))
                return zugferdDate;
            return DateTime.TryParse(value, out DateTime date) ? date : null;
        }

        /// <summary>
        /// Without direct debit, ID is a mandant id and the mandant's own account is read. With
        /// direct debit, ID is a SEPA mandate id and the customer account linked to that mandate is
        /// read. Only the first row is used. With no row, a BankKonto with unset fields comes back,
        /// which PruefeKopfdaten rejects.
        /// </summary>
        public static BankKonto GetBankKonto(IDbConnection Conn, int ID, bool isLastschrift)
        {
            string strBank = @"
            SELECT mb.Institut AS BankName, mb.BIC, mb.IBAN  
	          FROM MandantenBankverbindung mb
	          WHERE mb.Mandanten = @ID;";
            string strBankLast = @"
            SELECT kub.Kreditinstitut AS BankName, kub.BIC, kub.IBAN  
	          FROM SepaMandat sepa
	          JOIN KUBankverbindung kub ON kub.ID = sepa.Konto
	          WHERE sepa.ID = @ID;";
            DataTable data;
            if (!isLastschrift)
                data = Conn.Fill(strBank, "@ID", ID);
            else
                data = Conn.Fill(strBankLast, "@ID", ID);
            BankKonto bank = new BankKonto();
            if (data.Rows.Count > 0)
            {
                bank.iban = data.Rows[0]["Iban"].ToString();
                bank.bankName = data.Rows[0]["BankName"].ToString();
                bank.bic = data.Rows[0]["Bic"].ToString();
            }
            return bank;
        }

        /// <summary>
        /// A basis of 0 means the basis is taken at calculation time from all positions with the
        /// same category and rate; see GetGrundbetrag.
        /// </summary>
        public void AddDokumentenNachlaesse(decimal nachlassProzent, int nachlassSteuerKategorieCode, decimal nachlassSteuerProzent,
            string nachlassBegruendung, decimal nachlassGrundBetrag = 0)
        {
            properties.listeRechnungsNachlaesse.Add(CreateDokumentenNachlassAbgabe(nachlassProzent, nachlassSteuerKategorieCode, nachlassSteuerProzent, nachlassBegruendung, nachlassGrundBetrag));
        }

        /// <summary>
        /// Same rules and the same basis handling as document allowances; the entry only lands in
        /// the charge list instead.
        /// </summary>
        public void AddDokumentenAbgaben(decimal abgabeProzent, int abgabeSteuerKategorieCode, decimal abgabeSteuerProzent,
            string abgabeBegruendung, decimal abgabeGrundBetrag = 0)
        {
            properties.listeRechnungsAbgaben.Add(CreateDokumentenNachlassAbgabe(abgabeProzent, abgabeSteuerKategorieCode, abgabeSteuerProzent, abgabeBegruendung, abgabeGrundBetrag));
        }

        /// <summary>
        /// Also run from Validate to recheck entries already in the lists, where the returned
        /// object is discarded and only the exceptions count.
        /// </summary>
        private static DokumentNachlassAbgabe CreateDokumentenNachlassAbgabe(decimal prozent, int steuerKategorieCode, decimal steuerProzent,
            string begruendung, decimal grundBetrag)
        {
            // Unlike a position discount, a percent of 0 is not allowed here; the range is above 0
            // up to 100.
            if (prozent <= 0 || prozent > 100)
                throw new ArgumentException("prozent muss größer 0 und höchstens 100 sein.");
            if (grundBetrag < 0)
                throw new ArgumentException("grundBetrag darf nicht negativ sein.");
            if (!new List<int> { (int)TaxCategoryCodes.S, (int)TaxCategoryCodes.E }.Contains(steuerKategorieCode))
                throw new ArgumentException("steuerKategorieCode ist keine unterstützte Steuerkategorie.");
            if (steuerProzent < 0 || steuerProzent > 100)
                throw new ArgumentException("steuerProzent muss zwischen 0 und 100 liegen.");
            // The same category and rate pairing as for positions. That lets the entry match a tax
            // group of positions by category and rate.
            if (steuerKategorieCode == (int)TaxCategoryCodes.S && steuerProzent == 0)
                throw new ArgumentException("steuerProzent muss für die Steuerkategorie Standard größer 0 sein.");
            if (steuerKategorieCode == (int)TaxCategoryCodes.E && steuerProzent != 0)
                throw new ArgumentException("steuerProzent muss für die Steuerkategorie Ausgenommen 0 sein.");
            if (string.IsNullOrWhiteSpace(begruendung))
                throw new ArgumentException("begruendung muss gesetzt sein.");
            // The entry carries its own Steuer object with rate and category. SteuernErrechnen and
            // Validate use it to find the matching tax group.
            return new DokumentNachlassAbgabe(grundBetrag, prozent, new Steuer(steuerProzent){steuerKategorieCode = steuerKategorieCode}, begruendung);
        }

        /// <summary>
        /// Check-sum test of the mod-97 scheme: the first four characters move to the end, and each
        /// letter becomes a two-digit number with A = 10, D = 13 and E = 14. The resulting digit
        /// string must leave remainder 1 when divided by 97. For a DE IBAN the rearranged string
        /// therefore ends in "1314" followed by the two check digits.
        /// </summary>
        private static bool IstGueltigeIban(string iban)
        {
            string bereinigt = iban.Replace(" ", "").ToUpperInvariant();
            string umgestellt = bereinigt.Substring(4) + bereinigt.Substring(0, 4);
            int rest = 0;
            foreach (char zeichen in umgestellt)
            {
                string zahlen = char.IsLetter(zeichen)
                    ? (zeichen - 'A' + 10).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : zeichen.ToString();
                // The remainder is carried digit by digit (rest * 10 + digit, then mod 97), so it
                // stays below 97 and an int is enough for any length.
                foreach (char ziffer in zahlen)
                    rest = (rest * 10 + ziffer - '0') % 97;
            }
            return rest == 1;
        }

        /// <returns>Name, optionale Zusatzzeile, Straße sowie Postleitzahl und Stadt des Rechnungsempfängers, HTML-kodiert und durch Zeilenumbrüche getrennt.</returns>
        public string GetRechnungsempfaengerMitAdresse()
        {
            // The name line always comes first, and the extra line only appears when it is
            // non-blank. Each line is HTML-encoded before the join, so the inserted br tags stay
            // markup.
            Partei empfaenger = properties.rechnungsempfaenger;
            List<string> zeilen = new List<string>(1) { empfaenger.name };
            if (!string.IsNullOrWhiteSpace(empfaenger.extraAdresszeile))
                zeilen.Add(empfaenger.extraAdresszeile);
            zeilen.Add(empfaenger.strasse);
            zeilen.Add(empfaenger.postleitzahl + " " + empfaenger.stadt);
            return string.Join(" <br/>", zeilen.Select(WebUtility.HtmlEncode));
        }

        public string getRechnungsempfaengerName()
        {
            return properties.rechnungsempfaenger.name;
        }

        public string getRechnungsnummer()
        {
            return properties.rechnungsinformationen.rechnungsNummer;
        }

        public string getArt()
        {
            // Returns the enum name of the stored type, for example "Invoice". A number outside
            // the enum comes back as its digits.
            return ((InvoiceType)properties.rechnungsinformationen.rechnungsArt).ToString();
        }

        public DateTime getRechnungsDatum()
        {
            // For templates this stays default(DateTime) until a date is set, and PruefeKopfdaten
            // rejects that value.
            return properties.rechnungsinformationen.rechnungsDatum;
        }

        /// <returns>properties.einleitungstext</returns>
        public string GetEinleitungstext()
        {
            return properties.einleitungstext;
        }

        /// <returns>properties.schlusstext</returns>
        public string GetSchlusstext()
        {
            return properties.schlusstext;
        }

        /// <summary>
        /// Fügt der Rechnung eine Notiz hinzu.
        /// </summary>
        public void AddNotiz(string notiz)
        {
            // Notes are written as document notes in the order they were added.
            properties.notizen.Add(notiz);
        }

        internal string GetFileName()
        {
            // Combines invoice number and recipient name into "number-name.pdf"; the name is used
            // as it is.
            return properties.rechnungsinformationen.rechnungsNummer + "-" + getRechnungsempfaengerName() + ".pdf";
        }

        internal string GetFileNameWithoutName()
        {
            return properties.rechnungsinformationen.rechnungsNummer + ".pdf";
        }

        public int GetAnzahlPositionen()
        {
            return properties.listeRechnungsPositionen.Count;
        }

        /// <summary>
        /// Ids are 1-based like the position ids set in AddRechnungsPosition. Id 0 or an id above
        /// the count throws ArgumentOutOfRangeException.
        /// </summary>
        public string GetPositionsBezeichnung(int id)
        {
            return properties.listeRechnungsPositionen[id - 1].name;
        }

        /// <summary>
        /// Joins the description and a period line in dd.MM.yyyy form with a newline. It returns ""
        /// when neither exists, and the period appears only when both dates are set.
        /// </summary>
        internal string GetPositionsZusatztext(int id)
        {
            Rechnungsposition zeile = properties.listeRechnungsPositionen[id - 1];
            List<string> zusatz = new List<string>();
            if (!string.IsNullOrWhiteSpace(zeile.beschreibung))
                zusatz.Add(zeile.beschreibung);
            if (zeile.abrechnungszeitraumStart.HasValue && zeile.abrechnungszeitraumEnde.HasValue)
                zusatz.Add($"Leistungszeitraum: {zeile.abrechnungszeitraumStart:dd.MM.yyyy} – {zeile.abrechnungszeitraumEnde:dd.MM.yyyy}");
            return string.Join("\n", zusatz);
        }

        /// <summary>
        /// Gives, for example, "Steuernummer: A · USt-ID: B", in the order the registrations were
        /// added; every scheme other than FC is labelled USt-ID.
        /// </summary>
        internal string GetSteuerkennungen() => string.Join(" · ",
            properties.rechnungsstellerSteuerInformationen.Select(s => (s.steuerTypCode == (int)TaxRegistrationSchemeID.FC ? "Steuernummer: " : "USt-ID: ") + s.steuerNummer));

        /// <summary>
        /// Reads the computed tax groups, so the result is empty until a calculation has run.
        /// Duplicate reasons of several zero-rate groups appear once.
        /// </summary>
        internal string GetUStBefreiungsgrund() => string.Join("\n",
            properties.umsatzsteuerInformationen.Where(s => s.prozentsatz == 0).Select(s => s.steuerAusnahmeGrund).Distinct());

        public decimal GetPositionsAnzahl(int id)
        {
            return properties.listeRechnungsPositionen[id - 1].inRechnungGestelleMenge;
        }

        public decimal GetPositionsPreis(int id)
        {
            return properties.listeRechnungsPositionen[id - 1].nettoEinheitsPreis;
        }

        public decimal GetPositionsRabatt(int id)
        {
            return properties.listeRechnungsPositionen[id - 1].nachlassProzent;
        }

        public decimal GetPositionsUStSatz(int id)
        {
            return properties.listeRechnungsPositionen[id - 1].umsatzsteuerSatz;
        }

        public decimal GetPositionsGesamtNetto(int id)
        {
            // The line total is only set by SteuernErrechnen, so this throws until CreateXmlObject
            // has run.
            if (!properties.listeRechnungsPositionen[id - 1].rechnungspositionsTotale.HasValue)
                    throw new ArgumentException($"Für {nameof(properties.listeRechnungsPositionen)} an position {id - 1} ist LineTotalAmount null. " +
                        "Das sollte nie der Fall sein");
            return (decimal)properties.listeRechnungsPositionen[id - 1].rechnungspositionsTotale;
        }

        public decimal GetPositionsGesamtBrutto(int id)
        {
            // Applies the line's rate to its net total and rounds per line: 100 at 19% gives 119.
            // The sum of these values can differ from GetGesamtBrutto, which rounds tax once per
            // tax group.
            return Rechnungsbetraege.Runden(GetPositionsGesamtNetto(id) * (1 + GetPositionsUStSatz(id) / 100));
        }

        public decimal GetGesamtNetto()
        {
            // Net after document allowances and charges; 0 until a calculation has run.
            return summeAllerZeilenMitNachlaessenAbgaben;
        }

        public decimal GetGesamtBrutto()
        {
            // Gross including tax; 0 until a calculation has run.
            return gesamtbetragRechnung;
        }

        /// <summary>
        /// Runs the full CreateXmlObject, so a preview throws the same validation errors as a save
        /// and fills the same fields the getters read.
        /// </summary>
        public void CalculateTotalsForPreview()
        {
            // Keine Datenbankspeicherung; es werden nur die Summen im Objekt berechnet.
            CreateXmlObject();
        }

        /// <summary>
        /// Summiert die Steuerbeträge je Umsatzsteuersatz.
        /// </summary>
        private Dictionary<decimal, decimal> GetUStSaetze()
        {
            // Sums tax amounts per rate only. Because a rate of 0 implies category E and any other
            // rate implies S, the rate alone separates the groups built by SteuernErrechnen.
            Dictionary<decimal, decimal> steuerJeSatz = new Dictionary<decimal, decimal>();
            foreach (Steuer eintrag in properties.umsatzsteuerInformationen)
            {
                if (steuerJeSatz.ContainsKey(eintrag.prozentsatz))
                {
                    steuerJeSatz[eintrag.prozentsatz] += eintrag.betrag;
                }
                else
                {
                    steuerJeSatz.Add(eintrag.prozentsatz, eintrag.betrag);
                }
            }
            return steuerJeSatz;
        }

        /// <summary>
        /// Ermittelt den Referenzbetrag für einen Zu- oder Abschlag.
        /// </summary>
        private decimal GetGrundbetrag(DokumentNachlassAbgabe eintrag) => eintrag.grundBetrag != 0
            ? Rechnungsbetraege.Runden(eintrag.grundBetrag)
            : properties.listeRechnungsPositionen
                .Where(p => p.steuerKategorieCode == eintrag.steuer.steuerKategorieCode && p.umsatzsteuerSatz == eintrag.steuer.prozentsatz)
                .Sum(p => (decimal)p.rechnungspositionsTotale);

        /// <summary>
        /// Line totals are computed first because GetGrundbetrag sums them, and document amounts
        /// are computed before the groups because each group subtracts or adds them. Example: lines
        /// of 100 and 50 at 19% S plus a 10% document allowance without basis give an allowance of
        /// 15, a group basis of 135 and tax of 25.65.
        /// </summary>
        private void SteuernErrechnen()
        {
            foreach (Rechnungsposition item in properties.listeRechnungsPositionen)
            {
                // Each line total comes from quantity, unit price and discount and replaces
                // whatever the position held before, including values parsed from XML.
                item.rechnungspositionsTotale = Rechnungsbetraege.PositionsNetto(item.inRechnungGestelleMenge, item.nettoEinheitsPreis, item.nachlassProzent);
                summeAllerZeilen += (decimal)item.rechnungspositionsTotale;
            }

            // Beträge der Dokumentennachlässe und -abgaben
            foreach (DokumentNachlassAbgabe rNachlassEntry in properties.listeRechnungsNachlaesse)
                rNachlassEntry.betrag = Rechnungsbetraege.Runden(GetGrundbetrag(rNachlassEntry) * rNachlassEntry.prozentsatz / 100);

            foreach (DokumentNachlassAbgabe rAbgabeEntry in properties.listeRechnungsAbgaben)
                rAbgabeEntry.betrag = Rechnungsbetraege.Runden(GetGrundbetrag(rAbgabeEntry) * rAbgabeEntry.prozentsatz / 100);

            // Alle Positionen werden nach kategorie und Satz gruppiert und die Steuer dann aus der Summe der gerundeten Zwischensummen gebildet.
            Dictionary<(int kategorie, decimal satz), List<Rechnungsposition>> positionenNachSteuer = new Dictionary<(int, decimal), List<Rechnungsposition>>();
            // Collects each position under its (category, rate) key, so every key becomes one tax
            // group.
            foreach (Rechnungsposition item in properties.listeRechnungsPositionen)
                positionenNachSteuer.AddOrUpdate((item.steuerKategorieCode, item.umsatzsteuerSatz), item);

            foreach (KeyValuePair<(int kategorie, decimal satz), List<Rechnungsposition>> gruppe in positionenNachSteuer)
            {
                // A zero-rate group takes its exemption reason from its first position, but a
                // document-level reason wins inside ResolveUStBefreiungsgrund. Other groups get
                // "".
                Steuer ustMenge = new Steuer(gruppe.Key.satz)
                {
                    steuerKategorieCode = gruppe.Key.kategorie,
                    steuerAusnahmeGrund = gruppe.Key.satz == 0 ? ResolveUStBefreiungsgrund(gruppe.Value[0].umsatzsteuerbefreiungsgrund, true) : "",
                };
                foreach (Rechnungsposition item in gruppe.Value)
                {
                    if (!item.rechnungspositionsTotale.HasValue) throw new Exception("item.rechnungspositionsTotale ist null, das sollte nicht möglich sein");
                    ustMenge.basisMenge += (decimal)item.rechnungspositionsTotale;
                }
                // Nachlässe dieser Steuergruppe von der Basis abziehen
                foreach (DokumentNachlassAbgabe eintrag in properties.listeRechnungsNachlaesse)
                {
                    // Entries match a group by rate and category. Validate guarantees each entry
                    // has a group, so no allowance or charge amount is left out of the tax basis.
                    if (eintrag.steuer.prozentsatz == ustMenge.prozentsatz && eintrag.steuer.steuerKategorieCode == ustMenge.steuerKategorieCode)
                    {
                        ustMenge.basisMenge -= eintrag.betrag;
                    }
                }
                // Abgaben dieser Steuergruppe auf die Basis aufschlagen
                foreach (DokumentNachlassAbgabe eintrag in properties.listeRechnungsAbgaben)
                {
                    if (eintrag.steuer.prozentsatz == ustMenge.prozentsatz && eintrag.steuer.steuerKategorieCode == ustMenge.steuerKategorieCode)
                    {
                        ustMenge.basisMenge += eintrag.betrag;
                    }
                }
                // Tax is computed on the group's summed basis and rounded once per group, for
                // example 135 * 19 / 100 = 25.65.
                ustMenge.betrag = Rechnungsbetraege.Runden(ustMenge.basisMenge * ustMenge.prozentsatz / 100);
                properties.umsatzsteuerInformationen.Add(ustMenge);
            }
        }

        // Weil es sonst passieren kann, dass wenn zwei mal dasselbe Objekt-ERechnung erstellt wird, dasselbe zwei mal drauf gerechnet wird.
        private void ResetBerechneteWerte()
        {
            // umsatzsteuerInformationen is cleared together with the sums because SteuernErrechnen
            // appends new groups on every run.
            summeAllerZeilen = 0;
            summeAllerDokumentenNachlaesse = 0m;
            summeAllerDokumentenAbgaben = 0m;
            summeAllerZeilenMitNachlaessenAbgaben = 0;
            summeUmsatzsteuer = 0;
            gesamtbetragRechnung = 0;
            summeAusstehend = 0;
            properties.umsatzsteuerInformationen.Clear();
        }

        /// <summary>
        /// Must run after SteuernErrechnen, which fills the amounts and groups summed here.
        /// Continuing the example: 150 - 15 = 135 net, 25.65 tax, 160.65 gross, and 160.65
        /// outstanding.
        /// </summary>
        private void GesamtbetragErrechnen()
        {
            foreach (DokumentNachlassAbgabe eintrag in properties.listeRechnungsNachlaesse)
            {
                summeAllerDokumentenNachlaesse += eintrag.betrag;
            }

            foreach (DokumentNachlassAbgabe eintrag in properties.listeRechnungsAbgaben)
            {
                summeAllerDokumentenAbgaben += eintrag.betrag;
            }

            // The += relies on ResetBerechneteWerte having set this field to 0 before.
            summeAllerZeilenMitNachlaessenAbgaben += summeAllerZeilen + summeAllerDokumentenAbgaben - summeAllerDokumentenNachlaesse;

            foreach (Steuer eintrag in properties.umsatzsteuerInformationen)
            {
                summeUmsatzsteuer += eintrag.betrag;
            }

            gesamtbetragRechnung = summeAllerZeilenMitNachlaessenAbgaben + summeUmsatzsteuer;

            summeAusstehend = gesamtbetragRechnung - summeBereitsGezahlt.GetValueOrDefault(0);
        }

        /// <summary>
        /// Prüft die Rechnung, berechnet alle Summen und baut daraus den InvoiceDescriptor für die E-Rechnung auf.
        /// </summary>
        private InvoiceDescriptor CreateXmlObject()
        {
            // Validation comes before the reset, so a failing validation leaves the previous sums
            // untouched. Reset, tax and totals must run in this order.
            Validate();
            ResetBerechneteWerte();
            SteuernErrechnen();
            GesamtbetragErrechnen();

            // The following sets general invoice information for the e-invoice
            InvoiceDescriptor basisObjekt = InvoiceDescriptor.CreateInvoice(
                        properties.rechnungsinformationen.rechnungsNummer, properties.rechnungsinformationen.rechnungsDatum, (CurrencyCodes)properties.rechnungsinformationen.waehrung, "");

            basisObjekt.Type = (InvoiceType)properties.rechnungsinformationen.rechnungsArt;
            Rechnungsinformationen informationen = properties.rechnungsinformationen;
            // Uses the due description when present, otherwise "Zahlbar bis dd.MM.yyyy".
            // PruefeKopfdaten requires a description whenever the due date is null, so .Value is
            // only reached with a date.
            string paymentTermDescription = !string.IsNullOrWhiteSpace(informationen.faelligkeitsBeschreibung)
                ? informationen.faelligkeitsBeschreibung
                : "Zahlbar bis " + informationen.faelligkeitsDatum.Value.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            basisObjekt.AddTradePaymentTerms(paymentTermDescription, informationen.faelligkeitsDatum);
            // The buyer reference is passed as the order reference number.
            basisObjekt.ReferenceOrderNo = properties.rechnungsempfaengerReferenz;
            // The process identifier is required by PruefeKopfdaten, so a non-blank value always
            // arrives here.
            basisObjekt.BusinessProcess = properties.processKontrolle;
            foreach (string notiz in properties.notizen)
                basisObjekt.AddNote(notiz);

            basisObjekt.SetSeller(
                                    properties.rechnungssteller.name,
                                    properties.rechnungssteller.postleitzahl,
                                    properties.rechnungssteller.stadt,
                                    properties.rechnungssteller.strasse,
                                    (CountryCodes)properties.rechnungssteller.getLaenderCode());
            foreach (SteuerRegistrierung registration in properties.rechnungsstellerSteuerInformationen)
                basisObjekt.AddSellerTaxRegistration(registration.steuerNummer, (TaxRegistrationSchemeID)registration.steuerTypCode);

            // The department argument is always empty here.
            basisObjekt.SetSellerContact(
                                    properties.rechnungsstellerKontakt.name,
                                    "",
                                    properties.rechnungsstellerKontakt.emailAdresse,
                                    properties.rechnungsstellerKontakt.telefonnummer);

            // The stored int is cast to the library's scheme enum, and PruefeElektronischeAdresse
            // only lets the Email scheme through.
            basisObjekt.SetSellerElectronicAddress(
                properties.rechnungsstellerElektronischeAdresse.adresse, (ElectronicAddressSchemeIdentifiers)properties.rechnungsstellerElektronischeAdresse.typeCode);

            basisObjekt.SetBuyer(
                                    properties.rechnungsempfaenger.name,
                                    properties.rechnungsempfaenger.postleitzahl,
                                    properties.rechnungsempfaenger.stadt,
                                    properties.rechnungsempfaenger.strasse,
                                    (CountryCodes)properties.rechnungsempfaenger.getLaenderCode());

            basisObjekt.SetBuyerElectronicAddress(
                 properties.rechnungsempfaengerElektronischeAdresse.adresse, (ElectronicAddressSchemeIdentifiers)properties.rechnungsempfaengerElektronischeAdresse.typeCode);

            basisObjekt.SetPaymentMeans((PaymentMeansTypeCodes)properties.rechnungsinformationen.bezahlMethode.bezahlmethodeTypeCode, properties.rechnungsinformationen.bezahlMethode.bezahlmethodeText,
                properties.rechnungsinformationen.bezahlMethode.glaeubigerIdNummer,
                properties.rechnungsinformationen.bezahlMethode.mandatesreferenz);
            // Only element 0 of the list matching the payment type is used; Validate has checked
            // that it exists and carries a valid German IBAN.
            if (properties.rechnungsinformationen.bezahlMethode.bezahlmethodeTypeCode == (int)PaymentMeansTypeCodes.SEPACreditTransfer)
                basisObjekt.AddCreditorFinancialAccount(properties.glaeubigerBankKonten[0].iban, properties.glaeubigerBankKonten[0].bic,
                    null, null, properties.glaeubigerBankKonten[0].bankName, null);
            if (properties.rechnungsinformationen.bezahlMethode.bezahlmethodeTypeCode == (int)PaymentMeansTypeCodes.SEPADirectDebit)
                basisObjekt.AddDebitorFinancialAccount(properties.debitorBankKonten[0].iban, properties.debitorBankKonten[0].bic,
                    null, null, properties.debitorBankKonten[0].bankName);

            foreach (Rechnungsposition rechnungeintrag in properties.listeRechnungsPositionen)
            {
                // The line total passed here is the one SteuernErrechnen just computed.
                TradeLineItem tradeLineItem = basisObjekt.AddTradeLineItem(name: rechnungeintrag.name,
                                                netUnitPrice: rechnungeintrag.nettoEinheitsPreis,
                                                unitCode: (QuantityCodes)rechnungeintrag.einheitsCode,
                                                description: rechnungeintrag.beschreibung,
                                                grossUnitPrice: null,
                                                billedQuantity: rechnungeintrag.inRechnungGestelleMenge,
                                                lineTotalAmount: rechnungeintrag.rechnungspositionsTotale,
                                                taxType: (TaxTypes?)rechnungeintrag.steuerTypCode,
                                                categoryCode: (TaxCategoryCodes?)rechnungeintrag.steuerKategorieCode,
                                                taxPercent: rechnungeintrag.umsatzsteuerSatz,
                                                billingPeriodStart: rechnungeintrag.abrechnungszeitraumStart,
                                                billingPeriodEnd: rechnungeintrag.abrechnungszeitraumEnde);
                // A line discount is written as an allowance with basis quantity * price rounded,
                // the discount amount from PositionsNachlass, the percent and the reason.
                if (rechnungeintrag.nachlassProzent != 0 && !String.IsNullOrEmpty(rechnungeintrag.nachlassBegruendung))
                    tradeLineItem.AddSpecifiedTradeAllowance(
                                                            (CurrencyCodes)properties.rechnungsinformationen.waehrung,
                                                            Rechnungsbetraege.Runden(rechnungeintrag.inRechnungGestelleMenge * rechnungeintrag.nettoEinheitsPreis),
                                                            Rechnungsbetraege.PositionsNachlass(rechnungeintrag.inRechnungGestelleMenge, rechnungeintrag.nettoEinheitsPreis, rechnungeintrag.nachlassProzent),
                                                            rechnungeintrag.nachlassProzent,
                                                            rechnungeintrag.nachlassBegruendung);

                if (rechnungeintrag.umsatzsteuerSatz == 0)
                    tradeLineItem.TaxExemptionReason = ResolveUStBefreiungsgrund(rechnungeintrag.umsatzsteuerbefreiungsgrund, true);
            }

            // Writes one tax entry per computed group with its basis, rate, amount and exemption
            // reason.
            foreach (Steuer eintrag in properties.umsatzsteuerInformationen)
            {
                basisObjekt.AddApplicableTradeTax(
                    basisAmount: eintrag.basisMenge,
                    percent: eintrag.prozentsatz,
                    calculatedAmount: eintrag.betrag,
                    typeCode: (TaxTypes)eintrag.steuerTypCode,
                    categoryCode: (TaxCategoryCodes)eintrag.steuerKategorieCode,
                    exemptionReason: eintrag.steuerAusnahmeGrund,
                    exemptionReasonCode: null);
            }

            // The basis is recomputed through GetGrundbetrag and is the same value
            // SteuernErrechnen used for the entry's amount.
            foreach (DokumentNachlassAbgabe eintrag in properties.listeRechnungsNachlaesse)
            {
                basisObjekt.AddTradeAllowance(
                        basisAmount: GetGrundbetrag(eintrag),
                        currencyCode: (CurrencyCodes)properties.rechnungsinformationen.waehrung,
                        actualAmount: eintrag.betrag,
                        percent: eintrag.prozentsatz,
                        reason: eintrag.begruendung,
                        taxType: (TaxTypes)eintrag.steuer.steuerTypCode,
                        categoryCode: (TaxCategoryCodes)eintrag.steuer.steuerKategorieCode,
                        taxPercent: eintrag.steuer.prozentsatz);
            }

            foreach (DokumentNachlassAbgabe eintrag in properties.listeRechnungsAbgaben)
            {
                basisObjekt.AddTradeCharge(
                    basisAmount: GetGrundbetrag(eintrag),
                    currencyCode: (CurrencyCodes)properties.rechnungsinformationen.waehrung,
                    actualAmount: eintrag.betrag,
                    percent: eintrag.prozentsatz,
                    reason: eintrag.begruendung,
                    taxType: (TaxTypes)eintrag.steuer.steuerTypCode,
                    categoryCode: (TaxCategoryCodes)eintrag.steuer.steuerKategorieCode,
                    taxPercent: eintrag.steuer.prozentsatz);
            }

            // Writes the sums computed above. In the running example: line total 150, allowances
            // 15, tax basis 135, tax 25.65, grand total 160.65, prepaid null, due 160.65.
            basisObjekt.SetTotals(
                    lineTotalAmount: summeAllerZeilen,
                    chargeTotalAmount: summeAllerDokumentenAbgaben,
                    allowanceTotalAmount: summeAllerDokumentenNachlaesse,
                    taxBasisAmount: summeAllerZeilenMitNachlaessenAbgaben,
                    taxTotalAmount: summeUmsatzsteuer,
                    grandTotalAmount: gesamtbetragRechnung,
                    totalPrepaidAmount: summeBereitsGezahlt,
                    duePayableAmount: summeAusstehend,
                    roundingAmount: gesamtbetragRundung);
            return basisObjekt;
        }

        private (InvoiceDescriptor invoice, MemoryStream stream) prepareSaving()
        {
            // Builds and validates the descriptor, then writes it into a new stream with the
            // XRechnung profile in CII syntax. The caller owns and closes that stream.
            InvoiceDescriptor basisObjekt = CreateXmlObject();

            MemoryStream mstream = new MemoryStream();
            basisObjekt.Save(mstream, ZUGFeRDVersion.Version23, Profile.XRechnung, ZUGFeRDFormats.CII);
            return (basisObjekt, mstream);
        }

        private (InvoiceDescriptor invoice, MemoryStream xmlStream, MemoryStream pdfStream) erstellenRechnungsPdf(string pathVorlage)
        {
            (InvoiceDescriptor basisObjekt, MemoryStream mstream) = prepareSaving();
            LicenseManager.licenseKeySelectPDF = "YOUR_SELECTPDF_LICENSE_KEY";
            // The PDF generator receives this instance, whose getters now return computed totals
            // because prepareSaving ran first, together with the tax amount per rate.
            MemoryStream rechnung = ERechnungCreatePDF.GeneratePdfStream(this, pathVorlage,
                properties.metaInformationen.mandantenID, GetUStSaetze(), true);
            // A null result from the generator becomes a general Exception, and nothing is saved.
            if (rechnung == null)
                throw new Exception("Rechnungspdf konnte nicht erstellt werden");
            return (basisObjekt, mstream, rechnung);
        }

        /// <summary>
        /// At most one of customer, employee and mandant may be the recipient; zero is allowed
        /// here.
        /// </summary>
        private void CheckEmpfaengerFelderVorSave()
        {
            int empfaengerFelder = 0;
            if (properties.metaInformationen.kundenID.HasValue)
                empfaengerFelder++;
            if (properties.metaInformationen.mitarbeiterID.HasValue)
                empfaengerFelder++;
            if (properties.metaInformationen.empfMandantenID.HasValue)
                empfaengerFelder++;
            if (empfaengerFelder > 1)
                throw new Exception("Maximal eines der Empfängerfelder EmpfKunden, EmpfMitarbeiter und EmpfMandanten darf gesetzt sein.");
        }

        private void CheckRechnungsnummerVorSave(IDbConnection Conn)
        {
            // A number must be set and must appear in neither Rechnungsausgangsbuch nor
            // Rechnungen; "SELECT TOP 1 1" returns a value only when it does.
            if (string.IsNullOrWhiteSpace(properties.rechnungsinformationen.rechnungsNummer))
                throw new Exception("Rechnungsnummer ist vor dem Speichern nicht gesetzt.");
            object vorhandeneRechnung = Conn.ExecuteEx(@"SELECT TOP 1 1 FROM (SELECT Rechnungsnummer FROM Rechnungsausgangsbuch WHERE Rechnungsnummer = @Rechnungsnummer UNION SELECT Rechnungsnummer FROM Rechnungen WHERE Rechnungsnummer = @Rechnungsnummer) AS Rechnungsnummern",
                "@Rechnungsnummer", properties.rechnungsinformationen.rechnungsNummer);
            if (vorhandeneRechnung != null && !Equals(vorhandeneRechnung, DBNull.Value))
                throw new Exception("Rechnungsnummer " + properties.rechnungsinformationen.rechnungsNummer + " ist bereits vorhanden.");
        }

        /// <summary>
        /// Rejects conflicting recipient ids first. Then, if any of run id or period is set, all
        /// three must be set, the period must not end before it starts (compared by date), exactly
        /// one recipient must be set, and the run must belong to the seller's mandant.
        /// </summary>
        private void saveToDatabase(IDbConnection Conn, MemoryStream streamXML, byte[] rechnungPdf, int format)
        {
            CheckEmpfaengerFelderVorSave();
            if (properties.metaInformationen.rechnungslaufID != null
                || properties.metaInformationen.leistungszeitraumVon != null || properties.metaInformationen.leistungszeitraumBis != null)
            {
                if (properties.metaInformationen.rechnungslaufID == null
                    || properties.metaInformationen.leistungszeitraumVon == null || properties.metaInformationen.leistungszeitraumBis == null
                    || properties.metaInformationen.leistungszeitraumVon.Value.Date > properties.metaInformationen.leistungszeitraumBis.Value.Date)
                    throw new ArgumentException("Lauf-ID und vollständiger Leistungszeitraum müssen gemeinsam gesetzt werden.");
                int empfaenger = (properties.metaInformationen.kundenID.HasValue ? 1 : 0)
                    + (properties.metaInformationen.mitarbeiterID.HasValue ? 1 : 0)
                    + (properties.metaInformationen.empfMandantenID.HasValue ? 1 : 0);
                if (empfaenger != 1)
                    throw new ArgumentException("Zugeordnete Rechnungen benötigen genau einen Empfänger.");
                if (Conn.Fill("SELECT ID FROM dbo.Rechnungslauf WHERE ID = @ID AND MandantenID = @Mandant",
                        "@ID", properties.metaInformationen.rechnungslaufID.Value,
                        "@Mandant", properties.metaInformationen.mandantenID).Rows.Count == 0)
                    throw new ArgumentException("Rechnungslauf und Rechnungssteller stimmen nicht überein.");
            }

            // Sperre, damit dieselbe Rechnungsnummer zwischen Prüfung und Speicherung nicht doppelt vergeben wird.
            using (RechnungsnummerLock rechnungsnummerLock = new RechnungsnummerLock(Conn))
            {
                CheckRechnungsnummerVorSave(Conn);
                DateTime heute = DateTime.Now;
                // XML-only saves pass a null PDF, which is stored as DBNull.
                object objZugferd = rechnungPdf ?? (object)DBNull.Value;
                // Netto stores the amount after document allowances and charges, and both period
                // dates are cut to their date part. Erstelldatum is the current local time.
                DataTable data = Conn.FillEx(@"INSERT INTO Rechnungsausgangsbuch (Mandanten, XRechnung, ZUGFeRD, Format, Beschreibung, EmpfKunden, EmpfMitarbeiter, EmpfMandanten, Rechnungsnummer, Rechnungsdatum, Brutto, Netto, SepaMandat, Username, Erstelldatum, RechnungslaufID, LeistungszeitraumVon, LeistungszeitraumBis) Values (@Mandanten, @XRechnung, @ZUGFeRD, @Format, @Beschreibung, @EmpfKunden, @EmpfMitarbeiter, @EmpfMandanten, @Rechnungsnummer, @Rechnungsdatum, @Brutto, @Netto, @SepaMandat, @Username, @Erstelldatum, @RechnungslaufID, @LeistungszeitraumVon, @LeistungszeitraumBis)",
                            "@Mandanten", properties.metaInformationen.mandantenID, "@XRechnung", streamXML, "@ZUGFeRD", objZugferd,
                            "@Format", format, "@Beschreibung", properties.rechnungsinformationen.rechnungsbeschreibung,
                            "@EmpfKunden", properties.metaInformationen.kundenID, "@EmpfMitarbeiter", properties.metaInformationen.mitarbeiterID,
                            "@EmpfMandanten", properties.metaInformationen.empfMandantenID,
                            "@Rechnungsnummer", properties.rechnungsinformationen.rechnungsNummer, "@Rechnungsdatum", properties.rechnungsinformationen.rechnungsDatum,
                            "@Brutto", gesamtbetragRechnung, "@Netto", summeAllerZeilenMitNachlaessenAbgaben,
                            "@SepaMandat", properties.metaInformationen.sepaMandatsID, "@Username", properties.metaInformationen.username,
                            "@Erstelldatum", heute,
                            "@RechnungslaufID", properties.metaInformationen.rechnungslaufID,
                            "@LeistungszeitraumVon", properties.metaInformationen.leistungszeitraumVon?.Date,
                            "@LeistungszeitraumBis", properties.metaInformationen.leistungszeitraumBis?.Date);
            }
        }

        /// <summary>
        /// Stores XML without a PDF in format 1. ErstelleMailMitGespeicherterRechnung requires a
        /// PDF, so invoices saved this way cannot be resent by mail.
        /// </summary>
        public void SaveXmlToDatabase(IDbConnection Conn)
        {
            (InvoiceDescriptor basisObjekt, MemoryStream mstream) = prepareSaving();
            saveToDatabase(Conn, mstream, null, FormatXRechnung);
            mstream.Close();
        }

        /// <summary>
        /// Stores a PDF with the invoice XML embedded by ZugferdPdf, in format 2; the plain XML is
        /// stored next to it.
        /// </summary>
        public void SaveZugferdToDatabase(IDbConnection Conn, string pathVorlage = defaultPathVorlage)
        {
            // One trailing slash or backslash is removed from the template path.
            if (pathVorlage.Length > 0 && (pathVorlage[pathVorlage.Length - 1] == '/' || pathVorlage[pathVorlage.Length - 1] == '\\'))
                pathVorlage = pathVorlage.Substring(0, pathVorlage.Length - 1);
            (InvoiceDescriptor basisObjekt, MemoryStream mstreamXML, MemoryStream mstreamPdf) = erstellenRechnungsPdf(pathVorlage);

            // The descriptor from the same calculation that produced the PDF is embedded, so PDF
            // figures and XML figures come from one run.
            MemoryStream pdfMitZugFerd = ZugferdPdf.CreateZUGFeRDpdf(basisObjekt, properties.metaInformationen.mandantenID, mstreamPdf);
            saveToDatabase(Conn, mstreamXML, pdfMitZugFerd.ToArray(), FormatZugferd);
            mstreamPdf.Close();
            mstreamXML.Close();
        }

        /// <summary>
        /// Stores the generated PDF without embedded XML in format 3, next to the XML.
        /// </summary>
        public void SavePdfAndXmlToDatabase(IDbConnection Conn, string pathVorlage = defaultPathVorlage)
        {
            // Only one trailing slash or backslash is removed, so "a/b//" becomes "a/b/".
            if (pathVorlage.Length > 0 && (pathVorlage[pathVorlage.Length - 1] == '/' || pathVorlage[pathVorlage.Length - 1] == '\\'))
                pathVorlage = pathVorlage.Substring(0, pathVorlage.Length - 1);
            (InvoiceDescriptor basisObjekt, MemoryStream mstreamXML, MemoryStream mstreamPdf) = erstellenRechnungsPdf(pathVorlage);
            byte[] pdfData = mstreamPdf.ToArray();
            mstreamPdf.Close();
            saveToDatabase(Conn, mstreamXML, pdfData, FormatPdfUndXml);
            mstreamXML.Close();
        }

        /// <summary>
        /// Sendet die bereits gespeicherte Rechnung erneut. Sie wird nicht neu erzeugt; XML + PDF stammen aus dem Ausgangsbuch.
        /// </summary>
        public static void SendeMailMitGespeicherterRechnung(IDbConnection conn, string rechnungsnummer, string to,
            IEnumerable<ERechnungMailAnhang> zusaetzlicheAnhaenge = null)
        {
            // A blank recipient sends nothing and raises no error.
            if (string.IsNullOrWhiteSpace(to))
                return;
            SendeMail(ErstelleMailMitGespeicherterRechnung(conn, rechnungsnummer, to, zusaetzlicheAnhaenge));
        }

        public static void SendeErstellerMail(IDbConnection conn, string rechnungsnummer, decimal mitarbeiterId,
            bool buchhaltungsMailGesendet, string testEmpfaenger = null)
        {
            // A test recipient replaces the lookup. Otherwise the newest e-mail entry of the
            // employee (highest ID) is used, and no entry gives "" and the exception below.
            string to = testEmpfaenger ?? Convert.ToString(conn.ExecuteEx(
                "SELECT TOP 1 Nummer FROM MAKOMMUNIKATION WHERE MITARBEITER = @ID AND Art LIKE '%E-Mail%' ORDER BY ID DESC",
                "@ID", mitarbeiterId));
            if (string.IsNullOrWhiteSpace(to))
                throw new InvalidOperationException("Für den Rechnungsersteller ist keine E-Mail-Adresse hinterlegt.");
            // Reuses the customer mail with the same attachments and only replaces subject and
            // text.
            ERechnungMailDaten daten = ErstelleMailMitGespeicherterRechnung(conn, rechnungsnummer, to);
            daten.Betreff = "Erstellte Rechnung " + rechnungsnummer;
            daten.HtmlText = ERechnungMailTexte.FuerErsteller(rechnungsnummer, buchhaltungsMailGesendet);
            SendeMail(daten);
        }

        private static ERechnungMailDaten ErstelleMailMitGespeicherterRechnung(IDbConnection conn, string rechnungsnummer, string to,
            IEnumerable<ERechnungMailAnhang> zusaetzlicheAnhaenge = null)
        {
            // If a number occurs more than once, the newest row (highest ID) is used. The XML is
            // cast to text and encoded again as UTF-8 for the attachment.
            string strSql = @"
        SELECT TOP 1 CAST(rb.XRechnung AS nvarchar(max)) AS XRechnung, CAST(rb.ZUGFeRD AS varbinary(max)) AS ZUGFeRD,
          rb.Rechnungsdatum, rb.Brutto, ISNULL(man.Name, '') AS Rechnungssteller
        FROM Rechnungsausgangsbuch rb
        JOIN Mandanten man ON man.ID = rb.Mandanten
        WHERE rb.Rechnungsnummer = @Rechnungsnummer
        ORDER BY rb.ID DESC";
            DataTable data = conn.Fill(strSql, "@Rechnungsnummer", rechnungsnummer);
            if (data.Rows.Count == 0)
                throw new Exception("Keine Rechnung zu " + rechnungsnummer + " gefunden.");
            DataRow row = data.Rows[0];
            string xmlText = row["XRechnung"] == DBNull.Value ? null : row["XRechnung"].ToString();
            byte[] xml = string.IsNullOrWhiteSpace(xmlText) ? null : Encoding.UTF8.GetBytes(xmlText);
            byte[] pdf = row["ZUGFeRD"] == DBNull.Value ? null : (byte[])row["ZUGFeRD"];
            // Both parts are required, so rows stored without a PDF throw here.
            if (xml == null || pdf == null)
                throw new Exception("XML oder PDF zu " + rechnungsnummer + " nicht gefunden.");

            // The attachments are named "<number>.xml" and "<number>.pdf". Extra attachments are
            // appended after them in their given order.
            List<ERechnungMailAnhang> anhaenge = new List<ERechnungMailAnhang>(2)
            {
                new ERechnungMailAnhang(xml, rechnungsnummer + ".xml", "application/xml"),
                new ERechnungMailAnhang(pdf, rechnungsnummer + ".pdf", "application/pdf")
            };
            if (zusaetzlicheAnhaenge != null)
                anhaenge.AddRange(zusaetzlicheAnhaenge);
            string rechnungssteller = Convert.ToString(row["Rechnungssteller"]) ?? "";
            // The subject reads "Ihre Rechnung <number> von <seller>"; the body uses the stored
            // date and gross amount.
            return new ERechnungMailDaten()
            {
                An = new List<string>(1) { to },
                Betreff = "Ihre Rechnung " + rechnungsnummer + " von " + rechnungssteller,
                HtmlText = ERechnungMailTexte.FuerKunden(rechnungsnummer, Convert.ToDateTime(row["Rechnungsdatum"]),
                    Convert.ToDecimal(row["Brutto"]), rechnungssteller),
                Anhaenge = anhaenge
            };
        }

        /// <summary>
        /// Delegates the actual sending to ERechnungMailVersand.
        /// </summary>
        public static void SendeMail(ERechnungMailDaten daten) => ERechnungMailVersand.Senden(daten);

        /// <summary>
        /// Liefert den Umsatzsteuerbefreiungsgrund; ein Grund auf Rechnungsebene hat Vorrang vor dem der Position.
        /// </summary>
        private string ResolveUStBefreiungsgrund(string positionsGrund = "", bool required = false)
        {
            // For example, a document reason "X" and a position reason "Y" give "X". When both are
            // blank and required is set, the method throws; otherwise it returns "" instead of
            // null.
            string grund = !string.IsNullOrWhiteSpace(properties.umsatzsteuerbefreiungsgrund)
                ? properties.umsatzsteuerbefreiungsgrund
                : positionsGrund;
            if (required && string.IsNullOrWhiteSpace(grund))
                throw new ArgumentNullException("Umsatzsteuerbefreiungsgrund nicht angegeben bei 0% USt");
            return grund ?? "";
        }

        /// <summary>
        /// Prüft alle Pflichtangaben der Rechnung inklusive Adressen, Steuerangaben, Positionen sowie Nachlässen und Abgaben.
        /// </summary>
        public void Validate()
        {
            // Order: header data, then positions, then document allowances and charges.
            // umsatzsteuerInformationen only needs to be non-null here, because it is rebuilt
            // afterwards.
            PruefeKopfdaten();
            Pflicht(properties.umsatzsteuerInformationen, nameof(properties.umsatzsteuerInformationen));
            Pflicht(properties.listeRechnungsPositionen, nameof(properties.listeRechnungsPositionen));
            // An invoice needs at least one position.
            if (properties.listeRechnungsPositionen.Count == 0)
                throw new ArgumentException("Eine Rechnung muss mindestens eine Position haben.", nameof(properties.listeRechnungsPositionen));
            foreach (Rechnungsposition position in properties.listeRechnungsPositionen)
            {
                Pflicht(position, nameof(Rechnungsposition));
                PruefePosition(position.name, position.nettoEinheitsPreis, position.inRechnungGestelleMenge, position.einheitsCode,
                    position.steuerKategorieCode, position.umsatzsteuerSatz, position.abrechnungszeitraumStart, position.abrechnungszeitraumEnde,
                    position.umsatzsteuerbefreiungsgrund, position.nachlassProzent, position.nachlassBegruendung);
            }

            Pflicht(properties.listeRechnungsNachlaesse, nameof(properties.listeRechnungsNachlaesse));
            Pflicht(properties.listeRechnungsAbgaben, nameof(properties.listeRechnungsAbgaben));
            foreach (DokumentNachlassAbgabe eintrag in properties.listeRechnungsNachlaesse.Concat(properties.listeRechnungsAbgaben))
            {
                Pflicht(eintrag, "Dokumentnachlass/-abgabe");
                Pflicht(eintrag.steuer, "Dokumentnachlass/-abgabe.steuer");
                // Reruns the creation rules on entries already in the lists, for example entries
                // that came with properties passed to the second constructor.
                CreateDokumentenNachlassAbgabe(eintrag.prozentsatz, eintrag.steuer.steuerKategorieCode, eintrag.steuer.prozentsatz, eintrag.begruendung, eintrag.grundBetrag);
                // Each entry needs at least one position with the same category and rate.
                // Otherwise its amount would be in the totals but in no tax group's basis.
                if (!properties.listeRechnungsPositionen.Any(p => p.steuerKategorieCode == eintrag.steuer.steuerKategorieCode && p.umsatzsteuerSatz == eintrag.steuer.prozentsatz))
                    throw new ArgumentException("Dokumentnachlässe und -abgaben benötigen eine passende Steuergruppe der Positionen.");
            }
        }

        private void PruefeKopfdaten()
        {
            Pflicht(properties, nameof(properties));
            Rechnungsinformationen informationen = Pflicht(properties.rechnungsinformationen, nameof(properties.rechnungsinformationen));
            // The same 16-character minimum as the constructor, applied here also to numbers set
            // later on templates.
            if (PflichtText(informationen.rechnungsNummer, nameof(informationen.rechnungsNummer)).Length < 16)
                throw new ArgumentException("rechnungsNummer muss mindestens 16 Zeichen lang sein.", nameof(informationen.rechnungsNummer));
            if (informationen.rechnungsArt != (int)InvoiceType.Invoice && informationen.rechnungsArt != (int)InvoiceType.CorrectionInvoice)
                throw new ArgumentException("Nicht unterstützte Rechnungsart.", nameof(informationen.rechnungsArt));
            // default(DateTime) is how templates leave the date, so they fail here until a date is
            // set.
            if (informationen.rechnungsDatum == default)
                throw new ArgumentException("Rechnungsdatum muss gesetzt sein.", nameof(informationen.rechnungsDatum));
            // Compared with the date part only, so a due date on the invoice day passes even if
            // the invoice date carries a time.
            if (informationen.faelligkeitsDatum != null && informationen.faelligkeitsDatum < informationen.rechnungsDatum.Date)
                throw new ArgumentException("Fälligkeitsdatum liegt vor dem Rechnungsdatum.", nameof(informationen.faelligkeitsDatum));
            // Either a due date or a due description must exist, which CreateXmlObject relies on
            // when it builds the payment terms.
            if (informationen.faelligkeitsDatum == null) PflichtText(informationen.faelligkeitsBeschreibung, nameof(informationen.faelligkeitsBeschreibung));

            PruefePartei(properties.rechnungssteller, nameof(properties.rechnungssteller));
            PruefePartei(properties.rechnungsempfaenger, nameof(properties.rechnungsempfaenger));
            PruefeElektronischeAdresse(properties.rechnungsstellerElektronischeAdresse, nameof(properties.rechnungsstellerElektronischeAdresse));
            PruefeElektronischeAdresse(properties.rechnungsempfaengerElektronischeAdresse, nameof(properties.rechnungsempfaengerElektronischeAdresse));
            Kontakt kontakt = Pflicht(properties.rechnungsstellerKontakt, nameof(properties.rechnungsstellerKontakt));
            PflichtText(kontakt.name, nameof(properties.rechnungsstellerKontakt) + "." + nameof(kontakt.name));
            PruefeEmail(kontakt.emailAdresse, nameof(properties.rechnungsstellerKontakt) + "." + nameof(kontakt.emailAdresse));
            // At least three digits are needed; the 15-character limit of the constructor is not
            // repeated here.
            if (PflichtText(kontakt.telefonnummer, nameof(properties.rechnungsstellerKontakt) + "." + nameof(kontakt.telefonnummer)).Count(char.IsDigit) < 3)
                throw new ArgumentException("Kontakttelefonnummer muss mindestens drei Ziffern enthalten.", nameof(kontakt.telefonnummer));

            Pflicht(properties.rechnungsstellerSteuerInformationen, nameof(properties.rechnungsstellerSteuerInformationen));
            if (properties.rechnungsstellerSteuerInformationen.Count == 0)
                throw new ArgumentException("Steuerregistrierung des Rechnungsstellers fehlt.");
            foreach (SteuerRegistrierung eintrag in properties.rechnungsstellerSteuerInformationen)
            {
                SteuerRegistrierung steuer = Pflicht(eintrag, "Steuerregistrierung");
                PflichtText(steuer.steuerNummer, nameof(steuer.steuerNummer));
                if (steuer.steuerTypCode != (int)TaxRegistrationSchemeID.FC && steuer.steuerTypCode != (int)TaxRegistrationSchemeID.VA)
                    throw new ArgumentException("Nur Steuernummer (FC) und USt-ID (VA) werden unterstützt.", nameof(steuer.steuerTypCode));
            }
            // With only FC and VA allowed, this leaves at most two registrations, one of each
            // scheme.
            if (properties.rechnungsstellerSteuerInformationen.GroupBy(s => s.steuerTypCode).Any(g => g.Count() > 1))
                throw new ArgumentException("Steuernummer und USt-ID dürfen jeweils nur einmal angegeben werden.");

            PflichtText(properties.rechnungsempfaengerReferenz, nameof(properties.rechnungsempfaengerReferenz));
            PflichtText(properties.processKontrolle, nameof(properties.processKontrolle));
            Bezahlmethode bezahlmethode = Pflicht(informationen.bezahlMethode, nameof(informationen.bezahlMethode));
            bool lastschrift = bezahlmethode.bezahlmethodeTypeCode == (int)PaymentMeansTypeCodes.SEPADirectDebit;
            if (!lastschrift && bezahlmethode.bezahlmethodeTypeCode != (int)PaymentMeansTypeCodes.SEPACreditTransfer)
                throw new ArgumentException("Nur SEPA-Überweisung und SEPA-Lastschrift werden unterstützt.", nameof(bezahlmethode.bezahlmethodeTypeCode));
            // For direct debit, the creditor id needs 18 characters without spaces and the mandate
            // reference must be non-blank and at most 35 characters long.
            if (lastschrift && PflichtText(bezahlmethode.glaeubigerIdNummer, nameof(bezahlmethode.glaeubigerIdNummer)).Replace(" ", "").Length != 18)
                throw new ArgumentException("Gläubiger-ID muss 18 Zeichen lang sein.", nameof(bezahlmethode.glaeubigerIdNummer));
            if (lastschrift && PflichtText(bezahlmethode.mandatesreferenz, nameof(bezahlmethode.mandatesreferenz)).Length > 35)
                throw new ArgumentException("Mandatsreferenz darf höchstens 35 Zeichen lang sein.", nameof(bezahlmethode.mandatesreferenz));
            // The account list is chosen by payment type, and only its first entry is checked,
            // which is the one CreateXmlObject writes.
            List<BankKonto> bankKonten = Pflicht(lastschrift ? properties.debitorBankKonten : properties.glaeubigerBankKonten, "Bankkonten");
            if (bankKonten.Count == 0) throw new ArgumentException("Bankkonto für die gewählte Zahlungsart fehlt.", "Bankkonten");
            BankKonto bankKonto = Pflicht(bankKonten[0], "Bankkonto");
            string iban = PflichtText(bankKonto.iban, nameof(bankKonto.iban)).Replace(" ", "").ToUpperInvariant();
            // Stricter than the constructor: the IBAN must be German, with 22 characters, "DE"
            // followed by ASCII digits only, and a valid check sum.
            if (iban.Length != 22 || !iban.StartsWith("DE") || !iban.Skip(2).All(char.IsAsciiDigit) || !IstGueltigeIban(iban))
                throw new ArgumentException("Eine gültige deutsche IBAN ist erforderlich.", nameof(bankKonto.iban));
        }

        /// <summary>
        /// Name, street, city and postcode must be non-blank, and the country code must be a
        /// defined CountryCodes value. For DE the postcode must be exactly five ASCII digits.
        /// </summary>
        private static void PruefePartei(Partei partei, string feld)
        {
            Pflicht(partei, feld);
            PflichtText(partei.name, feld + "." + nameof(partei.name));
            PflichtText(partei.strasse, feld + "." + nameof(partei.strasse));
            PflichtText(partei.stadt, feld + "." + nameof(partei.stadt));
            string postleitzahl = PflichtText(partei.postleitzahl, feld + "." + nameof(partei.postleitzahl));
            if (!Enum.IsDefined(typeof(CountryCodes), partei.getLaenderCode()))
                throw new ArgumentException("Ungültiger Ländercode.", feld);
            if (partei.getLaenderCode() == (int)CountryCodes.DE && (postleitzahl.Length != 5 || !postleitzahl.All(char.IsAsciiDigit)))
                throw new ArgumentException("Deutsche Postleitzahl muss fünf Ziffern enthalten.", feld + "." + nameof(partei.postleitzahl));
        }

        /// <summary>
        /// Only the e-mail scheme is accepted, and the address must also pass PruefeEmail.
        /// </summary>
        private static void PruefeElektronischeAdresse(ElektronischeAdresse adresse, string feld)
        {
            Pflicht(adresse, feld);
            if (adresse.typeCode != (int)ElectronicAddressSchemeIdentifiers.Email)
                throw new ArgumentException("Als elektronische Adresse wird derzeit nur E-Mail unterstützt.", feld);
            PruefeEmail(adresse.adresse, feld);
        }

        private static void PruefeEmail(string wert, string feld)
        {
            PflichtText(wert, feld);
            if (!System.Net.Mail.MailAddress.TryCreate(wert, out System.Net.Mail.MailAddress adresse)
                || adresse.Address != wert || !wert.Contains('@'))
                throw new ArgumentException("Ungültige E-Mail-Adresse.", feld);
        }

        /// <summary>
        /// Returns the value so checks can be written inline, as in PruefeKopfdaten. A null value
        /// throws ArgumentException with the field name as parameter name.
        /// </summary>
        private static T Pflicht<T>(T wert, string feld) where T : class
        {
            if (wert == null)
                throw new ArgumentException("Pflichtangabe fehlt.", feld);
            return wert;
        }

        /// <summary>
        /// Returns the text so callers can go on with Length, Replace or Count. Null, empty or
        /// whitespace-only text throws.
        /// </summary>
        private static string PflichtText(string wert, string feld)
        {
            if (string.IsNullOrWhiteSpace(wert))
                throw new ArgumentException("Pflichtangabe fehlt.", feld);
            return wert;
        }
    }
}
