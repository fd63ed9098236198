// Starts the stand-ins for the outside servers on this machine:
//   dotnet run --project stubs/StandInServers -- --mail-port 2525 --http-port 5081 --mail-dir data/mail --cert-dir data/cert
namespace StandInServers;

internal static class Launcher
{
    private static async Task Main(string[] args)
    {
        int mailPort = 2525, httpPort = 5081;
        string mailDir = Path.Combine("data", "mail"), certDir = Path.Combine("data", "cert");
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--mail-port": mailPort = int.Parse(args[i + 1]); break;
                case "--http-port": httpPort = int.Parse(args[i + 1]); break;
                case "--mail-dir": mailDir = args[i + 1]; break;
                case "--cert-dir": certDir = args[i + 1]; break;
            }
        }

        var mail = new MailStandIn(mailPort, mailDir, MailStandIn.LoadCertificate(certDir));
        mail.Start();
        Console.WriteLine($"Mail stand-in on 127.0.0.1:{mailPort}, messages in {Path.GetFullPath(mailDir)}");
        Console.WriteLine($"Licence, authorization and AI stand-ins on http://127.0.0.1:{httpPort}");
        await HttpStandIns.Build(httpPort).RunAsync();
        mail.Stop();
    }
}
