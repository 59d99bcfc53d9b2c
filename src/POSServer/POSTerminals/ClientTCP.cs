/*
 * Connects to a POS terminal over TCP, using the host and port from the device settings, and
 * serves as ConnectManager's byte transport. The constructor connects synchronously, sets socket
 * and stream timeouts, and caches the network stream that Read and Write use. Any failure in these
 * steps is logged and rethrown as ServiceCommandsExceptions.
 */
using System;
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Devices.POSTerminal.Statuses;
using Newtonsoft.Json;
using Serilog;
using System.Net.Sockets;

namespace POSServer.POSTerminals
{
    class ClientTCP : BaseClient, IDisposable
    {
        string host = string.Empty;
        uint port;
        TcpClient client;
        NetworkStream stream;
        public ClientTCP(CommonClasses.Devices.POSDeviceDTO deviceDTO)
        {
            switch (deviceDTO.Properties)
            {
                case TCPConnectPropertiesPOS properties:
                    {
                        host = properties.Host;
                        port = properties.Port;
                        break;
                    }
                default:
                    {
                        throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.ArgumentError, JsonConvert.SerializeObject(deviceDTO));
                    }
            }
            try
            {
                // This constructor resolves the host and connects before returning, so an
                // unreachable terminal fails here rather than on the first command.
                client = new TcpClient(host, (int)port);
                client.SendTimeout = 30000;
                client.ReceiveTimeout = 60000;
                stream = streamBuffer;
                // Stream timeouts are in milliseconds: a write gives up after 20 s and a read
                // after 50 s without data.
                stream.WriteTimeout = 20000;
                stream.ReadTimeout = 50000;
            }
            catch (Exception e)
            {
                Log.Fatal(e, "Unhandled exception");
                throw new ServiceCommandsExceptions(e);
            }
        }
        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
            }
        }

        public NetworkStream streamBuffer
        {
            get
            {
                if (client == null)
                    return null;
                return client.GetStream();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {

            // Returns 0 once the terminal closes the connection, which ConnectManager treats as
            // the end of a reply.
            return stream.Read(buffer, 0, buffer.Length);
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }
    }
}
