/*
 * Plain data classes that hold everything one invoice needs, from header data and parties to
 * lines, discounts, charges and tax groups, with bookkeeping keys kept apart in MetaInformationen.
 * Code fields store ZUGFeRD enum values cast to int and start at defaults such as Invoice, EUR,
 * DE, Email and VAT. RechnungsParteien carries both parties with decimal keys and builds the
 * seller's list of tax registrations.
 */
using System;
using System.Collections.Generic;
using s2industries.ZUGFeRD;

namespace ERechnungDto
{
    /// <summary>
    /// Alle Daten einer Rechnung, aus denen ERechnung den InvoiceDescriptor baut.
    /// </summary>
    public class ERechnungProperties
    {
        /// <summary>
        /// Created with the object, as are all the lists, so callers can fill them without a null
        /// check; the party, contact and address properties below start null.
        /// </summary>
        public Rechnungsinformationen rechnungsinformationen { get; set; } = new Rechnungsinformationen();
        public MetaInformationen metaInformationen { get; set; } = new MetaInformationen();
        public Partei rechnungssteller { get; set; }
        public Kontakt rechnungsstellerKontakt { get; set; }
        public ElektronischeAdresse rechnungsstellerElektronischeAdresse { get; set; }
        public List<SteuerRegistrierung> rechnungsstellerSteuerInformationen { get; set; } = new List<SteuerRegistrierung>();
        public Partei rechnungsempfaenger { get; set; }
        public ElektronischeAdresse rechnungsempfaengerElektronischeAdresse { get; set; }
        public string rechnungsempfaengerReferenz { get; set; }
        public List<BankKonto> glaeubigerBankKonten { get; set; } = new List<BankKonto>();
        public List<BankKonto> debitorBankKonten { get; set; } = new List<BankKonto>();
        public List<Rechnungsposition> listeRechnungsPositionen { get; set; } = new List<Rechnungsposition>();
        public List<DokumentNachlassAbgabe> listeRechnungsNachlaesse { get; set; } = new List<DokumentNachlassAbgabe>();
        public List<DokumentNachlassAbgabe> listeRechnungsAbgaben { get; set; } = new List<DokumentNachlassAbgabe>();
        public List<Steuer> umsatzsteuerInformationen { get; set; } = new List<Steuer>();
        public List<string> notizen { get; set; } = new List<string>();
        /// <summary>
        /// Starts as an empty string rather than null, as does the same field on each line.
        /// </summary>
        public string umsatzsteuerbefreiungsgrund { get; set; } = "";
        public string einleitungstext { get; set; }
        public string schlusstext { get; set; }
        // Geschäftsprozess (BT-23) der XRechnung.
        public string processKontrolle { get; set; } = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";

        public ERechnungProperties() { }

        /// <summary>
        /// Sets only the number; the invoice date still defaults to the day the object is created.
        /// </summary>
        public ERechnungProperties(string rechnungsNummer)
        {
            rechnungsinformationen.rechnungsNummer = rechnungsNummer;
        }
    }

    public class Rechnungsinformationen
    {
        public string rechnungsNummer { get; set; }
        /// <summary>
        /// DateTime.Today is taken when this object is created, so a template kept past midnight
        /// keeps the earlier date unless it is set again.
        /// </summary>
        public DateTime rechnungsDatum { get; set; } = DateTime.Today;
        /// <summary>
        /// Holds an InvoiceType value cast to int; the other integer codes in these classes work
        /// the same way with their own enums.
        /// </summary>
        public int rechnungsArt { get; set; } = (int)InvoiceType.Invoice;
        public int waehrung { get; set; } = (int)CurrencyCodes.EUR;
        public string rechnungsbeschreibung { get; set; }
        public Bezahlmethode bezahlMethode { get; set; }
        public string faelligkeitsBeschreibung { get; set; }
        /// <summary>
        /// Null when no due date is given; faelligkeitsBeschreibung is a separate free text.
        /// </summary>
        public DateTime? faelligkeitsDatum { get; set; }
    }

    /// <summary>
    /// Daten, die nicht in die XML gehen, sondern in das Rechnungsausgangsbuch.
    /// </summary>
    public class MetaInformationen
    {
        /// <summary>
        /// mandantenID is the only key here that cannot be null and is 0 unless set; the nullable
        /// keys below stay null where the invoice has no such link.
        /// </summary>
        public int mandantenID { get; set; }
        public int? kundenID { get; set; }
        public int? mitarbeiterID { get; set; }
        public int? empfMandantenID { get; set; }
        public int? sepaMandatsID { get; set; }
        public string username { get; set; }
        public int? rechnungslaufID { get; set; }
        public DateTime? leistungszeitraumVon { get; set; }
        public DateTime? leistungszeitraumBis { get; set; }
    }

    public class Partei
    {
        /// <summary>
        /// Private, so it changes only through setTypeCode; every new party starts at DE.
        /// </summary>
        private int laenderCode = (int)CountryCodes.DE;

        public string name { get; set; }
        public string postleitzahl { get; set; }
        public string stadt { get; set; }
        public string strasse { get; set; }
        public string extraAdresszeile { get; set; }

        /// <summary>
        /// Writes the country code that getLaenderCode returns; the value is not checked against
        /// CountryCodes.
        /// </summary>
        public void setTypeCode(int laenderCode)
        {
            this.laenderCode = laenderCode;
        }

        public int getLaenderCode()
        {
            return laenderCode;
        }
    }

    public class Kontakt
    {
        public string name { get; set; }
        public string oragnisationsAbteilung { get; set; }
        public string emailAdresse { get; set; }
        public string telefonnummer { get; set; }
    }

    public class ElektronischeAdresse
    {
        public string adresse { get; set; }
        /// <summary>
        /// Defaults to the e-mail scheme, so an address set without a type is marked as an e-mail
        /// address.
        /// </summary>
        public int typeCode { get; set; } = (int)ElectronicAddressSchemeIdentifiers.Email;
    }

    public class SteuerRegistrierung
    {
        public string steuerNummer { get; set; }
        /// <summary>
        /// A TaxRegistrationSchemeID value as int; GetSteuerRegistrierungenRechnungssteller below
        /// sets VA for the VAT ID.
        /// </summary>
        public int steuerTypCode { get; set; }
    }

    public class Bezahlmethode
    {
        public int bezahlmethodeTypeCode { get; set; }
        public string bezahlmethodeText { get; set; }
        public string glaeubigerIdNummer { get; set; }
        public string mandatesreferenz { get; set; }
    }

    public class BankKonto
    {
        public string iban { get; set; }
        public string bic { get; set; }
        public string bankName { get; set; }
    }

    public class Rechnungsposition
    {
        public int positionsId { get; set; }
        public string name { get; set; }
        public string beschreibung { get; set; }
        public decimal nettoEinheitsPreis { get; set; }
        public decimal inRechnungGestelleMenge { get; set; }
        public int einheitsCode { get; set; }
        public int steuerTypCode { get; set; } = (int)TaxTypes.VAT;
        public int steuerKategorieCode { get; set; }
        public decimal umsatzsteuerSatz { get; set; }
        public string umsatzsteuerbefreiungsgrund { get; set; } = "";
        public DateTime? abrechnungszeitraumStart { get; set; }
        public DateTime? abrechnungszeitraumEnde { get; set; }
        /// <summary>
        /// A percentage, so 10 means 10 %. Rechnungsbetraege.PositionsNetto takes the same three
        /// inputs: for quantity 3, unit price 19.99 and 10, it rounds 59.97, takes 10 % as 5.997,
        /// rounds that to 6.00 and returns 53.97.
        /// </summary>
        public decimal nachlassProzent { get; set; }
        public string nachlassBegruendung { get; set; } = "";
        // Netto der Zeile, erst nach einer Berechnung gesetzt.
        public decimal? rechnungspositionsTotale { get; set; }

        public Rechnungsposition() { }

        /// <summary>
        /// Leaves einheitsCode, the tax category code and the VAT rate at 0 and the billing period
        /// null; callers must set them afterwards.
        /// </summary>
        public Rechnungsposition(int positionsId, string name, decimal nettoEinheitsPreis, decimal inRechnungGestelleMenge, decimal nachlassProzent, string nachlassBegruendung)
        {
            this.positionsId = positionsId;
            this.name = name;
            this.nettoEinheitsPreis = nettoEinheitsPreis;
            this.inRechnungGestelleMenge = inRechnungGestelleMenge;
            this.nachlassProzent = nachlassProzent;
            this.nachlassBegruendung = nachlassBegruendung;
        }
    }

    /// <summary>
    /// Eine Steuergruppe (Kategorie und Satz) oder die Steuer eines Nachlasses bzw. einer Abgabe.
    /// </summary>
    public class Steuer
    {
        public decimal prozentsatz { get; set; }
        public decimal basisMenge { get; set; }
        public decimal betrag { get; set; }
        public int steuerTypCode { get; set; } = (int)TaxTypes.VAT;
        public int steuerKategorieCode { get; set; }
        public string steuerAusnahmeGrund { get; set; } = "";

        /// <summary>
        /// The rate is the only value this constructor takes; base, amount and category code start
        /// at 0, and the exemption reason starts as an empty string.
        /// </summary>
        public Steuer(decimal prozentsatz)
        {
            this.prozentsatz = prozentsatz;
        }
    }

    /// <summary>
    /// Nachlass oder Abgabe auf Dokumentebene; betrag wird bei der Berechnung gesetzt.
    /// </summary>
    public class DokumentNachlassAbgabe
    {
        public decimal grundBetrag { get; set; }
        public decimal prozentsatz { get; set; }
        public Steuer steuer { get; set; }
        public string begruendung { get; set; }
        public decimal betrag { get; set; }

        /// <summary>
        /// The constructor leaves betrag at 0, so it holds no amount until it is set.
        /// </summary>
        public DokumentNachlassAbgabe(decimal grundBetrag, decimal prozentsatz, Steuer steuer, string begruendung)
        {
            this.grundBetrag = grundBetrag;
            this.prozentsatz = prozentsatz;
            this.steuer = steuer;
            this.begruendung = begruendung;
        }
    }

    /// <summary>
    /// Rechnungssteller und -empfänger, wie RechnungsParteinFunktionen sie aus der Datenbank liest.
    /// </summary>
    public class RechnungsParteien
    {
        /// <summary>
        /// The keys are decimal here but int or int? in MetaInformationen, so copying them needs an
        /// explicit cast, which drops any fraction and throws OverflowException on values outside
        /// the int range.
        /// </summary>
        public decimal mandantenID { get; set; }
        public decimal? kundenID { get; set; }
        public decimal? mitarbeiterID { get; set; }
        public decimal? empfMandantenID { get; set; }
        public decimal? sepaMandatsID { get; set; }
        public string lastschriftFehler { get; set; }
        public Partei rechnungssteller { get; set; } = new Partei();
        public Kontakt kontaktRechnungssteller { get; set; } = new Kontakt();
        public ElektronischeAdresse eAdresseRechnungssteller { get; set; } = new ElektronischeAdresse();
        /// <summary>
        /// Unlike the other objects here it starts null, and the method below then leaves it out.
        /// </summary>
        public SteuerRegistrierung steuerRegistrierungRechnungssteller { get; set; }
        public string umsatzsteuerIdRechnungssteller { get; set; }
        public Partei rechnungsempfaenger { get; set; } = new Partei();
        public ElektronischeAdresse eAdresseRechnungsempfaenger { get; set; } = new ElektronischeAdresse();
        public Bezahlmethode bezahlmethode { get; set; } = new Bezahlmethode();

        /// <summary>
        /// Die Steuernummer und, wenn vorhanden, die USt-ID (VA) des Rechnungsstellers.
        /// </summary>
        public List<SteuerRegistrierung> GetSteuerRegistrierungenRechnungssteller()
        {
            // Builds a new list on each call: the tax number first, if set, then the VAT ID as a
            // VA registration, if it holds more than white space. With both set the list has two
            // entries; with neither it is empty, never null.
            List<SteuerRegistrierung> liste = new List<SteuerRegistrierung>();
            if (steuerRegistrierungRechnungssteller != null)
                liste.Add(steuerRegistrierungRechnungssteller);
            if (!string.IsNullOrWhiteSpace(umsatzsteuerIdRechnungssteller))
                liste.Add(new SteuerRegistrierung() { steuerNummer = umsatzsteuerIdRechnungssteller, steuerTypCode = (int)TaxRegistrationSchemeID.VA });
            return liste;
        }
    }
}
