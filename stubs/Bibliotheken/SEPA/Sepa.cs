// Stand-in for the SEPA writer library (none is served here): writes SEPA credit transfers as
// pain.001.001.03 and direct debits as pain.008.001.02 XML.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SEPA.Transaktion.Lastschrift;
using SEPA.Transaktion.Ueberweisung;

namespace SEPA
{
    public abstract record Bankverbindung(string Name, string BIC, string IBAN)
    {
        /// <summary>
        /// A BIC has 8 or 11 characters: bank code, country code, location and an optional branch.
        /// </summary>
        public static bool ValBIC(string bic) => bic != null && Regex.IsMatch(bic, "^[A-Z]{6}[A-Z0-9]{2}([A-Z0-9]{3})?$");
    }

    public sealed record BankverbindungAbsender(string Name, string BIC, string IBAN) : Bankverbindung(Name, BIC, IBAN);

    public static class Sepa
    {
        public enum LastschriftTyp { Folgelastschrift }

        public static byte[] Create(string auftraggeber, Dictionary<Bankverbindung, List<Ueberweisung>> ueberweisungen)
        {
            XNamespace ns = "urn:iso:std:iso:20022:tech:xsd:pain.001.001.03";
            List<Ueberweisung> alle = ueberweisungen.Values.SelectMany(l => l).ToList();
            return Dokument(ns, "CstmrCdtTrfInitn", auftraggeber, alle.Count, alle.Sum(u => u.Betrag),
                ueberweisungen.SelectMany(konto => konto.Value.GroupBy(u => u.Ausfuehrung.Date).Select(gruppe =>
                    new XElement(ns + "PmtInf",
                        Zahlungsblock(ns, "TRF", gruppe.Count(), gruppe.Sum(u => u.Betrag), null),
                        new XElement(ns + "ReqdExctnDt", Datum(gruppe.Key)),
                        Partei(ns, "Dbtr", konto.Key.Name, konto.Key.IBAN, konto.Key.BIC),
                        new XElement(ns + "ChrgBr", "SLEV"),
                        gruppe.Select(u => new XElement(ns + "CdtTrfTxInf",
                            new XElement(ns + "PmtId", new XElement(ns + "EndToEndId", "NOTPROVIDED")),
                            new XElement(ns + "Amt", Betrag(ns, u.Betrag)),
                            Partei(ns, "Cdtr", u.Name, u.IBAN, null),
                            new XElement(ns + "RmtInf", new XElement(ns + "Ustrd", u.Verwendungszweck))))))));
        }

        public static byte[] Create(string auftraggeber, Dictionary<Bankverbindung, List<Lastschrift>> lastschriften, LastschriftTyp typ)
        {
            XNamespace ns = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";
            List<Lastschrift> alle = lastschriften.Values.SelectMany(l => l).ToList();
            return Dokument(ns, "CstmrDrctDbtInitn", auftraggeber, alle.Count, alle.Sum(l => l.Betrag),
                lastschriften.SelectMany(konto => konto.Value.GroupBy(l => l.Faelligkeit.Date).Select(gruppe =>
                    new XElement(ns + "PmtInf",
                        Zahlungsblock(ns, "DD", gruppe.Count(), gruppe.Sum(l => l.Betrag), "RCUR"),
                        new XElement(ns + "ReqdColltnDt", Datum(gruppe.Key)),
                        Partei(ns, "Cdtr", konto.Key.Name, konto.Key.IBAN, konto.Key.BIC),
                        new XElement(ns + "ChrgBr", "SLEV"),
                        gruppe.Select(l => new XElement(ns + "DrctDbtTxInf",
                            new XElement(ns + "PmtId", new XElement(ns + "EndToEndId", "NOTPROVIDED")),
                            Betrag(ns, l.Betrag),
                            new XElement(ns + "DrctDbtTx",
                                new XElement(ns + "MndtRltdInf", new XElement(ns + "MndtId", l.Mandatsreferenz), new XElement(ns + "DtOfSgntr", Datum(l.Mandatsdatum))),
                                new XElement(ns + "CdtrSchmeId", new XElement(ns + "Id", new XElement(ns + "PrvtId", new XElement(ns + "Othr",
                                    new XElement(ns + "Id", l.GlaeubigerID), new XElement(ns + "SchmeNm", new XElement(ns + "Prtry", "SEPA"))))))),
                            new XElement(ns + "DbtrAgt", new XElement(ns + "FinInstnId", new XElement(ns + "Othr", new XElement(ns + "Id", "NOTPROVIDED")))),
                            Partei(ns, "Dbtr", l.Name, l.IBAN, null),
                            new XElement(ns + "RmtInf", new XElement(ns + "Ustrd", l.Verwendungszweck))))))));
        }

        private static byte[] Dokument(XNamespace ns, string art, string auftraggeber, int anzahl, decimal summe, IEnumerable<XElement> zahlungen)
        {
            XDocument dokument = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(ns + "Document",
                new XElement(ns + art,
                    new XElement(ns + "GrpHdr",
                        new XElement(ns + "MsgId", "MSG" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)),
                        new XElement(ns + "CreDtTm", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
                        new XElement(ns + "NbOfTxs", anzahl),
                        new XElement(ns + "CtrlSum", Summe(summe)),
                        new XElement(ns + "InitgPty", new XElement(ns + "Nm", auftraggeber))),
                    zahlungen)));
            using MemoryStream stream = new MemoryStream();
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                dokument.Save(writer);
            return stream.ToArray();
        }

        private static IEnumerable<XElement> Zahlungsblock(XNamespace ns, string methode, int anzahl, decimal summe, string sequenz)
        {
            yield return new XElement(ns + "PmtInfId", "PMT" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture));
            yield return new XElement(ns + "PmtMtd", methode);
            yield return new XElement(ns + "NbOfTxs", anzahl);
            yield return new XElement(ns + "CtrlSum", Summe(summe));
            yield return new XElement(ns + "PmtTpInf", new XElement(ns + "SvcLvl", new XElement(ns + "Cd", "SEPA")),
                sequenz == null ? null : new XElement(ns + "LclInstrm", new XElement(ns + "Cd", "CORE")),
                sequenz == null ? null : new XElement(ns + "SeqTp", sequenz));
        }

        private static IEnumerable<XElement> Partei(XNamespace ns, string rolle, string name, string iban, string bic)
        {
            yield return new XElement(ns + rolle, new XElement(ns + "Nm", name));
            yield return new XElement(ns + rolle + "Acct", new XElement(ns + "Id", new XElement(ns + "IBAN", iban)));
            if (bic != null)
                yield return new XElement(ns + rolle + "Agt", new XElement(ns + "FinInstnId", new XElement(ns + "BIC", bic)));
        }

        private static XElement Betrag(XNamespace ns, decimal betrag) => new XElement(ns + "InstdAmt", new XAttribute("Ccy", "EUR"), Summe(betrag));
        private static string Summe(decimal betrag) => betrag.ToString("0.00", CultureInfo.InvariantCulture);
        private static string Datum(DateTime datum) => datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}

namespace SEPA.Transaktion.Ueberweisung
{
    public sealed record Ueberweisung(string IBAN, string Name, decimal Betrag, DateTime Ausfuehrung, string Verwendungszweck);
}

namespace SEPA.Transaktion.Lastschrift
{
    public sealed record Lastschrift(string IBAN, string Name, DateTime Faelligkeit, decimal Betrag, string Verwendungszweck,
        string Mandatsreferenz, DateTime Mandatsdatum, string GlaeubigerID);
}
