using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace CommonClasses
{
	[GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum typeOS
    {
        [EnumMember(Value = @"unknown")]
        unknown = 0,

        [EnumMember(Value = @"win")]
        win = 1,

        [EnumMember(Value = @"linux")]
        linux = 2,

        [EnumMember(Value = @"mac")]
        mac = 3,

    }
}
