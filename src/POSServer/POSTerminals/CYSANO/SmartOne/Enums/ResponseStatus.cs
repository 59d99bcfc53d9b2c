/*
 * Overall outcome of a terminal response, serialized by name, with Unknown as the default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace POSServer.POSTerminals.CYSANO.SmartOne.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResponseStatus
    {
        Unknown = 0,
        Success = 1,
        Error = 2,
    }
}
