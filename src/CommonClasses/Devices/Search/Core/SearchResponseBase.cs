using System.Text.Json.Serialization;

namespace CommonClasses.Devices.Search.Core
{
    /// <summary>
    /// Result of a search.
    /// </summary>
    public abstract class SearchResponseBase
    {
        /// <summary>
        /// Ідентифікатор пошуку (ScanId запиту).
        /// </summary>
        [JsonPropertyName("scan_id")]
        [Newtonsoft.Json.JsonProperty("scan_id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ScanId { get; set; }
    }
}
