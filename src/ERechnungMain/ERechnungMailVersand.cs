/*
 * Builds an HTML mail from ERechnungMailDaten and sends it over SMTP with SSL. Senden has
 * ErstelleMailMessage assemble the sender, the recipients and the in-memory attachments, then
 * hands the finished message to an SmtpClient. Its using blocks dispose both the message and the
 * client once sending ends.
 */
using System.IO;
using System.Net;
using System.Net.Mail;

namespace ERechnungMain
{
    public static class ERechnungMailVersand
    {
        public static void Senden(ERechnungMailDaten daten)
        {
            // Disposing the message also disposes its attachments and their streams; a port value
            // that is not an integer makes int.Parse throw before anything is sent.
            using (MailMessage nachricht = ErstelleMailMessage(daten))
            // Host and port come from ERECHNUNG_SMTP_HOST and ERECHNUNG_SMTP_PORT when they are set.
            using (SmtpClient smtpClient = new SmtpClient(Environment.GetEnvironmentVariable("ERECHNUNG_SMTP_HOST") ?? "mail.example",
                int.Parse(Environment.GetEnvironmentVariable("ERECHNUNG_SMTP_PORT") ?? "25")))
            {
                smtpClient.EnableSsl = true;
                smtpClient.Credentials = new NetworkCredential("smtp1@mail.example", "<SMTP_PASSWORD>");
                smtpClient.Send(nachricht);
            }
        }

        public static MailMessage ErstelleMailMessage(ERechnungMailDaten daten)
        {
            MailMessage nachricht = new MailMessage
            {
                From = new MailAddress(daten.Von),
                Subject = daten.Betreff,
                IsBodyHtml = true,
                Body = daten.HtmlText
            };

            // Add parses each address string, so one malformed entry throws and no message is
            // returned.
            foreach (string empfaenger in daten.An)
            {
                nachricht.To.Add(empfaenger);
            }

            foreach (string kopie in daten.Cc)
            {
                nachricht.CC.Add(kopie);
            }

            foreach (string verdeckteKopie in daten.Bcc)
            {
                nachricht.Bcc.Add(verdeckteKopie);
            }

            foreach (ERechnungMailAnhang anhang in daten.Anhaenge)
            {
                // The read-only stream stays open because the Attachment reads it when sending.
                MemoryStream anhangStream = new MemoryStream(anhang.Inhalt, false);
                nachricht.Attachments.Add(new Attachment(anhangStream, anhang.Dateiname, anhang.Medientyp));
            }

            // The caller owns the returned message and must dispose it, as Senden does.
            return nachricht;
        }
    }
}
