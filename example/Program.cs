// The host program's part, in short: a contract of the sample data becomes an invoice, which is
// stored as ZUGFeRD PDF and mailed to the customer, to accounting (SEPA, DATEV) and to its creator.
using System.Net;
using ERechnungDto;
using ERechnungMain;
using HostStandIn;
using s2industries.ZUGFeRD;

const int mandant = 711, vertrag = 501, benutzer = 5, ersteller = 31;

using SqlServerVerbindung conn = new();
conn.Open();
using Mailserver mailserver = new(Path.Combine(Path.GetTempPath(), "erechnung-beispiel-mails"));
// The SMTP host and port point at the local Mailserver started above and are set in the process
// environment before any of the three sends below.
Environment.SetEnvironmentVariable("ERECHNUNG_SMTP_HOST", "localhost");
Environment.SetEnvironmentVariable("ERECHNUNG_SMTP_PORT", mailserver.Port.ToString());
// Accepts a server certificate only when its hash equals that of the Mailserver's certificate, and
// refuses a missing or different one; the callback is global to ServicePointManager.
ServicePointManager.ServerCertificateValidationCallback = (_, zertifikat, _, _) =>
    zertifikat != null && zertifikat.GetCertHashString() == mailserver.Zertifikat.GetCertHashString();

ERechnungProperties vorlage = ERechnung.GetRechnungAlsVorlageVonVertrag(conn, vertrag, mandant, benutzer);
// Throws ArgumentOutOfRangeException when the template holds no positions; only the first position
// gets C62.
vorlage.listeRechnungsPositionen[0].einheitsCode = (int)QuantityCodes.C62;
vorlage.rechnungsinformationen.rechnungsDatum = DateTime.Today;
vorlage.rechnungsinformationen.rechnungsNummer = ERechnung.CreateRechnungsnummer(conn, DateTime.Today, mandant);

ERechnung rechnung = new(vorlage);
rechnung.SaveZugferdToDatabase(conn, Path.Combine(AppContext.BaseDirectory, "ERechnung", "pdfVorlagen"));
string nummer = rechnung.getRechnungsnummer();
Console.WriteLine($"Rechnung {nummer}: netto {rechnung.GetGesamtNetto():0.00} EUR, brutto {rechnung.GetGesamtBrutto():0.00} EUR");

Versende("an den Kunden", () => ERechnung.SendeMailMitGespeicherterRechnung(conn, nummer, vorlage.rechnungsempfaengerElektronischeAdresse.adresse));
Versende("an die Buchhaltung", () => ERechnungExport.SendeBuchhaltungsMail(conn, nummer, "buchhaltung@makler.example"));
Versende("an den Ersteller", () => ERechnung.SendeErstellerMail(conn, nummer, ersteller, true));

// A send is shown by the files it leaves in the Mailserver's folder. Names present before the call
// are removed from those after it, so each mail file is printed once, and a send that writes no
// file prints nothing.
void Versende(string an, Action senden)
{
    string[] vorher = Directory.GetFiles(mailserver.Ordner);
    senden();
    foreach (string datei in Directory.GetFiles(mailserver.Ordner).Except(vorher))
        Console.WriteLine($"Mail {an}: {datei}");
}
