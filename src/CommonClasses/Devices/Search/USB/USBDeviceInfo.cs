/*
 * Data object describing a found USB or serial device: its vendor, device and port identity plus
 * driver state. Its properties map to snake_case JSON names for both System.Text.Json and
 * Newtonsoft.Json.
 */
using CommonClasses.Drivers;
using CommonClasses.Devices.Search.Core;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace CommonClasses.Devices.Search.USB
{
    public class USBDeviceInfo : DeviceInfoBase
    {
        /// <summary>
        /// With Newtonsoft, Required.Always makes deserialization fail when vendor_id is missing or
        /// null, and the same holds for the other properties marked Always, need_reboot included.
        /// The DataAnnotations [Required] attributes only take effect where a validator checks
        /// them.
        /// </summary>
        [Required]
        [JsonPropertyName("vendor_id")]
        [Newtonsoft.Json.JsonProperty("vendor_id", Required = Newtonsoft.Json.Required.Always)]
        public string VendorId { get; set; } = string.Empty;

        [Required]
        [JsonPropertyName("vendor_description")]
        [Newtonsoft.Json.JsonProperty("vendor_description", Required = Newtonsoft.Json.Required.Always)]
        public string VendorDescription { get; set; } = string.Empty;

        [Required]
        [JsonPropertyName("device_id")]
        [Newtonsoft.Json.JsonProperty("device_id", Required = Newtonsoft.Json.Required.Always)]
        public string DeviceId { get; set; } = string.Empty;

        [Required]
        [JsonPropertyName("device_description")]
        [Newtonsoft.Json.JsonProperty("device_description", Required = Newtonsoft.Json.Required.Always)]
        public string DeviceDescription { get; set; } = string.Empty;

        [Required]
        [JsonPropertyName("port")]
        [Newtonsoft.Json.JsonProperty("port", Required = Newtonsoft.Json.Required.Always)]
        public string Port { get; set; } = string.Empty;

        [Required]
        [JsonPropertyName("port_name")]
        [Newtonsoft.Json.JsonProperty("port_name", Required = Newtonsoft.Json.Required.Always)]
        public string DevicePortName { get; set; } = string.Empty;

        /// <summary>
        /// Newtonsoft leaves port_number out of its output when it is null, and driver_url below is
        /// handled the same way.
        /// </summary>
        [Required]
        [JsonPropertyName("port_number")]
        [Newtonsoft.Json.JsonProperty("port_number", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public uint? PortNumber { get; set; }

        /// <summary>
        /// Unlike the string properties above, pnp_device_id and driver_status carry no Newtonsoft
        /// requirement, so Newtonsoft accepts input where they are absent.
        /// </summary>
        [Required]
        [JsonPropertyName("pnp_device_id")]
        [Newtonsoft.Json.JsonProperty("pnp_device_id")]
        public string PnpDeviceId { get; set; }

        [Required]
        [JsonPropertyName("driver_status")]
        [Newtonsoft.Json.JsonProperty("driver_status")]
        public Statuses DriverStatus { get; set; }

        [Required]
        [JsonPropertyName("need_reboot")]
        [Newtonsoft.Json.JsonProperty("need_reboot", Required = Newtonsoft.Json.Required.Always)]
        public bool NeedReboot { get; set; }


        [Required]
        [JsonPropertyName("driver_url")]
        [Newtonsoft.Json.JsonProperty("driver_url", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? DriverURL { get; set; }
    }
}
