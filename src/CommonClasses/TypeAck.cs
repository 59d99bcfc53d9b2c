using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CommonClasses
{

	[GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TypeAck
    {
        [EnumMember(Value = @"none")]
        [Description("Невідомо")]
        None = 0,

        [EnumMember(Value = @"delivery")]
        [Description("Доставлено")]
        Delivery = 1,

    }
}
