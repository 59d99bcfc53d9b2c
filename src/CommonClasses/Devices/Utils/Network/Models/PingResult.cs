/*
 * Holds one ping outcome. IsAlive is derived only from IPStatus being Success. PingUtils puts -1
 * in RoundtripTime whenever the ping did not succeed.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace CommonClasses.Devices.Utils.Network.Models
{
    public class PingResult
    {
        public bool IsAlive => IPStatus == IPStatus.Success;
        public IPAddress IPAddress { get; }
        public IPStatus IPStatus { get; } = IPStatus.Unknown;
        public long RoundtripTime { get; }
        public PingResult(IPAddress address, IPStatus status, long roundtripTime)
        {
            IPAddress = address;
            RoundtripTime = roundtripTime;
            IPStatus = status;
        }
    }
}
