using System.Net;
using HostStandIn;
using MimeKit;

namespace ERechnungTests;

/// <summary>
/// The mail server stand-in for one test run; the library sends to it, and only its certificate is trusted.
/// </summary>
public sealed class Postfach : IDisposable
{
    private readonly Mailserver server = new(Path.Combine(Path.GetTempPath(), "erechnung-mails-" + Environment.ProcessId));

    public Postfach()
    {
        Environment.SetEnvironmentVariable("ERECHNUNG_SMTP_HOST", "localhost");
        Environment.SetEnvironmentVariable("ERECHNUNG_SMTP_PORT", server.Port.ToString());
#pragma warning disable SYSLIB0014
        ServicePointManager.ServerCertificateValidationCallback = (_, zertifikat, _, _) =>
            zertifikat != null && zertifikat.GetCertHashString() == server.Zertifikat.GetCertHashString();
#pragma warning restore SYSLIB0014
    }

    public int Anzahl => Directory.GetFiles(server.Ordner, "*.eml").Length;

    /// <summary>
    /// The mails delivered to <paramref name="an"/>, oldest first.
    /// </summary>
    public List<MimeMessage> An(string an) => Directory.GetFiles(server.Ordner, "*.eml").Order()
        .Select(datei => MimeMessage.Load(datei))
        .Where(mail => mail.To.Mailboxes.Any(m => m.Address == an)).ToList();

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(server.Ordner, true);
    }
}
