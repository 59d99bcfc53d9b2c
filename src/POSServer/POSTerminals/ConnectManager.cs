/*
 * Sends JSON commands to a POS terminal and collects the reply over whichever transport the device
 * settings call for. The constructor builds a ClientTCP or ClientRS232 from the properties type.
 * ExecuteCommand can ping the terminal first, then writes the NUL-terminated ASCII command, waits
 * delayRunNextCommand milliseconds and reads until the reply ends with a zero byte. GetResponse
 * turns those raw bytes into a RootObject. After Dispose the client reference is gone and
 * ExecuteCommand fails with DeviceManagerIsNotInitialized.
 */
using CommonClasses.Devices.POSTerminal.Statuses;
using Newtonsoft.Json;
using CommonClasses;
using Serilog;
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace POSServer.POSTerminals
{
    class ConnectManager : IDisposable
    {

        /// <summary>
        /// Pause in milliseconds between writing a command and starting to read the reply; zero or
        /// a negative value skips the pause.
        /// </summary>
        public int delayRunNextCommand = 3000;
        private BaseClient client;
        private bool pingBeforeCommand = false;
        public ConnectManager(CommonClasses.Devices.POSDeviceDTO deviceDTO, int readTimeOut, bool pingDeviceBeforeCommand = false)
        {
            Log.Information($"Start initialization manager");
            pingBeforeCommand = pingDeviceBeforeCommand;
            switch (deviceDTO.Properties)
            {
                // Both serial property types share ClientRS232, which reads its own settings from
                // the same DTO; only the serial clients receive readTimeOut.
                case CommonClasses.Devices.Transport.ConnectProperties.POS.TCPConnectPropertiesPOS:
                    {
                        client = new ClientTCP(deviceDTO);
                        break;
                    }
                case CommonClasses.Devices.Transport.ConnectProperties.POS.RS232ConnectPropertiesPOS:
                    {
                        client = new ClientRS232(deviceDTO, readTimeOut);
                        break;
                    }
                case CommonClasses.Devices.Transport.ConnectProperties.POS.LinuxRS232ConnectPropertiesPOS:
                    {
                        client = new ClientRS232(deviceDTO, readTimeOut);
                        break;
                    }
                default:
                    {
                        throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.ArgumentError, JsonConvert.SerializeObject(deviceDTO));
                    }
            }
            Log.Information($"Manager is created");
        }

        public void Dispose()
        {
            if (client != null)
            {
                client = null;
            }
            Log.Information($"Manager disposed");
        }

        public RootObject GetResponse(byte[] responseData)
        {
            RootObject result = null;
            try
            {
                // Decoding is ASCII, so bytes above 127 become '?', and the trailing NUL
                // terminator stays in the string passed to the JSON parser.
                string resultData = Encoding.ASCII.GetString(responseData);
                try
                {
                    result = JsonConvert.DeserializeObject<RootObject>(resultData);
                }
                catch (Newtonsoft.Json.JsonReaderException)
                {
                    throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.JsonFormatError, resultData);
                }
                catch (Exception _e)
                {
                    throw new ServiceCommandsExceptions(_e);
                }
            }
            catch (Exception e)
            {
                // This outer handler catches everything, so the JsonFormatError exception raised
                // above also reaches the caller wrapped in a new ServiceCommandsExceptions.
                throw new ServiceCommandsExceptions(e);
            }
            return result;
        }

        private bool ServicePing()
        {
            Log.Information($"Start service ping");
            bool _result = false;
            try
            {
                // The command already starts and ends with a NUL, so ExecuteCommandOnTerminal adds
                // no extra terminator.
                byte[] _resultData = ExecuteCommandOnTerminal("\0{\"method\":\"PingDevice\",\"step\":0}\0");
                RootObject _result1 = GetResponse(_resultData);
                if (_result1 != null)
                {
                    // The ping succeeds only when the reply parses to a non-null object whose
                    // error flag is false; any exception leaves the result false.
                    _result = !_result1.error;
                }
            }
            catch (ServiceCommandsExceptions)
            {
                
            }
            catch (Exception e)
            {
                Log.Fatal(e.Message ?? "");
                
            }
            return _result;
        }

        private byte[] ExecuteCommandOnTerminal(string cmd)
        {
            Log.Information($"Start running command on terminal");
            // Each Read pulls at most 10 KiB (10240 bytes); longer replies arrive over several
            // loop passes and are joined in readStream.
            byte[] buffer = new byte[10 * 1024];
            int _count;
            var readStream = new MemoryStream();
            try
            {
                // A zero byte marks the end of a message, so one is appended unless the command
                // already ends with it: "{...}" is sent as its bytes plus 0x00.
                byte[] sentData = Encoding.ASCII.GetBytes(cmd + (cmd.EndsWith("\0") ? "" : "\0"));
                Log.Information($"Write data > \"{Encoding.ASCII.GetString(sentData)}\"");
                try
                {
                    client.Write(sentData, 0, sentData.Length);
                }
                catch (Exception e)
                {
                    throw new ServiceCommandsExceptions(e);
                }
                if (delayRunNextCommand > 0)
                    Thread.Sleep(delayRunNextCommand);
                Log.Information($"Start read data from terminal");
                bool reading = true;
                while (reading)
                {
                    try
                    {
                        if ((_count = client.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            readStream.Write(buffer, 0, _count);
                            // The reply ends when a chunk's last byte is zero; a terminator in the
                            // middle of a chunk does not stop the loop.
                            if (buffer[_count - 1] == 0)
                            {
                                reading = false;
                            }
                            Log.Information($"Data > HEX : " + BitConverter.ToString(buffer, 0, _count));
                        }
                        else
                        {
                            // A zero-length read (for TCP, the peer closing the connection) also
                            // ends the reply and returns whatever arrived so far.
                            reading = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Fatal(e, "Unhandled exception");
                        throw new ServiceCommandsExceptions(e);
                    }
                }
                return readStream.ToArray();
            }
            finally
            {
                if (readStream != null)
                    readStream.Dispose();
            }
        }
        public byte[] ExecuteCommand(string cmd)
        {
            if (client == null)
                throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.DeviceManagerIsNotInitialized);
            // With pinging on, each command costs an extra round trip, including another
            // delayRunNextCommand pause, before the real command is sent.
            if(pingBeforeCommand)
            {
                bool ping = ServicePing();
                if (!ping)
                    throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.DeviceNotFound);
            }
            return ExecuteCommandOnTerminal(cmd);
        }
    }
}
