// Stand-in for the host's mail server: SMTP on 127.0.0.1 (SmtpServer package) with STARTTLS under a
// self-signed certificate for localhost made at start; each message is saved as an .eml file.
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace HostStandIn
{
    public sealed class Mailserver : IDisposable
    {
        private readonly SmtpServer.SmtpServer server;
        private readonly Task laeuft;

        public Mailserver(string ordner)
        {
            Ordner = Directory.CreateDirectory(ordner).FullName;
            Zertifikat = ErstelleZertifikat();
            Port = FreierPort();
            ISmtpServerOptions optionen = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).IsSecure(false).Certificate(Zertifikat))
                .Build();
            SmtpServer.ComponentModel.ServiceProvider dienste = new();
            dienste.Add(new EmlAblage(Ordner));
            server = new SmtpServer.SmtpServer(optionen, dienste);
            laeuft = server.StartAsync(CancellationToken.None);
        }

        public string Ordner { get; }
        public int Port { get; }
        public X509Certificate2 Zertifikat { get; }

        public void Dispose()
        {
            server.Shutdown();
            laeuft.Wait(TimeSpan.FromSeconds(5));
        }

        private static X509Certificate2 ErstelleZertifikat()
        {
            using RSA schluessel = RSA.Create(2048);
            CertificateRequest anfrage = new("CN=localhost", schluessel, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder namen = new();
            namen.AddDnsName("localhost");
            namen.AddIpAddress(IPAddress.Loopback);
            anfrage.CertificateExtensions.Add(namen.Build());
            using X509Certificate2 zertifikat = anfrage.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
            return X509CertificateLoader.LoadPkcs12(zertifikat.Export(X509ContentType.Pfx), null);
        }

        private static int FreierPort()
        {
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private sealed class EmlAblage(string ordner) : MessageStore
        {
            public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                string datei = Path.Combine(ordner, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.eml");
                await File.WriteAllBytesAsync(datei, buffer.ToArray(), cancellationToken);
                return SmtpResponse.Ok;
            }
        }
    }
}
