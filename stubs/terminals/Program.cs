// Starts the terminal stand-ins named on the command line, e.g. `privatjson:2000 ssijson:3000 kkm:4000
// kkm-dialin:5050 smartone:8888 privatjson-serial cas-ap:101 mtte:102`, and keeps them running until the
// process is stopped. A port of 0 (or none) takes a free one; kkm-dialin takes [host:]port of the server's
// TCP listener (TcpSocketPort in src/server.json; host 127.0.0.1 when left out); the scales take the COM
// number they link in the working directory, where the server must run; update:port:VID/PID,... is the
// driver update server (UpdateServer in src/server.json points the program at it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Stubs.Terminals
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var running = new List<IDisposable>();
            foreach (string arg in args.Length > 0 ? args : new[] { "privatjson:2000" })
            {
                string[] parts = arg.Split(':');
                int port = parts.Length == 2 ? int.Parse(parts[1]) : 0;
                switch (parts[0].ToLowerInvariant())
                {
                    case "privatjson":
                        var terminal = new PrivatJsonTerminal(port);
                        running.Add(terminal);
                        Console.WriteLine($"PrivatJSON terminal stand-in on 127.0.0.1:{terminal.Port}");
                        break;
                    case "privatjson-serial":
                        var serial = new PrivatJsonSerialTerminal();
                        running.Add(serial);
                        Console.WriteLine($"PrivatJSON terminal stand-in on serial port {serial.SlavePath}");
                        break;
                    case "ssijson":
                        var ssi = new SsiJsonTerminal(port);
                        running.Add(ssi);
                        Console.WriteLine($"SSI JSON terminal stand-in on 127.0.0.1:{ssi.Port}");
                        break;
                    case "kkm":
                        var kkm = new KkmTerminal().Listen(port);
                        running.Add(kkm);
                        Console.WriteLine($"KKM 2.0 terminal stand-in on 127.0.0.1:{kkm.Port}");
                        break;
                    case "kkm-dialin":
                        string host = parts.Length > 2 ? parts[1] : "127.0.0.1";
                        int serverPort = int.Parse(parts.Length > 2 ? parts[2] : parts.Length > 1 ? parts[1] : "5050");
                        running.Add(new KkmTerminal().DialIn(host, serverPort));
                        Console.WriteLine($"KKM 2.0 terminal stand-in dialling in to {host}:{serverPort}");
                        break;
                    case "smartone":
                        var smartOne = new SmartOneTerminal(port);
                        running.Add(smartOne);
                        Console.WriteLine($"SmartOne terminal stand-in on http://127.0.0.1:{smartOne.Port}/");
                        break;
                    case "update":
                        // update:port:VID/PID,VID/PID
                        var update = new UpdateServer(int.Parse(parts[1]), Path.Combine(Path.GetTempPath(), "posserver-update"), parts.Length > 2 ? parts[2].Split(',') : Array.Empty<string>());
                        running.Add(update);
                        Console.WriteLine($"Driver update server stand-in on http://127.0.0.1:{update.Port}/ (installs logged in {update.InstalledLog})");
                        break;
                    case "cas-ap":
                    case "mtte":
                        SerialScale scale = parts[0].ToLowerInvariant() == "cas-ap" ? new CasApScale((uint)port) : new MettlerToledoTigerEScale((uint)port);
                        scale.Weight = 1234;
                        scale.Price = 2550;
                        running.Add(scale);
                        Console.WriteLine($"{parts[0]} scale stand-in on {scale.PortLink} (port {scale.Port}), 1.234 kg at 25.50");
                        break;
                    default:
                        Console.Error.WriteLine($"Unknown stand-in '{parts[0]}'");
                        return;
                }
            }
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            running.ForEach(r => r.Dispose());
        }
    }
}
