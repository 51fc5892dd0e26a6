/*
 * Writes the subclass's records to a new temporary JSON file, finds a free loopback port and
 * starts the ExternalServices web app built from that file and address, which tests reach through
 * Address. InitializeAsync must run before Address is read or DisposeAsync is called, because the
 * app and file path are only set there. DisposeAsync stops and disposes the app, then deletes the
 * records file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The stand-in servers (stubs/ExternalServices) on a free loopback port, answering from the
    /// records the subclass gives.
    /// </summary>
    public abstract class ExternalStandIn : IAsyncLifetime
    {
        private readonly string _name;
        private readonly string _records;
        private WebApplication _app;
        private string _dataFile;

        protected ExternalStandIn(string name, string records)
        {
            _name = name;
            _records = records;
        }

        public string Address { get; private set; }

        public async Task InitializeAsync()
        {
            _dataFile = Path.Combine(Path.GetTempPath(), _name + "-records-" + Guid.NewGuid().ToString("N") + ".json");
            await File.WriteAllTextAsync(_dataFile, _records);
            // Binding to port 0 makes the operating system pick a free port; the listener is
            // stopped right away so the app can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Address = "http://127.0.0.1:" + port;
            _app = ExternalServices.Program.Build(_dataFile, Address);
            await _app.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            File.Delete(_dataFile);
        }
    }
}
