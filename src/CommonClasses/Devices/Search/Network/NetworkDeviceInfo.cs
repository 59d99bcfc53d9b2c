/*
 * A network host that a scan found, with its IPv4 address, its MAC address and the searched ports
 * that answered.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CommonClasses.Devices.Search.Network
{
    /// <summary>
    /// A host in the network that answered, with the searched ports it has open.
    /// </summary>
    public class NetworkDeviceInfo : Core.DeviceInfoBase
    {
        /// <summary>
        /// Newtonsoft throws when reading JSON that lacks this key; the same holds for mac_address
        /// and ports.
        /// </summary>
        [JsonPropertyName("address")]
        [Newtonsoft.Json.JsonProperty("address", Required = Newtonsoft.Json.Required.Always)]
        public string Address { get; set; } = string.Empty;

        /// <summary>
        /// Starts empty. NetworkScanner sets it after the port checks, from one MacUtils lookup,
        /// and keeps it empty when no MAC is found.
        /// </summary>
        [JsonPropertyName("mac_address")]
        [Newtonsoft.Json.JsonProperty("mac_address", Required = Newtonsoft.Json.Required.Always)]
        public string MACAddress { get; set; } = string.Empty;

        [JsonPropertyName("ports")]
        [Newtonsoft.Json.JsonProperty("ports", Required = Newtonsoft.Json.Required.Always)]
        public List<int> Ports { get; set; } = new List<int>();
    }
}
