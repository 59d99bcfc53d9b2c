// Starts the terminal stand-ins named on the command line, e.g. `privatjson:2000`, and keeps them
// running until the process is stopped.
using System;
using System.Collections.Generic;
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
                int port = parts.Length > 1 ? int.Parse(parts[1]) : 0;
                switch (parts[0].ToLowerInvariant())
                {
                    case "privatjson":
                        var terminal = new PrivatJsonTerminal(port);
                        running.Add(terminal);
                        Console.WriteLine($"PrivatJSON terminal stand-in on 127.0.0.1:{terminal.Port}");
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
