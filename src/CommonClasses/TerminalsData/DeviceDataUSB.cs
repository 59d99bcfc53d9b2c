/*
 * Describes one detected USB device for exchange as JSON. Each property is bound to the same
 * snake_case key under both System.Text.Json (JsonPropertyName) and Newtonsoft.Json
 * (JsonProperty). Port data may be absent, but the driver flags and the vendor and device
 * identifiers must be present when Newtonsoft.Json reads the object. [Required] marks every
 * property for data-annotation validation, which is separate from the serializer rules.
 */
using System;
using System.Text.Json.Serialization;
using CommonClasses.Devices.Search.Core;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Net.Http.Headers;

namespace CommonClasses.TerminalsData
{
    /// <summary>
    /// The custom representation of usb device.
    /// </summary>
    public class DeviceDataUSB : DeviceInfoBase
    {
        /// <summary>
        /// Newtonsoft.Json leaves this key out when the value is null, and accepts its absence when
        /// reading.
        /// </summary>
        [JsonPropertyName("port")]
        [JsonProperty("port", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [Required] public string Port { get; set; }

        [JsonProperty("port_number", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [JsonPropertyName("port_number")]
        [Required]
        public uint? PortNumber { get; set; }

        [JsonPropertyName("port_name")]
        [JsonProperty("port_name", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [Required]
        public string DevicePortName { get; set; }
        
        /// <summary>
        /// Unlike the port properties, a null value here is still written, as an explicit null.
        /// </summary>
        [JsonPropertyName("pnp_device_id")]
        [JsonProperty("pnp_device_id", Required = Required.Default)]
        [Required]
        public string PnpDeviceId { get; set; }

        /// <summary>
        /// Required.Always makes Newtonsoft.Json reject input where this key is missing or null.
        /// The same holds for each property below.
        /// </summary>
        [JsonPropertyName("driver_installed")]
        [JsonProperty("driver_installed", Required = Required.Always)]
        [Required]
        public bool DriverInstalled { get; set; }

        [JsonPropertyName("need_reboot")]
        [JsonProperty("need_reboot", Required = Required.Always)]
        [Required]
        public bool NeedReboot { get; set; }

        [JsonPropertyName("vendor_id")]
        [JsonProperty("vendor_id", Required = Required.Always)]
        [Required]
        public string VendorId { get; set; } = String.Empty;

        [JsonPropertyName("vendor_description")]
        [JsonProperty("vendor_description", Required = Required.Always)]
        [Required]
        public string VendorDescription { get; set; } = String.Empty;

        [JsonPropertyName("device_id")]
        [JsonProperty("device_id", Required = Required.Always)]
        [Required]
        public string DeviceId { get; set; } = String.Empty;

        [JsonPropertyName("device_description")]
        [JsonProperty("device_description", Required = Required.Always)]
        [Required]
        public string DeviceDescription { get; set; } = String.Empty;
    }
}
