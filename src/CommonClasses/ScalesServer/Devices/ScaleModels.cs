/*
 * Scale makers a device can be set up as, with None covering any other scale; each member carries
 * a serialized key and a display label.
 */
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace CommonClasses.ScalesServer.Devices
{
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ScaleModels
	{
		[EnumMember(Value = "cas")]
		[Description("CAS")]
		CAS,

		[EnumMember(Value = "acom")]
		[Description("Acom")]
		Acom,

		/// <summary>
		/// Newtonsoft's StringEnumConverter writes the EnumMember text, so this member serializes
		/// as "mettler_toledo" and not as its name.
		/// </summary>
		[EnumMember(Value = "mettler_toledo")]
		[Description("MettlerToledo")]
		MettlerToledo,

		[EnumMember(Value = "obrilia")]
		[Description("Obrilia")]
		Obrilia,

		[EnumMember(Value = "dniproves")]
		[Description("Дніпровес (всі моделі)")]
		Dniproves,

		[EnumMember(Value = "ppr")]
		[Description("Промприлад (всі моделі)")]
		PPR,

		[EnumMember(Value = "none")]
		[Description("Інші ваги")]
		None
	}
}
