using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace CommonClasses.AppEnvironment
{
	[GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ArchitectureType
    {
        [EnumMember(Value = @"unknown")]
        Unknown = 0,

        [EnumMember(Value = @"X86")]
        x86 = 1,

        [EnumMember(Value = @"X64")]
        x64 = 2,

        [EnumMember(Value = @"ARM")]
        ARM = 3,

        [EnumMember(Value = @"ARM64")]
        ARM64 = 4,
    }


}
