/*
 * Accepts TCP connections and keeps Program.socketDeviceClients in step with them. Each accepted
 * socket is added as a KKM 2.0 device. A background loop started with the listener checks every
 * half second for peers that have closed and removes and disposes them. The accept loop and the
 * watcher share the client list, and the watcher reads it under its objDevice lock.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace POSServer.Servers.TcpServer
{
    /// <summary>
    /// Listens for payment terminals that dial in (KKM 2.0) and records each one in Clients until it goes.
    /// The stream is left to the driver that serves the terminal.
    /// </summary>
    internal class TcpServer
    {
        private readonly string _host;
        private readonly int _port;
        private TcpListener _listener;

        /// <summary>
        /// The same list the rest of the program reads, so a terminal is visible to other code as
        /// soon as it is added.
        /// </summary>
        public SocketDeviceClients Clients => Program.socketDeviceClients;

        public TcpServer(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public async Task StartAsync()
        {
            try
            {
                // A host that IPAddress.Parse rejects, or a port already in use, throws here; the
                // catch logs it as fatal and StartAsync returns without listening.
                _listener = new TcpListener(IPAddress.Parse(_host), _port);
                _listener.Start();
                Log.Information($"TCP server listens on {_listener.LocalEndpoint}");
                // The watcher is not awaited, so it runs alongside the accept loop.
                _ = Task.Run(WatchClients);
                while (true)
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync();
                    var remote = (IPEndPoint)client.Client.RemoteEndPoint;
                    Clients.Add(new SocketDeviceClients.SocketDevice
                    {
                        ProtocolType = CommonClasses.ProtocolType.KKM_2_0,
                        IP = remote.Address.MapToIPv4().ToString(),
                        Port = remote.Port,
                        Client = client
                    });
                    Log.Information($"TCP client connected {remote}");
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, $"TCP server {_host}:{_port}");
            }
        }

        /// <summary>
        /// Drops the terminals whose peer has closed the connection.
        /// </summary>
        private async Task WatchClients()
        {
            while (true)
            {
                await Task.Delay(500);
                SocketDeviceClients.SocketDevice[] gone;
                // Dead clients are collected under the lock and then removed and disposed after it
                // is released.
                lock (Clients.objDevice)
                {
                    gone = Clients.SocketDevices.Where(d => !IsAlive(d.Client)).ToArray();
                }
                foreach (var device in gone)
                {
                    Clients.Remove(device);
                    device.Client.Dispose();
                    Log.Information($"TCP client disconnected {device.IP}:{device.Port}");
                }
            }
        }

        private static bool IsAlive(TcpClient client)
        {
            try
            {
                // A socket that polls readable with no bytes available has had its peer close the
                // connection; readable with data still counts as alive.
                return !(client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0);
            }
            catch (Exception)
            {
                // Any exception, such as from a disposed socket, makes the client count as gone.
                return false;
            }
        }
    }
}
