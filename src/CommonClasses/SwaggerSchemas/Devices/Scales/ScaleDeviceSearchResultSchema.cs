using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;
using CommonClasses.ScalesServer.Devices;

namespace CommonClasses.SwaggerSchemas.Devices.Scales
{
    /// <summary>
    /// Результат поиска/проверки USB устройства
    /// </summary>
    public class ScaleDeviceSearchResultSchema : DeviceSearchResultSchema
    {
        /// <summary>
        /// Перечень найденных устройств
        /// </summary>
        [Required]
        [JsonProperty("scale_devices", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("scale_devices")]
        public List<ScaleDeviceDTO> ScaleDevices { get; set; } = new();
    }
}
