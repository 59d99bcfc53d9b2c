/*
 * Wraps a DeviceTransport built from the POS connection properties, with waitAnswer set and a
 * 115200 baud rate applied after construction. Disposing the wrapper disposes the transport.
 */
using System;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json.Linq;
using Serilog;

namespace POSServer.POSTerminals.KKM
{
    internal class TransportProtocol : IDisposable
    {
        readonly ILogger logger;
        private DeviceTransport _device;

        public TransportProtocol(POSConnectPropertiesBase properties, ILogger parentLogger)
        {
            logger = parentLogger;
            logger.Information("Create transport protocol");            
            _device = new DeviceTransport(properties, waitAnswer: true, logger);

            _device.SetParameter("baudrate", 115200);
        }


        public void Dispose()
        {
            _device?.Dispose();
        }
    }
}
