/*
 * Defines the JSON shapes for a POS payment protocol and a POS terminal. They carry annotations
 * for System.Text.Json, Newtonsoft.Json and data-annotation validation. POSProtocolSchema exposes
 * its ProtocolType enum only through the string Value, which is written and read by member name.
 * POSTerminalSchema pairs a device description with its merchants and keeps the USB details out of
 * the serialized form. Initializers set up the nested objects and the merchants array, so a newly
 * constructed schema serializes without nulls in those members.
 */
using CommonClasses.Devices;
using CommonClasses.Devices.Search.USB;
using CommonClasses.SwaggerSchemas.Drivers.Protocol;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace CommonClasses.SwaggerSchemas.Devices.POS
{
    #region POSProtocolSchema
    public class POSProtocolSchema
    {
        /// <summary>
        /// Hidden from both serializers, so the protocol reaches JSON only through Value.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public ProtocolType Protocol { get; set; }

        [Required]
        [JsonPropertyName("value")]
        [Newtonsoft.Json.JsonProperty("value", Required = Newtonsoft.Json.Required.Always)]
        public string Value
        {
            // Writes the enum member's name as text.
            get => Protocol.ToString();
            set
            {
                // Parsing ignores case. An unrecognized string leaves Protocol unchanged and does
                // not throw, so a bad "value" keeps the previous protocol, or the enum default on
                // a new object.
                if (Enum.TryParse(value, true, out ProtocolType protocol)) Protocol = protocol;
            }
        }

        [Required]
        [JsonPropertyName("description")]
        [Newtonsoft.Json.JsonProperty("description", Required = Newtonsoft.Json.Required.Always)]
        public string Description { get; set; }

        [Required]
        [JsonPropertyName("driver_used")]
        [Newtonsoft.Json.JsonProperty("driver_used", Required = Newtonsoft.Json.Required.Always)]
        public bool DriverUsed { get; set; }

        [Required]
        [JsonPropertyName("tcp_port")]
        [Newtonsoft.Json.JsonProperty("tcp_port", Required = Newtonsoft.Json.Required.Always)]
        public uint DefaultTCPPort { get; set; }

        /// <summary>
        /// Validation marks it required, but Newtonsoft treats it as optional. No list is assigned
        /// by default, so it can stay null after deserialization.
        /// </summary>
        [Required]
        [JsonPropertyName("support_tcp_ports")]
        [Newtonsoft.Json.JsonProperty("support_tcp_ports", Required = Newtonsoft.Json.Required.Default)]
        public List<uint> SupportTCPPorts { get; set; }

        [JsonPropertyName("support_tcp_connection")]
        [Newtonsoft.Json.JsonProperty("support_tcp_connection", Required = Newtonsoft.Json.Required.Always)]
        public bool SupportTCPConnection { get; set; }

        [JsonPropertyName("support_com_connection")]
        [Newtonsoft.Json.JsonProperty("support_com_connection", Required = Newtonsoft.Json.Required.Always)]
        public bool SupportCOMConnection { get; set; }

        [JsonPropertyName("support_multi_merchants")]
        [Newtonsoft.Json.JsonProperty("support_multi_merchants", Required = Newtonsoft.Json.Required.Always)]
        public bool SupportMultiMerchants { get; set; }

        /// <summary>
        /// Only Newtonsoft gets an explicit JSON name here; System.Text.Json uses the property name
        /// unless a naming policy changes it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("support_confirm_signature", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool SupportConfirmSignature { get; set; }

        [Required]
        [JsonPropertyName("driver_protocol")]
        [Newtonsoft.Json.JsonProperty("driver_protocol", Required = Newtonsoft.Json.Required.Always)]
        public DriverProtocolSchema DriverProtocol { get; set; } = new DriverProtocolSchema();

        /// <summary>
        /// Newtonsoft rejects input that lacks "baudrate"; 115200 is only the value a new object
        /// holds before any deserialization.
        /// </summary>
        [Required]
        [JsonPropertyName("baudrate")]
        [Newtonsoft.Json.JsonProperty("baudrate", Required = Newtonsoft.Json.Required.Always)]
        public uint DefaultBaudrate { get; set; } = 115200;
    }
    #endregion

    #region POSTerminalSchema
    public class POSTerminalSchema
    {
        /// <summary>
        /// Excluded from JSON by both serializers, so the USB details exist only in memory.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public USBDeviceInfo DeviceUSB { get; set; } = new USBDeviceInfo();

        [Required]
        [JsonPropertyName("device")]
        [Newtonsoft.Json.JsonProperty("device", Required = Newtonsoft.Json.Required.Always)]
        public POSDeviceDTO Device { get; set; } = new POSDeviceDTO();

        /// <summary>
        /// Starts as an empty array, so a terminal with no merchants added serializes "merchants"
        /// as [] rather than null.
        /// </summary>
        [Required]
        [JsonPropertyName("merchants")]
        [Newtonsoft.Json.JsonProperty("merchants", Required = Newtonsoft.Json.Required.Always)]
        public Merchant[] Merchants { get; set; } = new Merchant[] { };
    }
    #endregion
}
