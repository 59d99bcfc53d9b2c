using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace CommonClasses.ScalesServer.Devices
{
    /// <summary>
    /// Перечисление протоколов весов.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ScaleProtocols : int
    {
        /// <summary>
        /// CAS AP.
        /// </summary>
        [EnumMember(Value = "cas_ap")]
        [Description("CAS AP")]
        CAS_AP = 0,

        /// <summary>
        /// Mettler Toledo Tiger E.
        /// </summary>
        [EnumMember(Value = "mtte")]
        [Description("Mettler Toledo Tiger E")]
        MettlerToledoTigerE = 1,
    }
}
