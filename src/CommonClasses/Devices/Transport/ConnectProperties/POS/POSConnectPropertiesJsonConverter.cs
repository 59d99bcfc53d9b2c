/*
 * Mirrors ConnectPropertiesJsonConverter but reads into the POS classes. The "mode" value is
 * lowercased and mapped: rs232 gives RS232ConnectPropertiesPOS, serial gives
 * LinuxRS232ConnectPropertiesPOS, tcp gives TCPConnectPropertiesPOS. Anything else, including a
 * missing mode, throws InvalidOperationException. Writing serializes the object directly through a
 * JObject, so the POS fields such as merchant_id and mac appear beside the transport fields.
 */
using System;
using CommonClasses.Devices.Transport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommonClasses.Devices.Transport.ConnectProperties.POS
{
    internal class POSConnectPropertiesJsonConverter : JsonConverter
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
                "rs232" => jo.ToObject<RS232ConnectPropertiesPOS>(serializer),
                "serial" => jo.ToObject<LinuxRS232ConnectPropertiesPOS>(serializer),
                "tcp" => jo.ToObject<TCPConnectPropertiesPOS>(serializer),
                _ => throw new InvalidOperationException($"Невідомий тип для properties: {mode}.")
            };
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            JObject jo = JObject.FromObject(value!, serializer);
            jo.WriteTo(writer);
        }
    }
}
