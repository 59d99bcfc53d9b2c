using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace CommonClasses.AppEnvironment
{
	[GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum OSType
    {
        [EnumMember(Value = @"unknown")]
        Unknown = 0,

        [EnumMember(Value = @"win")]
        Win = 1,

        [EnumMember(Value = @"linux")]
        Linux = 2,

        [EnumMember(Value = @"mac")]
        Mac = 3,

    }
}
