/*
 * Connection settings of a scale, in two variants: serial port and network. The Newtonsoft
 * converter picks the variant from the "mode" field when reading, and writes any variant as an
 * object of its own members.
 */
using System;
using CommonClasses.Devices.Transport;
using CommonClasses.Devices.Transport.ConnectProperties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommonClasses.ScalesServer.Devices.ConnectProperties
{
    /// <summary>
    /// Connection settings of a scale; "mode" selects the variant.
    /// </summary>
    public abstract class ScaleConnectProperties(TransportTypes mode) : ConnectPropertiesBase(mode)
    {
    }

    /// <summary>
    /// Scale on a serial port (COM{port}).
    /// </summary>
    public class ScaleRS232() : ScaleConnectProperties(TransportTypes.rs232)
    {
        /// <summary>
        /// Defaults apply when the JSON leaves these keys out: port 1 and baudrate 9600.
        /// </summary>
        [JsonProperty("port")]
        public uint port { get; set; } = 1;

        [JsonProperty("baudrate")]
        public uint baudrate { get; set; } = 9600;
    }

    /// <summary>
    /// Scale on the network.
    /// </summary>
    public class ScaleTCP() : ScaleConnectProperties(TransportTypes.tcp)
    {
        /// <summary>
        /// Has no default, so it stays null when the key is absent.
        /// </summary>
        [JsonProperty("host")]
        public string host { get; set; }

        [JsonProperty("port")]
        public uint port { get; set; }
    }

    /// <summary>
    /// Reads the scale settings variant named by "mode".
    /// </summary>
    internal class ScaleConnectPropertiesJsonConverter : JsonConverter
    {
        /// <summary>
        /// Matches the abstract base and both variants.
        /// </summary>
        public override bool CanConvert(Type objectType) => typeof(ScaleConnectProperties).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            JObject jo = JObject.Load(reader);
            // Mode is compared in lower case, so "RS232" and "rs232" both pick ScaleRS232. A
            // missing mode gives null.
            string mode = jo["mode"]?.ToString()?.ToLowerInvariant();

            // A null mode or any unknown one, for example "usb", reaches the last arm and throws
            // InvalidOperationException naming the mode.
            return mode switch
            {
                "rs232" => jo.ToObject<ScaleRS232>(serializer),
                "tcp" => jo.ToObject<ScaleTCP>(serializer),
                _ => throw new InvalidOperationException($"Невідомий тип для properties: {mode}.")
            };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Serializes the variant through the same serializer and copies the resulting object
            // to the writer.
            JObject.FromObject(value, serializer).WriteTo(writer);
        }
    }
}
