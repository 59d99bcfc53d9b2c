/*
 * Opens a serial link to a POS terminal from device settings and exposes it as a BaseClient byte
 * transport. The constructor picks the port name and speed from one of two property types and
 * opens the port at once with 8 data bits, no parity and one stop bit. Any failure to open is
 * rethrown as ServiceCommandsExceptions. ConnectManager then calls Write and Read on the open
 * port, and Dispose closes and releases it.
 */
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json;
using CommonClasses;
using Serilog;
using System;
using System.IO;
using System.IO.Ports;

namespace POSServer.POSTerminals
{
    class ClientRS232 : BaseClient, IDisposable
    {
        /// <summary>
        /// Stays "commopenauto" unless the constructor finds a port number above zero or a
        /// non-empty port name, in which case it becomes "commopen".
        /// </summary>
        private string mode = "commopenauto";
        private string serialPort = string.Empty;
        private uint baudrate = 115200;
        private string defaultMerchant = string.Empty;
        private SerialPort client = new SerialPort();
        private MemoryStream stream = new MemoryStream();
        public ClientRS232(CommonClasses.Devices.POSDeviceDTO deviceDTO, int readTimeOut)
        {
            switch (deviceDTO.Properties)
            {
                case RS232ConnectPropertiesPOS properties:
                    {
                        // A numeric port maps to a Windows-style name, so Port 3 gives "COM3"; a
                        // port of 0 still yields "COM0".
                        if (properties.Port > 0)
                            mode = "commopen";
                        serialPort = $"COM{properties.Port}";
                        baudrate = properties.Baudrate;
                        defaultMerchant = properties.MerchantId;
                        break;
                    }
                case LinuxRS232ConnectPropertiesPOS properties:
                    {
                        // Linux settings carry the device path as a string, which is used
                        // unchanged as the port name.
                        if (!string.IsNullOrEmpty(properties.Port))
                            mode = "commopen";
                        serialPort = properties.Port;
                        baudrate = properties.Baudrate;
                        defaultMerchant = properties.MerchantId;
                        break;
                    }
                default:
                    {
                        throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.ArgumentError, JsonConvert.SerializeObject(deviceDTO));
                    }
            }


            try
            {
                // This replaces the unopened port from the field initializer; the uint baudrate is
                // cast to int for the SerialPort constructor.
                client = new SerialPort(serialPort, (int)baudrate, Parity.None, 8, StopBits.One);
                client.ReadTimeout = readTimeOut;
                client.Open();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Exception");
                var _dataEx = ex.AdditionalData();
                throw new ServiceCommandsExceptions(_dataEx.ErrorCode, _dataEx.ErrorMessage, _dataEx.ErrorDescription);
            }
        }

        public void Dispose()
        {
            if (client != null)
            {
                if (client.IsOpen)
                {
                    try
                    {
                        Log.Information("Closing COM port");
                        client.Close();
                    }
                    catch (Exception e)
                    {
                        Log.Fatal(e, "Unhandled exception");
                        var _dataEx = e.AdditionalData();
                        throw new ServiceCommandsExceptions(_dataEx.ErrorCode, _dataEx.ErrorMessage, _dataEx.ErrorDescription);
                    }
                }
                client.Dispose();
            }
        }

        public Stream streamBuffer
        {
            get
            {
                if (client == null)
                    return null;
                return client.BaseStream;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {

            // Fills the caller's buffer from index 0 up to its full length and returns the number
            // of bytes actually read; if ReadTimeout expires with no data, SerialPort.Read throws
            // TimeoutException.
            return client.Read(buffer, 0, buffer.Length);
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            client.Write(buffer, offset, count);
        }
    }
}
