using System;
using CommonClasses.ScalesServer.Devices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommonClasses.Devices
{
    /// <summary>
    /// Reads an IDevice as the device of its "device_category" (a scale, else a POS terminal). Newtonsoft
    /// also applies the interface's converter to the device classes: those are read as themselves.
    /// </summary>
    internal class DeviceJsonConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => typeof(IDevice).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            JObject jo = JObject.Load(reader);
            Type type = !objectType.IsInterface ? objectType
                : jo["device_category"]?.ToObject<DeviceCategory>(serializer) == DeviceCategory.Scale ? typeof(ScaleDeviceDTO) : typeof(POSDeviceDTO);
            object device = Activator.CreateInstance(type);
            serializer.Populate(jo.CreateReader(), device);
            return device;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
