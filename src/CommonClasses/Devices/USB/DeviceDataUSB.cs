/*
 * Declares an empty internal class DeviceDataUSB with no members.
 */
using CommonClasses.Devices.USB.models;
using CommonClasses.Drivers.Models;

namespace CommonClasses.Devices.USB
{
    class DeviceDataUSB
    {
    }
}
