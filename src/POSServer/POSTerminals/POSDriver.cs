/*
 * Holds one POS terminal's API handle, device configuration and connection flags, and turns the
 * configured transport into a connection path string.
 */
using CardPay;
using CommonClasses.Devices;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using System;

namespace POSServer.POSTerminals
{
    internal class POSDriver
    {
        public PosApi posApi;
        public POSDeviceDTO DeviceConfig;

        public string connectPath
        {
            get => ResolveConnectPath();
        }

        private string ResolveConnectPath()
        {
            var property = DeviceConfig?.Properties;

            switch (property)
            {
                case TCPConnectPropertiesPOS tcp:
                    // The port is appended only when it is nonzero: host 'pos1' with port 2000
                    // gives 'pos1:2000', and port 0 gives 'pos1'. An RS232 port of 3 gives 'COM3'.
                    return tcp.Host + (tcp.Port == 0 ? "" : $":{tcp.Port}");
                case RS232ConnectPropertiesPOS rs232:
                    return $"COM{rs232.Port}";
                default:
                    // A null config or any other property type ends here, so reading connectPath
                    // throws.
                    throw new Exception("Unsupported connection type");
            }
        }

        public bool DeviceConnected { get; set; }
        public bool StayOnConnect { get; set; }
        public string logName = string.Empty;
    }
}
