/*
 * Collects the devices that one scanner found, tagged with that scanner's connection type.
 */
using System.Collections.Generic;

namespace CommonClasses.Devices.Search.Core
{
    /// <summary>
    /// Devices one scanner found over its connection type.
    /// </summary>
    public class FoundDevices
    {
        /// <summary>
        /// Adds to a List&lt;T&gt; are not synchronized, so NetworkScanner's parallel scan locks on
        /// this object around AddDevice.
        /// </summary>
        private readonly List<DeviceInfoBase> _devices = new List<DeviceInfoBase>();

        public ConnectType ConnectType { get; }

        /// <summary>
        /// A view of the same list, not a copy.
        /// </summary>
        public IReadOnlyList<DeviceInfoBase> Devices => _devices;

        public FoundDevices(ConnectType connectType)
        {
            ConnectType = connectType;
        }

        public void AddDevice(DeviceInfoBase device)
        {
            _devices.Add(device);
        }
    }
}
