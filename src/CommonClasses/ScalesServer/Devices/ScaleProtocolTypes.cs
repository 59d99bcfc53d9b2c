/*
 * Wire protocols a scale can use, serialized as strings; under Newtonsoft the EnumMember keys such
 * as "cas_ap" appear in JSON.
 */
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace CommonClasses.ScalesServer.Devices
{
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ScaleProtocolTypes
    {
		[EnumMember(Value = "cas_ap")]
		[Description("CAS AP")]
		CAS_AP,

		[EnumMember(Value = "mtte")]
		[Description("Mettler Toledo Tiger E")]
		MettlerToledoTigerE
	}
}
