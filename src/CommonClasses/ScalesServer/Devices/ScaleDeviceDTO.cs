/*
 * Describes a configured scale for Newtonsoft.Json. It has the id, name, status and connection
 * members that a terminal has, plus a scale model, a protocol, and settings read through
 * ScaleConnectPropertiesJsonConverter.
 */
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using CommonClasses.Serialization;
using Newtonsoft.Json;

namespace CommonClasses.ScalesServer.Devices
{
    /// <summary>
    /// Configured scale.
    /// </summary>
    public class ScaleDeviceDTO : IScaleDevice
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Get-only and fixed to Scale. DeviceJsonConverter reads this key to build a
        /// ScaleDeviceDTO when the declared type is IDevice.
        /// </summary>
        [JsonProperty("device_category")]
        public DeviceCategory DeviceCategory => DeviceCategory.Scale;

        [JsonProperty("status")]
        [SkipForFileConfig]
        public TerminalStatuses Status { get; set; }

        [JsonProperty("code_registration")]
        public string CodeRegistation { get; set; }

        [JsonProperty("connected")]
        [SkipForFileConfig]
        public bool Connected { get; set; }

        /// <summary>
        /// Unlike POSDeviceDTO, this member has no StringEnumConverter attribute, so the serializer
        /// settings decide how these enums are written.
        /// </summary>
        [JsonProperty("model")]
        public ScaleModels Model { get; set; }

        [JsonProperty("protocol")]
        public ScaleProtocolTypes Protocol { get; set; }

        [JsonProperty("properties")]
        [JsonConverter(typeof(ScaleConnectPropertiesJsonConverter))]
        public ScaleConnectProperties Properties { get; set; }
    }
}
