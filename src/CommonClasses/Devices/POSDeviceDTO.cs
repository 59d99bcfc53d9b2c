/*
 * Describes a configured payment terminal for Newtonsoft.Json. Each member has a fixed JSON key,
 * and the enum members are written as names through StringEnumConverter. The connection properties
 * are read through POSConnectPropertiesJsonConverter.
 */
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CommonClasses.Devices
{
    /// <summary>
    /// Configured payment terminal; the JSON names are those of the register body (DeviceDTO), and its enums
    /// are written by name whichever path (HTTP, WebSocket, the device file) writes it.
    /// </summary>
    public class POSDeviceDTO : IDevice
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// This property is get-only and fixed to POS, so it is written out but never set on
        /// reading. DeviceJsonConverter builds this class for any category other than Scale,
        /// including a missing one.
        /// </summary>
        [JsonProperty("device_category")]
        public DeviceCategory DeviceCategory => DeviceCategory.POS;

        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceType Type { get; set; }

        /// <summary>
        /// Nullable, so a terminal without a model keeps null rather than the first enum member.
        /// </summary>
        [JsonProperty("model")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceModel? Model { get; set; }

        [JsonProperty("protocol")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ProtocolType Protocol { get; set; }

        [JsonProperty("properties")]
        [JsonConverter(typeof(POSConnectPropertiesJsonConverter))]
        public POSConnectPropertiesBase Properties { get; set; }

        /// <summary>
        /// Status carries the SkipForFileConfig marker, as Connected does.
        /// </summary>
        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        [SkipForFileConfig]
        public TerminalStatuses Status { get; set; }

        /// <summary>
        /// The key is spelled "codeRegistation", as in DeviceDTO; ScaleDeviceDTO writes the same
        /// property under "code_registration".
        /// </summary>
        [JsonProperty("codeRegistation")]
        public string CodeRegistation { get; set; }

        [JsonProperty("connected")]
        [SkipForFileConfig]
        public bool Connected { get; set; }
    }
}
