/*
 * Newtonsoft converter for any IConnectProperties. It loads the whole object into a JObject and
 * reads "mode" case-insensitively, so "TCP" and "tcp" both work. It then deserializes into
 * RS232ConnectProperties for rs232, LinuxRS232ConnectProperties for serial, or
 * TCPConnectProperties for tcp. A missing or unknown mode throws InvalidOperationException.
 */
using System;
using CommonClasses.Devices.Transport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommonClasses.Devices.Transport.ConnectProperties
{
    internal class ConnectPropertiesJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IConnectProperties).IsAssignableFrom(objectType);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            JObject jo = JObject.Load(reader);
            string? mode = jo["mode"]?.ToString()?.ToLowerInvariant();

            return mode switch
            {
                "rs232" => jo.ToObject<RS232ConnectProperties>(serializer),
                "serial" => jo.ToObject<LinuxRS232ConnectProperties>(serializer),
                "tcp" => jo.ToObject<TCPConnectProperties>(serializer),
                _ => throw new InvalidOperationException($"Невідомий тип для properties: {mode}.")
            };
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // Writing has no special handling: the runtime object is serialized as it is, and its
            // Mode property carries the discriminator that ReadJson relies on.
            JObject jo = JObject.FromObject(value!, serializer);
            jo.WriteTo(writer);
        }
    }
}
