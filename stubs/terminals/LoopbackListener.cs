// Listens on 127.0.0.1 for the network stand-ins (TCP or HTTP) and serves each client or request on a task of its own.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Stubs.Terminals
{
    public sealed class LoopbackListener : IDisposable
    {
        private readonly TcpListener _tcp;
        private readonly HttpListener _http;

        public int Port { get; }

        /// <summary>
        /// TCP on port (0 takes a free one); serve gets the stream of each client, closed when it returns.
        /// </summary>
        public LoopbackListener(int port, Action<Stream> serve)
        {
            _tcp = new TcpListener(IPAddress.Loopback, port);
            _tcp.Start();
            Port = ((IPEndPoint)_tcp.LocalEndpoint).Port;
            Loop(() => _tcp.AcceptTcpClientAsync(), client => { using (client) serve(client.GetStream()); });
        }

        /// <summary>
        /// HTTP on http://127.0.0.1:port/ (0 takes a free one); serve answers each request.
        /// </summary>
        public LoopbackListener(int port, Action<HttpListenerContext> serve)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _http = new HttpListener();
            _http.Prefixes.Add($"http://127.0.0.1:{port}/");
            _http.Start();
            Loop(_http.GetContextAsync, serve);
        }

        private static void Loop<T>(Func<Task<T>> accept, Action<T> serve) => Task.Run(async () =>
        {
            while (true)
            {
                T next;
                try { next = await accept(); }
                catch (Exception) { return; }
                _ = Task.Run(() => serve(next));
            }
        });

        public void Dispose()
        {
            _tcp?.Stop();
            _http?.Close();
        }
    }
}
