using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using CommonClasses.Devices.Search.Core;
using CommonClasses.Devices.Search.Network;
using CommonClasses.SwaggerSchemas.Devices.POS;
using CommonClasses.TerminalsData;
using Newtonsoft.Json;

namespace CommonClasses.SwaggerSchemas.Devices.POS
{
    /// <summary>
    /// Результат поиска/проверки POS терминала
    /// </summary>
    public class POSDeviceSearchResultSchema : SearchResponseBase
    {
        /// <summary>
        /// Перечень найденных устройств в сети
        /// </summary>
        [JsonProperty("network_devices", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonPropertyName("network_devices")]
        public List<NetworkDeviceInfo>? NetworkDevices { get; set; } = null;

        /// <summary>
        /// Перечень драйверов POS терминала
        /// </summary>
        [Required]
        [JsonProperty("pos_devices", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("pos_devices")]
        public List<POSTerminalSchema> POSTerminals { get; set; } = new();

        /// <summary>
        /// Перечень обнаруженных устройств
        /// </summary>
        [Required]
        [JsonProperty("usb_devices", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("usb_devices")]
        public List<DeviceDataUSB> USBDevices { get; set; } = new();
    }
}
