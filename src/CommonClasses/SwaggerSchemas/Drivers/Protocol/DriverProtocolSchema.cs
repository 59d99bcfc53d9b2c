/*
 * Describes a driver's installation state for API payloads, with property names used by both
 * Json.NET and System.Text.Json.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.OpenApi;

using Newtonsoft.Json;

namespace CommonClasses.SwaggerSchemas.Drivers.Protocol
{
    public class DriverProtocolSchema
    {
        [Required]
        [JsonProperty("driver_installed", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("driver_installed")]
        public bool DriverInstalled { get; set; }

        /// <summary>
        /// Validation requires a value, but Json.NET's Required.Default lets deserialization
        /// succeed when status_installed is absent, leaving the enum's default value.
        /// </summary>
        [Required]
        [JsonProperty("status_installed", Required = Required.Default)]
        [System.Text.Json.Serialization.JsonPropertyName("status_installed")] 
        public CommonClasses.Drivers.Statuses StatusInstalled { get; set; }

        /// <summary>
        /// JsonIgnore for both serializers keeps DriverInstance, DriverFilename and DriverRegister
        /// out of every JSON payload. Their JsonProperty names and Required settings are not
        /// applied, so these values exist only in process.
        /// </summary>
        [JsonIgnore]
        [JsonProperty("driver_instance", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonIgnore]
        [System.Text.Json.Serialization.JsonPropertyName("driver_instance")]
        public string DriverInstance
        {
            get => _driverInstance;
            set => _driverInstance = value;
        }
        private string _driverInstance = string.Empty;

        [JsonIgnore]
        [JsonProperty("driver_filename", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonIgnore]
        [System.Text.Json.Serialization.JsonPropertyName("driver_filename")]
        public string DriverFilename { get; set; } = string.Empty;

        [JsonIgnore]
        [JsonProperty("driver_register", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonIgnore]
        [System.Text.Json.Serialization.JsonPropertyName("driver_register")]
        public string DriverRegister { get; set; } = string.Empty;

        /// <summary>
        /// Unlike the three ignored members above, the registration command is serialized, and
        /// Json.NET requires it on input.
        /// </summary>
        [JsonProperty("driver_register_command", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("driver_register_command")]
        public string DriverRegisterCommand { get; set; } = string.Empty;

        [Required]
        [JsonProperty("information", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("information")]
        public string Information { get; set; } = string.Empty;
    }
}
