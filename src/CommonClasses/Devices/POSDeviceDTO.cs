using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Serialization;
using Newtonsoft.Json;

namespace CommonClasses.Devices
{
    /// <summary>
    /// Configured payment terminal; the JSON names are those of the register body (DeviceDTO).
    /// </summary>
    public class POSDeviceDTO : IDevice
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("device_category")]
        public DeviceCategory DeviceCategory => DeviceCategory.POS;

        [JsonProperty("type")]
        public DeviceType Type { get; set; }

        [JsonProperty("model")]
        public DeviceModel? Model { get; set; }

        [JsonProperty("protocol")]
        public ProtocolType Protocol { get; set; }

        [JsonProperty("properties")]
        [JsonConverter(typeof(POSConnectPropertiesJsonConverter))]
        public POSConnectPropertiesBase Properties { get; set; }

        [JsonProperty("status")]
        [SkipForFileConfig]
        public TerminalStatuses Status { get; set; }

        [JsonProperty("codeRegistation")]
        public string CodeRegistation { get; set; }

        [JsonProperty("connected")]
        [SkipForFileConfig]
        public bool Connected { get; set; }
    }
}
