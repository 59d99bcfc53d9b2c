using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;
using CommonClasses.TerminalsData;

namespace CommonClasses.SwaggerSchemas.Devices
{
    /// <summary>
    /// Результат поиска/проверки USB устройства
    /// </summary>
    public class DeviceSearchResultSchema
    { 
        /// <summary>
        /// Перечень найденных устройств
        /// </summary>
        [Required]
        [JsonProperty("usb_devices", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("usb_devices")]
        public List<DeviceDataUSB> DevicesUSB { get; set; } = new();
    }
}
