/*
 * Checks TCP reachability by racing a connect against a timer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CommonClasses.Devices.Utils.Network
{
    public static class PortScanner
    {
        public static async Task<bool> IsPortOpenAsync(IPAddress address, int port, int timeout = 250)
        {
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(address, port);
            var timeoutTask = Task.Delay(timeout);

            var completed = await Task.WhenAny(connectTask, timeoutTask);

            // True only if the connect finishes within the timeout and left the client connected.
            // A refused connect completes first but returns false. On timeout the client is
            // disposed by the using.
            if (completed == connectTask)
                return client.Connected;

            return false;
        }

    }
}
