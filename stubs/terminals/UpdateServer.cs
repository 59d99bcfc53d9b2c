// Stand-in for the driver update server that `--loaddriver` downloads terminal drivers from
// (Routes / RouteDrivers: GET update-service/api/v1/driver/{vendorId}/{deviceId}?platform=...).
// It holds the drivers of the VID/PID pairs it was given; each download is an installer script made
// for that request, which records "{vendorId}/{deviceId} {platform}" in installed.txt of its folder
// when it runs. Unknown devices get 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs.Terminals
{
    public class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _drivers;

        public int Port { get; }
        public string Folder { get; }
        public string InstalledLog => Path.Combine(Folder, "installed.txt");

        public UpdateServer(int port, string folder, params string[] drivers)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            Folder = folder;
            Directory.CreateDirectory(folder);
            _drivers = new HashSet<string>(drivers.Select(d => d.ToUpperInvariant()));
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                // update-service / api / v1 / driver / {vendorId} / {deviceId}
                if (path.Length == 6 && path[3] == "driver" && _drivers.Contains($"{path[4]}/{path[5]}".ToUpperInvariant()))
                {
                    string platform = context.Request.QueryString["platform"] ?? "";
                    string script = $"#!/bin/sh\necho '{path[4]}/{path[5]} {platform}' >> '{InstalledLog}'\n";
                    byte[] body = Encoding.UTF8.GetBytes(script);
                    context.Response.AddHeader("Content-Disposition", $"attachment; filename=driver_{path[4]}_{path[5]}.sh");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
