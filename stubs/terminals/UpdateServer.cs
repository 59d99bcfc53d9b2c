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
using System.Text;

namespace Stubs.Terminals
{
    public class UpdateServer : IDisposable
    {
        private readonly LoopbackListener _listener;
        private readonly HashSet<string> _drivers;

        public int Port => _listener.Port;
        public string Folder { get; }
        public string InstalledLog => Path.Combine(Folder, "installed.txt");

        public UpdateServer(int port, string folder, params string[] drivers)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            _drivers = new HashSet<string>(drivers.Select(d => d.ToUpperInvariant()));
            _listener = new LoopbackListener(port, Serve);
        }

        private void Serve(HttpListenerContext context)
        {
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

        public void Dispose() => _listener.Dispose();
    }
}
