/*
 * Holds a terminal reply as deserialized JSON. Data is kept as it arrived, and GetData converts it
 * later to the type a caller needs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using POSServer.POSTerminals.CYSANO.SmartOne.Enums;

namespace POSServer.POSTerminals.CYSANO.SmartOne.Responses
{
    /// <summary>
    /// Відповідь термінала: {"status":"Success"|"Error","message":"…","data":{…}}.
    /// </summary>
    internal class CheckResponse
    {
        [JsonProperty("status")]
        public ResponseStatus? Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Дані відповіді як прийшли (JObject для об’єкта).
        /// </summary>
        [JsonProperty("data")]
        public object Data { get; set; }

        public T GetData<T>()
        {
            // Data that is not a JToken, such as null, gives default, which is null for a class
            // type.
            return Data is JToken token ? token.ToObject<T>() : default;
        }
    }
}
