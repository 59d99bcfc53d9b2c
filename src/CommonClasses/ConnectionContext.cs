/*
 * Holds a connection id and a device id in AsyncLocal statics, so each value follows the current
 * async call chain rather than being shared by all threads.
 */
using System.Threading;

namespace CommonClasses
{
    public class ConnectionContext
    {
        private static readonly AsyncLocal<string> _connectionId = new AsyncLocal<string>();
        private static readonly AsyncLocal<string> _deviceId = new AsyncLocal<string>();

        public static string ConnectionId
        {
            get => _connectionId.Value;
            set => _connectionId.Value = value;
        }

        public static string DeviceId
        {
            get => _deviceId.Value;
            set => _deviceId.Value = value;
        }
    }
}
