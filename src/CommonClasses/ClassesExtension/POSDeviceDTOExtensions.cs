/*
 * Decides whether a newly received POS device description differs from the current one in a way
 * that affects the connection: protocol, connection type, or the transport's address, speed and
 * merchant id. Each connection-properties type has its own private HasChanges, which compares
 * fields pairwise with Equals.
 */
using CommonClasses.Devices;
using CommonClasses.Devices.Transport.ConnectProperties.POS;

namespace CommonClasses.ClassesExtension
{
    public static class POSDeviceDTOExtensions
    {
        public static bool HasImportantChanges(this POSDeviceDTO deviceDTO,POSDeviceDTO? value)
        {
            // A missing new description counts as no change.
            if (value is null)
                return false;
            if (!deviceDTO.Protocol.Equals(value.Protocol))
                return true;
            // Dispatch is on the current properties' type; if the new value holds a different
            // properties type, such as TCP replacing RS232, that alone counts as a change.
            if (deviceDTO.Properties is RS232ConnectPropertiesPOS rs232)
            {
                return value.Properties is not RS232ConnectPropertiesPOS unsupported ||
                       rs232.HasChanges(unsupported);
            }
            if (deviceDTO.Properties is LinuxRS232ConnectPropertiesPOS linuxRs232)
            {
                return value.Properties is not LinuxRS232ConnectPropertiesPOS unsupported ||
                       linuxRs232.HasChanges(unsupported);
            }
            if (deviceDTO.Properties is TCPConnectPropertiesPOS tcp)
            {
                return value.Properties is not TCPConnectPropertiesPOS unsupported ||
                       tcp.HasChanges(unsupported);
            }
            // Current properties of any other type, or null, report no change whatever the new
            // value holds.
            return false;
        }
        private static bool HasChanges (this RS232ConnectPropertiesPOS properties,RS232ConnectPropertiesPOS value)
        {
            // Only port, baud rate and merchant id are compared; any other fields of the
            // properties object are ignored.
            if (!properties.Port.Equals(value.Port))
                return true;
            if (!properties.Baudrate.Equals(value.Baudrate))
                return true;
            if (!properties.MerchantId.Equals(value.MerchantId))
                return true;
            return false;
        }
        private static bool HasChanges (this LinuxRS232ConnectPropertiesPOS properties,LinuxRS232ConnectPropertiesPOS value)
        {
            if (!properties.Port.Equals(value.Port))
                return true;
            if (!properties.Baudrate.Equals(value.Baudrate))
                return true;
            if (!properties.MerchantId.Equals(value.MerchantId))
                return true;
            return false;
        }
        /// <summary>
        /// E.g. equal host and port with a different merchant id returns true.
        /// </summary>
        private static bool HasChanges(this TCPConnectPropertiesPOS properties, TCPConnectPropertiesPOS value)
        {
            if (!properties.Host.Equals(value.Host))
                return true;
            if (!properties.Port.Equals(value.Port))
                return true;
            if (!properties.MerchantId.Equals(value.MerchantId))
                return true;
            return false;
        }
    }
}
