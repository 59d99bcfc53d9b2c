using CommonClasses.Devices.Search.Core;
using CommonClasses.Devices.Transport;

namespace CommonClasses.Devices.Search.POS
{
    /// <summary>
    /// Пошук POS-терміналу: у мережі (tcp) за портами протоколу або серед USB (COM) пристроїв.
    /// </summary>
    public class POSScanRequest : ScanRequestBase
    {
        public DeviceType DeviceType { get; set; }

        public DeviceModel DeviceModel { get; set; }

        public ProtocolType ProtocolType { get; set; }

        public TransportTypes ConnectType { get; set; }

        /// <summary>
        /// TCP-порт; 0 - порти протоколу (протоколів моделі банку).
        /// </summary>
        public uint Port { get; set; }

        public uint Baudrate { get; set; }

        /// <summary>
        /// IPv4-адреса, підмережу /24 якої шукати; порожня - підмережі мережевих інтерфейсів цього ПК.
        /// </summary>
        public string Host { get; set; }
    }
}
