/*
 * Lists the connection kinds; both JSON libraries serialize them as text rather than numbers.
 */
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace CommonClasses.Devices.Transport
{
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TransportTypes
	{
		/// <summary>
		/// Each member name matches its EnumMember value, so both serializers write the same
		/// string.
		/// </summary>
		[EnumMember(Value = "tcp")]
		[Description("Internet (tcp/ip)")]
		tcp,

		[EnumMember(Value = "rs232")]
		[Description("USB (RS232)")]
		rs232,

		[EnumMember(Value = "serial")]
		[Description("Serial")]
		serial
	}
}
