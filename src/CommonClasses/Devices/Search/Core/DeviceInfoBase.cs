/*
 * Base of every device a scanner reports, holding only an optional name under the key device_name.
 */
using System.Text.Json.Serialization;

namespace CommonClasses.Devices.Search.Core
{
    /// <summary>
    /// A device a scanner found.
    /// </summary>
    public abstract class DeviceInfoBase : IDeviceInfo
    {
        /// <summary>
        /// Newtonsoft leaves the key out when the name is null.
        /// </summary>
        [JsonPropertyName("device_name")]
        [Newtonsoft.Json.JsonProperty("device_name", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string DeviceName { get; set; }
    }
}
