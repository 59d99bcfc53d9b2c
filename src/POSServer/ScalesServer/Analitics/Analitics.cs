/*
 * Extends the analytics payload with an optional array of scale device records, written as
 * "devices" and left out of the JSON while null.
 */
using CommonClasses.Analitics;
using CommonClasses.ScalesServer.Devices;
using Newtonsoft.Json;
using System.Net.WebSockets;

namespace POSServer.ScalesServer.Analitics
{
    class Analitics : AnaliticBase
    {
        [JsonProperty("devices", Required = Required.Default, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public ScaleDeviceDTO[]? Devices;
    }
}
