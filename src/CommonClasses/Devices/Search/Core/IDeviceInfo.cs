/*
 * Describes a found device, exposing only its display name.
 */
using CommonClasses.Devices.Transport.ConnectProperties;

namespace CommonClasses.Devices.Search.Core
{
    public interface IDeviceInfo
	{
        /// <summary>
        /// Device Name
        /// </summary>
        string DeviceName { get; }
    }
}
