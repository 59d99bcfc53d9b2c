using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace CommonClasses.Devices.Scale
{
    /// <summary>
    /// A scale protocol in the setup map of the scales.
    /// </summary>
    public class ScaleProtocolSchema
    {
        [Required]
        [JsonPropertyName("value")]
        [Newtonsoft.Json.JsonProperty("value", Required = Newtonsoft.Json.Required.Always)]
        public string Value { get; set; }

        [Required]
        [JsonPropertyName("description")]
        [Newtonsoft.Json.JsonProperty("description", Required = Newtonsoft.Json.Required.Always)]
        public string Description { get; set; }
    }
}
