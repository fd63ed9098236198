// Stand-in for the mail server on this machine (not a real mail service): accepts SMTP with
// STARTTLS and any credentials, and keeps every message it receives as an .eml file in a folder,
// where a person or a test can read it. The SMTP protocol itself is the SmtpServer package's.
using System.Buffers;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace StandInServers;

public sealed class MailStandIn
{
    private readonly SmtpServer.SmtpServer _server;
    private readonly CancellationTokenSource _stop = new();

    public string Folder { get; }
    public int Port { get; }

    public MailStandIn(int port, string folder, X509Certificate2 certificate)
    {
        Port = port;
        Folder = folder;
        Directory.CreateDirectory(folder);
        var options = new SmtpServerOptionsBuilder()
            .ServerName("127.0.0.1")
            .Endpoint(e => e.Endpoint(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, port))
                .Certificate(certificate)
                .AllowUnsecureAuthentication(false))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new Store(folder));
        services.Add(new AnyUser());
        _server = new SmtpServer.SmtpServer(options, services);
    }

    public void Start() => _ = _server.StartAsync(_stop.Token);

    public void Stop() => _stop.Cancel();

    /// <summary>The certificate kept in PEM files (made by trust-cert.sh).</summary>
    public static X509Certificate2 LoadCertificate(string folder) =>
        X509Certificate2.CreateFromPemFile(Path.Combine(folder, "smtp-standin.crt"), Path.Combine(folder, "smtp-standin.key"));

    private sealed class Store(string folder) : MessageStore
    {
        private static int _count;

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Interlocked.Increment(ref _count):D5}.eml";
            // Written beside, then renamed, so that a reader never sees a half-written message.
            var path = Path.Combine(folder, name);
            await File.WriteAllBytesAsync(path + ".part", buffer.ToArray(), cancellationToken);
            File.Move(path + ".part", path);
            return SmtpResponse.Ok;
        }
    }

    private sealed class AnyUser : UserAuthenticator
    {
        public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password,
            CancellationToken cancellationToken) => Task.FromResult(true);
    }
}
