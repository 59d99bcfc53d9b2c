/*
 * Probes one host: it returns null if a ping fails, otherwise the host's open ports and, when
 * asked, its MAC.
 */
using CommonClasses.Devices.Search.Network;
using CommonClasses.Devices.Utils.Network.Models;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CommonClasses.Devices.Utils.Network
{
    public static class NetworkUtils
    {
        public static async Task<NetworkDeviceInfo?> TryResolveDevice(IPAddress address, int[] ports, int timeout = 250, bool resolveMAC = false, CancellationToken token = default)
        {
            PingResult pingResult = await PingUtils.PingAsync(address, timeout: timeout, token: token);
            if (!pingResult.IsAlive)
                return null;

            // The MAC comes from MacUtils.GetMacByIp, which pings again and runs the ARP command.
            // An unresolved MAC becomes an empty string.
            string? mac = resolveMAC ? MacUtils.GetMacByIp(address) : null;

            List<int> openPorts = new List<int>();
            // Ports are tried one after another with a fixed 250 ms each, not with the timeout
            // argument, and the token is not passed to these checks. For example, three closed
            // ports take up to about 750 ms.
            foreach (var port in ports)
            {
                var result = await PortScanner.IsPortOpenAsync(address, port,250);
                if (result) openPorts.Add(port);
            }

            return new NetworkDeviceInfo { Address = address.ToString(), MACAddress = mac ?? string.Empty, Ports = openPorts };
        }
    }
}
