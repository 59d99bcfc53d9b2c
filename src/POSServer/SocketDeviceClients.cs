/*
 * Keeps a shared list of devices served over TCP, each described by its protocol, address, port
 * and TcpClient. Add and Remove change the list under one lock.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using Serilog;
using CommonClasses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace POSServer
{
    /// <summary>
    /// Список устройств, обслуживаемых через TCP-соединения.
    /// </summary>
    class SocketDeviceClients
    {
        public class SocketDevice
        {
            public CommonClasses.ProtocolType ProtocolType;

            public string IP;

            public int Port;

            public TcpClient Client;
        }


        /// <summary>
        /// Список устройств, обслуживаемых через TCP-соединения...
        /// </summary>
        public List<SocketDevice> SocketDevices = new List<SocketDevice>();
        /// <summary>
        /// Add and Remove both lock on this object, so concurrent callers never change the list at
        /// the same moment.
        /// </summary>
        public object objDevice = new object();
        public void Add(SocketDevice socketDevice)
        {
            lock (objDevice)
            {
                SocketDevices.Add(socketDevice);
            }
        }

        public void Remove(SocketDevice socketDevice)
        {
            lock (objDevice)
            {
                // SocketDevice does not override Equals, so this removes the first entry that is
                // the same instance. A device that is not in the list leaves it unchanged.
                SocketDevices.Remove(socketDevice);
            }
        }
    }
}
