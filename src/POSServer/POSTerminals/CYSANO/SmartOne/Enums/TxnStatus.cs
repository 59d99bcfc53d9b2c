/*
 * Transaction state reported by the terminal, serialized by name, with UNKNOWN (zero) as the
 * default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace POSServer.POSTerminals.CYSANO.SmartOne.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TxnStatus
    {
        UNKNOWN = 0,
        IN_PROGRESS = 1,
        APPROVED = 2,
        ERROR = 3,
        REVERSED = 4,
    }
}
