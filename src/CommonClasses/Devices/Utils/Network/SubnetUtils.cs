/*
 * Expands addresses into their /24 neighbours. Each input a.b.c.d yields a.b.c.1 through
 * a.b.c.254, 254 addresses in total, which include the input itself and exclude .0 and .255.
 */
using System.Collections.Generic;
using System.Net;

namespace CommonClasses.Devices.Utils.Network
{
    public static class SubnetUtils
    {
        public static IEnumerable<IPAddress> GetIPAddresses(IPAddress address)
        {
            return GetIPAddresses(address.ToString());
        }
        public static IEnumerable<IPAddress> GetIPAddresses(string address)
        {
            // IPAddress.Parse throws FormatException on text that isn't an address.
            byte[] ipBytes = IPAddress.Parse(address).GetAddressBytes();
            List<IPAddress> addresses = [];
            for (int i = 1; i < 255; i++)
            {
                // Each address gets its own copy of the bytes, so changing the last byte doesn't
                // alter the earlier entries.
                var newBytes = (byte[])ipBytes.Clone();
                newBytes[3] = (byte)i;
                addresses.Add(new IPAddress(newBytes));
            }

            return addresses;
        }

        // Підтримка для масиву
        public static IEnumerable<IPAddress> GetIPAddresses(IEnumerable<IPAddress> addresses)
        {
            // Lazy: the addresses are produced as the caller iterates. Two inputs in the same /24
            // yield the same 254 addresses twice.
            foreach (var ip in addresses)
                foreach (var sub in GetIPAddresses(ip))
                    yield return sub;
        }

        // Підтримка для масиву
        public static IEnumerable<IPAddress> GetIPAddresses(IEnumerable<string> addresses)
        {
            foreach (var ip in addresses)
                foreach (var sub in GetIPAddresses(ip))
                    yield return sub;
        }

    }
}
