/*
 * A Serilog enricher that tags each log event with the device and connection ids that
 * ConnectionContext holds for the current async flow.
 */
using Serilog.Core;
using Serilog.Events;

namespace CommonClasses
{
    public class ConnectionIdEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            var connId = ConnectionContext.ConnectionId;
            var deviceId = ConnectionContext.DeviceId;

            // The property is added only when both ids are non-empty, as "dev1 | c42 | ".
            // Otherwise any ConnectionId property the event already has is removed.
            if (!string.IsNullOrEmpty(connId) && !string.IsNullOrEmpty(deviceId))
                logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("ConnectionId", deviceId + " | " + connId + " | "));
            else
                logEvent.RemovePropertyIfPresent("ConnectionId");
        }
    }
}
