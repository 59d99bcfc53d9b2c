/*
 * Defines POS-terminal variants of the connection settings, each carrying a merchant id and an
 * optional resolve_ip_by_mac flag on top of the transport fields. Each concrete class fixes its
 * transport mode through its primary constructor: rs232 has a numeric port (default 1), serial a
 * port name (default empty), and tcp a host, an optional MAC and a port (default 3000). The first
 * two default baudrate to 115200. Property names are set for both System.Text.Json and Newtonsoft.
 * POSConnectPropertiesJsonConverter picks among these classes by the "mode" value when reading
 * JSON.
 */
using System.Text.Json.Serialization;
using CommonClasses.Devices.Transport;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace CommonClasses.Devices.Transport.ConnectProperties.POS
{
    /// <summary>
    /// Hidden from the API explorer. MerchantId is both a C# required member and Required.Always in
    /// Newtonsoft, so it must be supplied when constructing in code and must be present in JSON.
    /// ResolveIpByMac uses Required.Default, so it may be absent and then stays null, which is
    /// distinct from false. The mode is passed down to ConnectPropertiesBase, where Mode is
    /// get-only and set only through the constructor.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public class POSConnectPropertiesBase(TransportTypes mode) : ConnectPropertiesBase(mode)
    {
        /// <summary>
        /// Ідентифікатор мерчанта.
        /// </summary>
        [JsonPropertyName("merchant_id")]
        [JsonProperty("merchant_id", Required = Required.Always)]
        public required string MerchantId { get; set; }

        /// <summary>
        /// Чи визначати IP-адресу пристрою за його MAC-адресою.
        /// </summary>
        [JsonPropertyName("resolve_ip_by_mac")]
        [JsonProperty("resolve_ip_by_mac", Required = Required.Default)]
        public bool? ResolveIpByMac { get; set; }
    }

    /// <inheritdoc cref="IConnectProperties"/>
    public class RS232ConnectPropertiesPOS() : POSConnectPropertiesBase(Transport.TransportTypes.rs232)
    {
        /// <inheritdoc cref="RS232ConnectProperties.port"/>
        [JsonPropertyName("port")]
        [JsonProperty("port", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = false)]
        public uint Port { get; set; } = 1;


        /// <inheritdoc cref="RS232ConnectProperties.baudrate"/>
        [JsonPropertyName("baudrate")]
        [JsonProperty("baudrate", Required = Required.Always)]
        public uint Baudrate { get; set; } = 115200;
    }

    /// <inheritdoc cref="IConnectProperties"/>
    public class LinuxRS232ConnectPropertiesPOS() : POSConnectPropertiesBase(Transport.TransportTypes.serial)
    {
        /// <inheritdoc cref="LinuxRS232ConnectProperties.port"/>
        [JsonPropertyName("port")]
        [JsonProperty("port", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = false)]
        public string Port { get; set; } = string.Empty;
        /// <inheritdoc cref="LinuxRS232ConnectProperties.baudrate"/>
        [JsonPropertyName("baudrate")]
        [JsonProperty("baudrate", Required = Required.Always)]
        public uint Baudrate { get; set; } = 115200;
    }
    /// <inheritdoc cref="IConnectProperties"/>
    public class TCPConnectPropertiesPOS() : POSConnectPropertiesBase(Transport.TransportTypes.tcp)
    {
        /// <inheritdoc cref="TCPConnectProperties.host"/>
        [JsonPropertyName("host")]
        [JsonProperty("host", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = false)]
        public required string Host { get; set; }


        /// <summary>
        /// MAC-адреса пристрою. Може бути порожньою.
        /// </summary>
        [JsonPropertyName("mac")]
        [JsonProperty("mac", Required = Required.Default)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string? MAC { get; set; }

        /// <inheritdoc cref="TCPConnectProperties.port"/>
        [JsonPropertyName("port")]
        [JsonProperty("port", Required = Required.Always)]
        public uint Port { get; set; } = 3000;
    }
}
