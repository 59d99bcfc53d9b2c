/*
 * Starts the program's own web host for tests on loopback, with fresh temporary POS and scale
 * registry files unless given existing ones, and exposes an HttpClient bound to its URL.
 * Construction runs Program.Initialize, then replaces the static device configs and TCP port
 * before building and starting the host. Because that state lives in static members of Program,
 * the assembly attribute below runs test classes one at a time.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace POSServer.Tests
{
    /// <summary>
    /// The program's own host, started on free 127.0.0.1 ports (HTTP and the TCP listener).
    /// </summary>
    public sealed class ServerHost : IDisposable
    {
        public string Url { get; }
        public HttpClient Http { get; }
        public IWebHost Host { get; }
        public int TcpPort { get; }
        public string DevicesFile { get; }
        public string ScalesFile { get; }

        /// <summary>
        /// devicesFile, scalesFile: the POS and scale registry files to load (a restart passes the same files again); by default new empty ones.
        /// </summary>
        public ServerHost() : this(null)
        {
        }

        internal ServerHost(string devicesFile, string scalesFile = null)
        {
            // Initialize must run first and return true; the assignments after it overwrite the
            // configs and port it set.
            Assert.True(Program.Initialize(new string[0]));
            DevicesFile = devicesFile ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"pos_devices_{Guid.NewGuid():N}.json");
            Program.POSDevicesConfig = new POSDevicesConfig(DevicesFile);
            ScalesFile = scalesFile ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"scale_devices_{Guid.NewGuid():N}.json");
            Program.ScalesDevicesConfig[CommonClasses.Devices.DeviceCategory.Scale] = new ScalesServer.Configs.ScaleDevicesConfig(ScalesFile);
            TcpPort = FreePort();
            // Set before BuildWebHost and Start; StartTests connects to TcpPort, relying on the
            // TCP listener using this value.
            Program.POSConfig.TcpSocketPort = (uint)TcpPort;
            Url = $"http://127.0.0.1:{FreePort()}";
            Host = Program.BuildWebHost(new[] { "--urls", Url });
            Host.Start();
            Http = new HttpClient { BaseAddress = new Uri(Url) };
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port. The listener is stopped at once, so
            // only the number is kept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The client is disposed before the host it talks to.
            Http.Dispose();
            Host.Dispose();
        }
    }
}
