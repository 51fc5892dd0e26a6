// Stand-in for the mail (SMTP) server the program sends its mail to: a small SMTP listener on
// 127.0.0.1 that accepts every message and keeps it as an .eml file in a folder, where a try or a
// test reads it back. It delivers nothing onwards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MailServer
{
    /// <summary>
    /// Listens for SMTP on 127.0.0.1 and writes each message it receives to
    /// <see cref="Directory"/> as "yyyyMMddTHHmmssfff-n.eml" (envelope in X-Envelope-* headers, then
    /// the message as sent).
    /// </summary>
    public sealed class SmtpMailServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private int _count;

        public SmtpMailServer(int port, string directory)
        {
            Directory = directory;
            System.IO.Directory.CreateDirectory(directory);
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public string Directory { get; }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            _ = AcceptLoopAsync();
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
        }

        private async Task AcceptLoopAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_stop.Token);
                }
                catch (Exception) when (_stop.IsCancellationRequested)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }

                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true })
            {
                string from = null;
                var to = new List<string>();
                await writer.WriteLineAsync("220 127.0.0.1 mail stand-in ready");
                try
                {
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        var command = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                        switch (command)
                        {
                            case "EHLO":
                                await writer.WriteLineAsync("250-127.0.0.1");
                                await writer.WriteLineAsync("250 8BITMIME");
                                break;
                            case "HELO":
                                await writer.WriteLineAsync("250 127.0.0.1");
                                break;
                            case "MAIL":
                                from = Address(line);
                                to.Clear();
                                await writer.WriteLineAsync("250 OK");
                                break;
                            case "RCPT":
                                to.Add(Address(line));
                                await writer.WriteLineAsync("250 OK");
                                break;
                            // DATA is accepted even before MAIL or RCPT, and the envelope is then
                            // empty. An SMTP server would answer 503 for that bad sequence of
                            // commands.
                            case "DATA":
                                await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                                var message = new StringBuilder();
                                while ((line = await reader.ReadLineAsync()) != null && line != ".")
                                {
                                    // Dot-stuffing: a leading ".." stands for ".".
                                    message.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                                }

                                Keep(from, to, message.ToString());
                                await writer.WriteLineAsync("250 OK: message kept");
                                break;
                            case "RSET":
                                from = null;
                                to.Clear();
                                await writer.WriteLineAsync("250 OK");
                                break;
                            case "NOOP":
                                await writer.WriteLineAsync("250 OK");
                                break;
                            case "QUIT":
                                await writer.WriteLineAsync("221 Bye");
                                return;
                            default:
                                await writer.WriteLineAsync("502 Command not implemented");
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static string Address(string line)
        {
            var start = line.IndexOf('<');
            var end = line.IndexOf('>', start + 1);
            return start >= 0 && end > start ? line.Substring(start + 1, end - start - 1) : line.Substring(line.IndexOf(':') + 1).Trim();
        }

        private void Keep(string from, List<string> to, string message)
        {
            var n = Interlocked.Increment(ref _count);
            var path = Path.Combine(Directory, $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{n}.eml");
            var content = $"X-Envelope-From: {from}\r\nX-Envelope-To: {string.Join(", ", to)}\r\n{message}";
            File.WriteAllText(path + ".tmp", content, new UTF8Encoding(false));
            File.Move(path + ".tmp", path);
        }
    }
}
