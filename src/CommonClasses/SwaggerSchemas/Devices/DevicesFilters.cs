using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace CommonClasses.SwaggerSchemas.Devices
{
    /// <summary>
    /// Device Filters
    /// </summary>
    public class DevicesFilters
    {
        /// <summary>
        /// Код регистрации
        /// </summary>
        [JsonProperty("code_registration", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonPropertyName("code_registration")]
        public string CodeRegistration { get; set; } = null;
    }
}
