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

    public static class OperatingSystemExtensions
    {
        /// <summary>
        /// OSVersion.Platform is Unix on Linux and on macOS alike, so the OS is asked directly.
        /// </summary>
        public static typeOS GetTypeOS(this System.OperatingSystem os)
        {
            if (System.OperatingSystem.IsWindows())
                return typeOS.win;
            if (System.OperatingSystem.IsLinux())
                return typeOS.linux;
            if (System.OperatingSystem.IsMacOS())
                return typeOS.mac;
            return typeOS.unknown;
        }
    }
}
