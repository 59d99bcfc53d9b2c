using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json;

namespace CommonClasses
{
    /// <summary>
    /// Configured payment terminal as the older device file and register body hold it.
    /// </summary>
    public class DeviceDTO
    {
        public string id { get; set; }
        public string name { get; set; }
        public DeviceType type { get; set; }
        public DeviceModel model { get; set; }
        public ProtocolType protocol { get; set; }
        [JsonConverter(typeof(POSConnectPropertiesJsonConverter))]
        public POSConnectPropertiesBase properties { get; set; }
        public bool connected { get; set; }
        public bool verifyPaymentSystem { get; set; }
        public string codeRegistation { get; set; }
    }
}
