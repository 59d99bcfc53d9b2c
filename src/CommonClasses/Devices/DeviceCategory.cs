/*
 * Device category that Newtonsoft.Json and System.Text.Json both serialize as a string, with a
 * Description label for display.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CommonClasses.Devices
{
	/// <summary>
	/// Newtonsoft.Json writes the EnumMember values, such as "pos". System.Text.Json writes member
	/// names, such as "POS".
	/// </summary>
	[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum DeviceCategory
	{
		[EnumMember(Value = @"unknown")]
		[Description("Unknown")]
		Unknown = 0,

		[EnumMember(Value = @"pos")]
		[Description("POS terminal")]
		POS = 1,

		[EnumMember(Value = @"scale")]
		[Description("Scale")]
		Scale = 2,

	}
}
