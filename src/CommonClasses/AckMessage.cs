using Newtonsoft.Json;

namespace CommonClasses
{
    /// <summary>
    /// Acknowledgement a WebSocket client sends for a reply it received.
    /// </summary>
    public class AckMessage
    {
        [JsonProperty("type_ack", Required = Required.Always)]
        public TypeAck type_ack { get; set; }
    }
}
