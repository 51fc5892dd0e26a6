// Stand-in for the mail (SMTP) server: runs SmtpMailServer until stopped.
// Usage: dotnet MailServer.dll [port] [folder]   (defaults: 2525, /tmp/compliance-mail)
using System;
using System.Threading;

namespace MailServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 2525;
            var folder = args.Length > 1 ? args[1] : "/tmp/compliance-mail";
            using var server = new SmtpMailServer(port, folder);
            server.Start();
            Console.WriteLine($"Mail stand-in listening on 127.0.0.1:{server.Port}, keeping mail in {server.Directory}");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
            stop.Wait();
        }
    }
}
