/*
 * Drives a card payment terminal by sending it null-terminated JSON commands and turning its JSON
 * replies into the response objects the POS server expects. Each terminal operation builds a
 * command string and passes it to RunCommand. RunCommand picks a TCP socket or a serial port from
 * the device configuration, and the caller then hands the reply text left in ResponseData to
 * Response for parsing. ResponseData and errorResponse are instance fields shared by the transport
 * and parsing steps, so they must be read right after RunCommand, before the next command resets
 * them. Ping and Identify go through ConnectManager instead, and GetAcquirers opens its own TCP
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Localization;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using Serilog;
using Serilog.Core;
using WebSocketSharp;

namespace POSServer.POSTerminals
{
    /// <summary>
    /// Implements the POSInterfaceBase operations for one terminal. The device configuration given
    /// to the constructor decides the transport, the port settings, the delay between commands and
    /// whether a serial ping comes before each command. A command's reply and error are kept in
    /// instance fields rather than returned, so commands on one instance are meant to run one after
    /// another.
    /// </summary>
    class PrivatJSON : POSInterfaceBase
    {
        /// <summary>
        /// Device identifier copied from the configuration by the second constructor and used as
        /// the prefix of the WebSocket close log line; it stays empty with the parameterless
        /// constructor.
        /// </summary>
        public string id { get; set; } = string.Empty;
        public string id_process { get; set; } = string.Empty;
        /// <summary>
        /// Base name of this driver's log file, supplied to the base class.
        /// </summary>
        public override string LogFileName => @"pbjson";
        /// <summary>
        /// Chooses the language of the TerminalStatuses descriptions and additional texts put into
        /// failure responses; Ukrainian unless a caller changes it.
        /// </summary>
        public CommonClasses.Language Language { get; set; } = CommonClasses.Language.Uk;

        private string PathToLogs;
        private readonly POSDeviceDTO _deviceConfig;
        /// <summary>
        /// Transport keyword derived from the type of the connection properties. A TCP
        /// configuration gives commopentcp. A serial configuration gives commopen when a port is
        /// set (RS232 port 3, or a non-blank Linux port name) and commopenauto when it is 0 or
        /// blank. RunCommand only singles out commopentcp; both other values take the serial path.
        /// </summary>
        private string Mode
        {
            get
            {
                switch (_deviceConfig?.Properties)
                {
                    case null:
                      
                        return "commopenauto";
                    case TCPConnectPropertiesPOS _:
                        return  "commopentcp";
                    case RS232ConnectPropertiesPOS rs232:
                        return rs232.Port != 0 ? "commopen" : "commopenauto";
                    case LinuxRS232ConnectPropertiesPOS lrs:
                        return !string.IsNullOrWhiteSpace(lrs.Port) ? "commopen" : "commopenauto";
                    default:
                       break;
                }
                // Reached for property types not matched above.
                return  "commopenauto";
            }
        }
        /// <summary>
        /// Host of the TCP configuration, or the loopback address for any other configuration.
        /// </summary>
        private string IP => (_deviceConfig?.Properties as TCPConnectPropertiesPOS)?.Host ?? "127.0.0.1";
        /// <summary>
        /// TCP port of the configuration, 2000 when the configuration is not TCP.
        /// </summary>
        private uint PortIP => (_deviceConfig?.Properties as TCPConnectPropertiesPOS)?.Port ?? 2000;
        /// <summary>
        /// Boxes whichever port the serial configuration holds: the RS232 port number, otherwise
        /// the Linux port string, otherwise the int literal 1. When a cast fails, the null nullable
        /// value boxes to null, so the ?? chain moves on to the next candidate.
        /// </summary>
        private object SerialPort => (object)(_deviceConfig?.Properties as RS232ConnectPropertiesPOS)?.Port ?? (object)(_deviceConfig?.Properties as LinuxRS232ConnectPropertiesPOS)?.Port ?? 1;
        /// <summary>
        /// Turns SerialPort into the name passed to System.IO.Ports.SerialPort. A uint port 4
        /// becomes COM4 and a string is used as given. Anything else, including the int fallback 1
        /// from SerialPort, ends at the COM1 default, which gives the same name.
        /// </summary>
        private string SerialPortName
        {
            get
            {
                switch (SerialPort)
                {
                    case uint port:
                        return $"COM{port}";
                    case string s:
                        return s;
                    default:
                       break;
                }
                return "COM1";
                
            }
        }
        /// <summary>
        /// Baud rate from either serial configuration type, 115200 when neither applies.
        /// </summary>
        private uint BaudRate => (_deviceConfig?.Properties as RS232ConnectPropertiesPOS)?.Baudrate ?? (_deviceConfig?.Properties as LinuxRS232ConnectPropertiesPOS)?.Baudrate ?? 115200;
        /// <summary>
        /// True for DeviceModel.none and three other listed models, and SendCommandToCOM then sends
        /// a PingDevice request before the real command. With no configuration every comparison is
        /// false, because a null model never equals an enum value.
        /// </summary>
        private bool runPingBeforeCommand
        {
            get
            {
                return _deviceConfig?.Model == DeviceModel.none || _deviceConfig?.Model == DeviceModel.PAX_A930 ||
                       _deviceConfig?.Model == DeviceModel.Verifone_V520 || _deviceConfig?.Model == DeviceModel.Ingenico_All;
            }
        }

        /// <summary>
        /// Text of the last complete reply without its terminating null byte. RunCommand and
        /// SendCommandToCOM clear it, the transport methods fill it, and callers pass it to
        /// Response right after RunCommand returns true.
        /// </summary>
        private string ResponseData = string.Empty;
        /// <summary>
        /// Error details of the last failed transport step. The transport catch blocks set success
        /// to true, which here means that details were recorded. Purchase, Refund and
        /// GetTerminalInfo test that flag after RunCommand returns false, to build a failure with
        /// the recorded code and text.
        /// </summary>
        private CommonClasses.ErrorResponse errorResponse = new CommonClasses.ErrorResponse();

        /// <summary>
        /// Read only by BreakCurrentCommand in this class.
        /// </summary>
        public bool connected { get; set; }
        private bool breakCurrentCommand { get; set; }
        /// <summary>
        /// Delay in milliseconds slept before each command is written and, on the serial path,
        /// again before reading. It is 3000 for DeviceModel.none and the three models listed, and
        /// 1000 for any other model or no configuration. On serial the sleeps add up: 2 × 3000 = 6
        /// s per command, plus one more when a ping goes first.
        /// </summary>
        private int waitTimeNextCommand
        {
            get
            {
                return _deviceConfig?.Model == DeviceModel.none || _deviceConfig?.Model == DeviceModel.Verifone_All ||_deviceConfig?.Model == DeviceModel.Verifone_V520 || _deviceConfig?.Model == DeviceModel.Verifone_V675 ? 3000 : 1000;
            }
        }

        /// <summary>
        /// Read timeout in milliseconds (180000, three minutes) used for serial commands started by
        /// RunCommand and for ConnectManager in Ping and Identify.
        /// </summary>
        private int _readTimeOut = 180000;

        /// <summary>
        /// Creates a driver without configuration, so all connection settings take their defaults.
        /// </summary>
        public PrivatJSON(string pathToLogs = null)
        {
            PathToLogs = pathToLogs;
        }

        /// <summary>
        /// deviceConfig must not be null here, because its Id is read directly.
        /// </summary>
        public PrivatJSON(POSDeviceDTO deviceConfig, string pathToLogs = null)
        {
            _deviceConfig = deviceConfig;
            PathToLogs = pathToLogs;
            id = deviceConfig.Id;
            // Logs the inter-command delay chosen from the configured model.
            Log.Information($"Wait before run next command > {waitTimeNextCommand} ms");
        }

        /// <summary>
        /// REST client created by CreateClient and used only by SendCommand.
        /// </summary>
        private RestClient client;
        private WebSocket webSocket;

        /// <summary>
        /// Must run before SendCommand; each call replaces the client with one bound to the given
        /// base URL.
        /// </summary>
        private void CreateClient(string url)
        {
            client = new RestClient(url);
        }

        /// <summary>
        /// Produces text that can sit between double quotes in the hand-built JSON commands.
        /// JsonConvert.ToString returns a complete quoted JSON string literal with escapes applied,
        /// and cutting the first and last characters removes the surrounding quotes. For example,
        /// the input ab"c yields ab\"c, and null yields an empty string.
        /// </summary>
        private static string EscapeJson(string value)
        {
            var quoted = JsonConvert.ToString(value ?? string.Empty);
            return quoted.Substring(1, quoted.Length - 2);
        }
        /// <summary>
        /// Posts cmd as the JSON body of a request to the client made by CreateClient. Nothing is
        /// returned to the caller, and any exception, including one from a client that was never
        /// created, is only logged.
        /// </summary>
        private void SendCommand([MarshalAs(UnmanagedType.LPWStr)] string cmd)
        {
            try
            {
                var request = new RestRequest();
                request.AddJsonBody(cmd);

                RestResponse response = client.Post(request);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                }
                else if ((int)response.StatusCode == 0)
                {
                }
                else
                {
                }
            }
            catch (Exception e)
            {
                Log.Fatal(e, "Unhandled exception");
            }
        }
        /// <summary>
        /// Метод реализует выполнение команды по TCP/IP или через COM-порт
        /// </summary>
        /// <param name="cmd">Текст команды для отправки POS-терминалу</param>
        /// <returns>true в случае успеха, false - в случае возникновения исключения</returns>
        private bool RunCommand([MarshalAs(UnmanagedType.LPWStr)] string cmd)
        {
            Log.Information($"Run command > {cmd}");
            byte[] data;
            // Collects reply bytes across reads in the TCP branch.
            MemoryStream responseDataArray = new MemoryStream();
            bool result = true;
            // Both shared fields are reset first, so the caller never reads the reply or error
            // left by a previous command; the errorResponse checks in Purchase and the others rely
            // on it describing only this call.
            ResponseData = string.Empty;
            errorResponse = new ErrorResponse();

            try
            {
                switch (Mode)
                {
                    case "commopentcp":
                        // A new TCP connection is opened for each command and disposed, with its
                        // stream, when the block ends.
                        using (TcpClient client = new TcpClient(IP, (int)PortIP))
                        {
                            // Socket timeouts of 60 s for sending and 180 s for receiving; the
                            // stream timeouts set below are 5 s shorter.
                            client.SendTimeout = 60000;
                            client.ReceiveTimeout = 3 * 60000;

                            // Bytes already waiting on the new connection are read and dropped, so
                            // they cannot be taken as part of this command's reply.
                            int availableBytes = client.Client.Available;
                            if (availableBytes > 0)
                            {
                                data = new byte[availableBytes];
                                client.Client.Receive(data, 0, availableBytes, SocketFlags.None);
                            }
                            using (NetworkStream ns = client.GetStream())
                            {
                                // Second drain through the stream, in chunks of up to 100 KB, for
                                // anything still pending; the bytes read are discarded.
                                while (ns.DataAvailable)
                                {
                                    data = new Byte[102400];
                                    ns.Read(data, 0, data.Length);
                                }
                                try
                                {
                                    // (3 × 60 − 5) × 1000 = 175000 ms for reads and (60 − 5) ×
                                    // 1000 = 55000 ms for writes.
                                    ns.ReadTimeout = (3 * 60 - 5) * 1000;
                                    ns.WriteTimeout = (60 - 5) * 1000;

                                    bool processing = true;

                                    // Pause before writing, so consecutive commands reach the
                                    // terminal at least waitTimeNextCommand apart.
                                    Thread.Sleep(waitTimeNextCommand);
                                    // Messages are framed by a trailing null byte, added unless
                                    // cmd already ends with one, so commands built with \0 are not
                                    // terminated twice. Encoding.ASCII turns any non-ASCII
                                    // character into a question mark.
                                    data =
                                        Encoding.ASCII.GetBytes(cmd + (cmd.EndsWith("\0") ? "" : "\0"));
                                    Log.Information($"Write data > \"{Encoding.ASCII.GetString(data)}\"");
                                    ns.Write(data, 0, data.Length);
                                    data = new Byte[102400];
                                    Log.Information($"Start read data from TCP/IP");

                                    // Start of the 180-second wait. The clock is not reset when
                                    // bytes arrive, so the limit counts from the write, not from
                                    // the last byte received.
                                    DateTime timeStart = DateTime.Now;
                                    while (processing)
                                    {
                                        int pendingBytes = client.Available;
                                        if (pendingBytes > 0)
                                        {
                                            // Reading no more than what is pending, capped at the
                                            // 100 KB buffer, keeps Read from blocking for a full
                                            // buffer.
                                            int readLen = Math.Min(pendingBytes, data.Length);

                                            int bytes = ns.Read(data, 0, readLen);
                                            if (bytes > 0)
                                            {
                                                responseDataArray.Write(data, 0, bytes);
                                                // The reply is complete when the last collected byte
                                                // is the null terminator. GetBuffer is indexed by
                                                // Length because its array can be longer than the
                                                // data written. A null that is not the last byte of
                                                // a chunk does not stop the loop.
                                                if (responseDataArray.GetBuffer()[responseDataArray.Length - 1] == (byte)'\0')
                                                    processing = false;
                                                Log.Information($"Data > HEX : {BitConverter.ToString(data.Take(bytes).ToArray())}");
                                            }
                                        }
                                        else
                                        {
                                            // With nothing pending, polling goes on until 180
                                            // seconds have passed since timeStart. Leaving here
                                            // without an exception keeps result true even if no
                                            // reply arrived.
                                            processing = (DateTime.Now - timeStart).TotalSeconds <= 180;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Fatal(e, "Unhandled exception");
                                    result = false;

                                    // AdditionalData maps the exception to an error code, message
                                    // and description, which are stored for the caller; success =
                                    // true marks the record as filled.
                                    var additionalData = e.AdditionalData();
                                    errorResponse.success = true;
                                    errorResponse.code = additionalData.ErrorCode;
                                    errorResponse.description = additionalData.ErrorMessage;
                                    errorResponse.error = additionalData.ErrorDescription;
                                }

                                // Whatever arrived is decoded, including a reply cut off by the
                                // timeout.
                                if (responseDataArray.Length > 0)
                                {
                                    try
                                    {
                                        data = responseDataArray.GetBuffer();
                                        // Drops the terminator when it is present: 6 collected
                                        // bytes ending in a null decode as 5 bytes of UTF-8. A
                                        // reply without a terminator is decoded whole.
                                        long fixLength = (data[responseDataArray.Length - 1] == '\0') ? responseDataArray.Length - 1 : responseDataArray.Length;
                                        ResponseData = Encoding.UTF8.GetString(data, 0, (int) fixLength);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Fatal(e, "Unhandled exception");
                                        result = false;

                                        var additionalData = e.AdditionalData();
                                        errorResponse.success = true;
                                        errorResponse.code = additionalData.ErrorCode;
                                        errorResponse.description = additionalData.ErrorMessage;
                                        errorResponse.error = additionalData.ErrorDescription;
                                    }
                                }
                            }
                        }

                        break;
                    default:
                        // commopen and commopenauto both go to the serial port with the 180 s read
                        // timeout. Its return value is passed back directly, and the outer result
                        // is not used.
                        return SendCommandToCOM(cmd, _readTimeOut);
                }
            }
            catch (Exception e)
            {
                result = false;
                Log.Fatal(e, "Unhandled exception");

                var additionalData = e.AdditionalData();
                errorResponse.success = true;
                errorResponse.code = additionalData.ErrorCode;
                errorResponse.description = additionalData.ErrorMessage;
                errorResponse.error = additionalData.ErrorDescription;
            }

            return result;
        }

        /// <summary>
        /// Reads from an already open port into a growing buffer until a chunk ends with a null
        /// byte. It then splits the collected bytes into null-separated messages and tries to parse
        /// each as RootObject, ignoring parse errors. ResponseData gets all collected text minus
        /// the final byte. SerialPort.Read blocks until at least one byte is available and throws
        /// TimeoutException after the port's ReadTimeout, so a timeout ends in the catch with
        /// false.
        /// </summary>
        private bool WaitResponseFromCOM(SerialPort client, int timeout)
        {
            bool result = true;
            MemoryStream responseDataArray = new MemoryStream();
            try
            {
                var data = new Byte[102400];
                bool processing = true;

                Log.Information($"Start read data from COM port");
                while (processing)
                {
                    int bytes = client.Read(data, 0, data.Length);
                    Log.Information($"Read {bytes} bytes");
                    if (bytes > 0)
                    {
                        responseDataArray.Write(data, 0, bytes);
                        if (responseDataArray.GetBuffer()[responseDataArray.Length - 1] == (byte)'\0')
                            processing = false;
                        Log.Information($"Data > HEX : {BitConverter.ToString(data.Take(bytes).ToArray())}");
                    }
                    else
                    {
                        Log.Information($"Read data {Encoding.UTF8.GetString(responseDataArray.GetBuffer(), 0, (int)responseDataArray.Length - 1)}");
                        processing = false;
                    }

                    if (!processing)
                    {
                        // Removing the last byte before splitting keeps the final terminator from
                        // producing an empty element: A\0B\0 becomes A\0B and splits into A and B.
                        var dataList = Encoding.UTF8.GetString(responseDataArray.GetBuffer(), 0, (int) responseDataArray.Length - 1).Split('\0');
                        foreach (var dataString in dataList)
                        {
                            try
                            {
                                RootObject root = JsonConvert.DeserializeObject<RootObject>(dataString);
                                var progress = root.method.Equals("ServiceMessage");
                                var waitingAnswer = root.@params;
                            }
                            catch (JsonReaderException jsonReaderException)
                            {
                                
                            }
                            catch (Exception e)
                            {
                            }
                        }
                    } 
                }

                // Length − 1 drops the final byte, which is the terminator when the loop stopped
                // on one.
                ResponseData = Encoding.UTF8.GetString(responseDataArray.GetBuffer(), 0, (int)responseDataArray.Length - 1);
            }
            catch (Exception e)
            {
                Log.Fatal(e, "Unhandled exception");
                result = false;

                var additionalData = e.AdditionalData();
                errorResponse.success = true;
                errorResponse.code = additionalData.ErrorCode;
                errorResponse.description = additionalData.ErrorMessage;
                errorResponse.error = additionalData.ErrorDescription;
            }

            return result;
        }

        /// <summary>
        /// Opens the configured serial port for this one command, optionally pings the terminal,
        /// writes the null-terminated command, reads until the reply ends with a null byte and
        /// closes the port. Returns false when the ping fails or any step throws; the reply is left
        /// in ResponseData.
        /// </summary>
        private bool SendCommandToCOM([MarshalAs(UnmanagedType.LPWStr)] string cmd, int readTimeOut = 120000)
        {
            bool result = true;
            // Cleared here so that a failed or silent command leaves no earlier reply behind; Ping
            // relies on it being empty when the terminal does not answer.
            ResponseData = string.Empty;

            SerialPort client = null;

            try
            {
                Log.Information($"Opening serial port {SerialPortName}");
                // 8 data bits, no parity and one stop bit at the configured baud rate.
                client = new SerialPort(SerialPortName, (int)BaudRate, Parity.None, 8, StopBits.One);

                // Applies to each Read call: a read that waits longer than readTimeOut ms without
                // a byte throws TimeoutException. Ping reuses the same value as its overall limit.
                client.ReadTimeout = readTimeOut;
                client.Open();
                // Stale input is discarded before the ping so old bytes cannot complete the ping
                // reply.
                client.DiscardInBuffer();
                // When the ping fails, the port is closed and false is returned without sending
                // the command. errorResponse holds details only if the ping threw; otherwise it
                // stays as RunCommand reset it.
                if (runPingBeforeCommand && !Ping(client))
                {
                    Log.Information($"Closing COM port");
                    client.Close();
                    return false;
                }
                // Buffers are cleared again so leftovers of the ping exchange are not read as the
                // command's reply.
                client.DiscardInBuffer();
                client.DiscardOutBuffer();
                MemoryStream responseDataArray = new MemoryStream();
                responseDataArray.SetLength(0);
                try
                {
                    // Two pauses surround the write, one before sending and one before the first
                    // read, giving the terminal time to start answering.
                    Thread.Sleep(waitTimeNextCommand);
                    bool processing = true;
                    var data = Encoding.ASCII.GetBytes(cmd + (cmd.EndsWith("\0") ? "" : "\0"));
                    Log.Information($"Write data > \"{Encoding.ASCII.GetString(data)}\"");
                    client.Write(data, 0, data.Length);
                    data = new Byte[102400];

                    Thread.Sleep(waitTimeNextCommand);
                    Log.Information($"Start read data from COM port");
                    // The loop has no timer of its own. It ends when a chunk completes the
                    // null-terminated reply or when Read throws, such as TimeoutException after
                    // readTimeOut ms with no data.
                    while (processing)
                    {
                        int bytes = client.Read(data, 0, data.Length);
                        Log.Information($"Read {bytes} bytes");
                        if (bytes > 0)
                        {
                            responseDataArray.Write(data, 0, bytes);
                            if (responseDataArray.GetBuffer()[responseDataArray.Length - 1] == (byte) '\0')
                            {
                                // ResponseData is set only once the terminator arrives, so a reply
                                // cut off by an exception leaves it empty; the terminator itself
                                // is excluded.
                                ResponseData = Encoding.UTF8.GetString(responseDataArray.GetBuffer(), 0, (int) responseDataArray.Length - 1);
                                processing = false;
                            }
                            Log.Information($"Data > HEX : {BitConverter.ToString(data.Take(bytes).ToArray())}");
                        }
                    }

                    Log.Information($"Read data {Encoding.UTF8.GetString(responseDataArray.GetBuffer(), 0, (int)responseDataArray.Length - 1)}");
                }
                catch (Exception e)
                {
                    Log.Fatal(e, "Unhandled exception");

                    // On failure the partial bytes collected so far are logged in hex for
                    // diagnosis.
                    if (responseDataArray.Length > 0)
                    {
                        Log.Information($"Data > HEX : {BitConverter.ToString(responseDataArray.GetBuffer())}");
                    }

                    result = false;

                    var additionalData = e.AdditionalData();
                    errorResponse.success = true;
                    errorResponse.code = additionalData.ErrorCode;
                    errorResponse.description = additionalData.ErrorMessage;
                    errorResponse.error = additionalData.ErrorDescription;
                }
                finally
                {
                    // Closes the port after both success and failure of the exchange. The outer
                    // finally below covers exceptions thrown before this try, such as from
                    // DiscardInBuffer, while the port may already be open.
                    Log.Information($"Closing COM port");
                    try
                    {
                        client.Close();
                    }
                    catch (Exception e)
                    {
                        Log.Fatal(e, "Unhandled exception");
                        result = false;

                        var additionalData = e.AdditionalData();
                        errorResponse.success = true;
                        errorResponse.code = additionalData.ErrorCode;
                        errorResponse.description = additionalData.ErrorMessage;
                        errorResponse.error = additionalData.ErrorDescription;
                    }

                }
            }
            catch (Exception e)
            {
                Log.Fatal(e, "Unhandled exception");

                result = false;
                var additionalData = e.AdditionalData();
                errorResponse.success = true;
                errorResponse.code = additionalData.ErrorCode;
                errorResponse.description = additionalData.ErrorMessage;
                errorResponse.error = additionalData.ErrorDescription;
            }
            finally
            {
                if (client != null && client.IsOpen)
                {
                    try
                    {
                        Log.Information($"Closing COM port");
                        client.Close();
                    }
                    catch (Exception e)
                    {
                        Log.Fatal(e, "Unhandled exception");

                        result = false;

                        var additionalData = e.AdditionalData();
                        errorResponse.success = true;
                        errorResponse.code = additionalData.ErrorCode;
                        errorResponse.description = additionalData.ErrorMessage;
                        errorResponse.error = additionalData.ErrorDescription;
                    }
                }
            }

            // This final check only logs whether the port ended up closed; it does not change
            // result.
            if (client != null && client.IsOpen)
                Log.Fatal("COM port closing description");
            else
                Log.Information("COM port is close");

            return result;
        }

        /// <summary>
        /// Static, so OnMessage handling is serialized across all instances of this class, not just
        /// within one.
        /// </summary>
        private static object lockSocket = new object();

        private void WebSocket_OnOpen(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Logs the close code and reason, prefixed with the device id.
        /// </summary>
        private void WebSocket_OnClose(object sender, CloseEventArgs e)
        {
            try
            {
                Serilog.Log.Debug($"{id}: ({e.Code}) {e.Reason}");
            }
            catch (Exception ex)
            {
                Serilog.Log.Fatal(ex, "Unhandled exception");
            }
        }

        /// <summary>
        /// Handles text frames under lockSocket. Binary frames decode to an empty string and are
        /// ignored, and the BUSY marker returns early. Any other text is parsed as JSON, and a
        /// parse failure is logged as fatal.
        /// </summary>
        private void WebSocket_OnMessage(object sender, MessageEventArgs e)
        {
            lock (lockSocket)
            {
                try
                {
                    var data = e.IsText ? Encoding.UTF8.GetString(e.RawData) : "";

                    if (!string.IsNullOrEmpty(data))
                    {
                        if (data == "<b>BUSY!</b>")
                        {
                            return;
                        }

						Newtonsoft.Json.JsonConvert.DeserializeObject(data);
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Fatal(ex, "Unhandled exception");
                }
            }
        }

        private void WebSocket_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
        }

        /// <summary>
        /// Turns one reply string into the object the callers inspect and returns whether parsing
        /// succeeded. On true, responseDTO is a BaseResponseDTO for ordinary replies and for a
        /// deviceBusy message, a List&lt;Merchant&gt; for the two merchant list messages, or a
        /// Dictionary for other service messages. On false it is a BaseResponseDTO with success
        /// false and an error code. An empty or whitespace reply throws before the try, so that
        /// exception reaches the caller.
        /// </summary>
        private bool Response(string responseData, out object responseDTO)
        {
            Log.Information("Start run command \"Response()\"");
            Log.Information($"Response data > {responseData}");

            if (string.IsNullOrWhiteSpace(responseData))
            {
                throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.ValueIsNullOrEmpty,
                    "Отримано пусту відповідь від терміналу.");
            }

            // Default result; replaced below for service messages.
            responseDTO = new BaseResponseDTO();

            try {
                // RootObject exposes method, params (a string-to-string map), error and
                // errorDescription. A reply without a method makes the Equals call throw, which
                // the generic catch turns into a false result.
                RootObject root = JsonConvert.DeserializeObject<RootObject>(responseData);
                var isMessage = root.method.Equals("ServiceMessage");
                
                // A reply with neither parameters nor an error description counts as a format
                // error. The thrown exception is caught by the generic catch below, so the method
                // returns false rather than throwing.
                if (root.@params == null && root.errorDescription == null)
                {
                    Log.Fatal($"JSON description data > " + responseData);
                    throw ExceptionExtension.GetServiceCommandException(
                        TerminalStatuses.JsonFormatError, null);
                }
                else
                {
                    // An empty params object is likewise turned into a ValueIsNullOrEmpty failure
                    // through the generic catch.
                    if (root.@params != null && root.@params.Count == 0)
                        throw ExceptionExtension.GetServiceCommandException(
                            TerminalStatuses.ValueIsNullOrEmpty, null);
                    else
                        try
                        {
                            (responseDTO as BaseResponseDTO).success = !root.error;
                            // When params is absent and only errorDescription is given,
                            // ContainsKey throws and control moves to the inner catch; a
                            // non-numeric responseCode makes int.Parse throw the same way.
                            if (root.@params.ContainsKey("responseCode"))
                                (responseDTO as BaseResponseDTO).code = int.Parse(root.@params["responseCode"]);
                            (responseDTO as BaseResponseDTO).error = root.errorDescription;

                            // A nonzero response code overrides the error flag: error false with
                            // responseCode 05 gives success false and code 5. Code 0 keeps success
                            // as derived from error.
                            if ((responseDTO as BaseResponseDTO).success && (responseDTO as BaseResponseDTO).code > 0)
                                (responseDTO as BaseResponseDTO).success = false;
                        }
                        catch (Exception e)
                        {
                            // The inner catch fills in failure details only when the reply itself
                            // is flagged as an error. For a non-message reply it reads
                            // responseCode again, and if params is missing that read throws on to
                            // the generic catch.
                            if (root.error)
                            {
                                (responseDTO as BaseResponseDTO).success = false;
                                (responseDTO as BaseResponseDTO).error = root.errorDescription;
                                if (!isMessage)
                                {
                                    if (root.@params.ContainsKey("responseCode"))
                                        (responseDTO as BaseResponseDTO).code = int.Parse(root.@params["responseCode"]);
                                }
                            }
                        }

                    // Service messages are dispatched on msgType; a missing msgType throws
                    // KeyNotFoundException, handled by the generic catch.
                    if (isMessage)
                    {
                        switch (root.@params["msgType"])
                        {
                            // Both list messages build a merchant list from every parameter except
                            // msgType, with the key as id and the value as name. A key matching a
                            // reserved id takes the fixed label from GetReservedMerchants instead.
                            // For example, params {msgType, 1: Shop, 5: x} give merchant 1 named
                            // Shop and merchant 5 with the reserved label for id 5.
                            case "getMaskList": 
                            case "getMerchantList":
                                responseDTO = new List<Merchant>();
                                var reservedMerchants = GetReservedMerchants();
                                foreach (var param in root.@params)
                                {
                                    if (!param.Key.Equals("msgType"))
                                    {
                                        var name = param.Value;
                                        try
                                        {
                                            var _name = reservedMerchants.FirstOrDefault(s => s.id == param.Key)?.name;
                                            if (!string.IsNullOrWhiteSpace(_name))
                                                name = _name;
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Fatal(e.Message);
                                        }
                                        (responseDTO as List<Merchant>).Add(new Merchant() {id = param.Key, name = name});
                                    }
                                }
                                break;
                            
                            // A busy notice becomes a ready-made failure DTO, yet Response still
                            // returns true, so callers receive it as a BaseResponseDTO and pass it
                            // on unchanged.
                            case "deviceBusy":
                                responseDTO = new BaseResponseDTO()
                                {
                                    success = false, 
                                    code = TerminalStatuses.DeviceBusy.Code(),
                                    error = TerminalStatuses.DeviceBusy.Description(Language),
                                    msg = TerminalStatuses.DeviceBusy.DescriptionAdditional(Language)
                                };
                                break;
                            // Other service messages keep their msgType and the raw reply text;
                            // Purchase, Refund and GetTerminalInfo map them to failures.
                            default:
                                responseDTO = new Dictionary<string, object>()
                                {
                                    {"msgType", root.@params["msgType"]}, 
                                    {"result", responseData}
                                };
                                break;
                        }
                    }
                    else
                    {
                        // For an ordinary reply, fields are copied from params into result only
                        // where the key is present, and other fields keep their defaults.
                        if ((responseDTO as BaseResponseDTO).result == null)
                            (responseDTO as BaseResponseDTO).result = new ResponseDTO();

                        var _result = (responseDTO as BaseResponseDTO).result;
                        // The amount is converted to minor units. With a dot or comma it is read
                        // as major units: 12.50 or 12,5 gives 1250, and the uint cast cuts
                        // fractions below one minor unit, so 1.005 gives 100. Without a separator
                        // the digits are already minor units, so 1250 stays 1250.
                        // AllowDecimalPoint rejects a sign, and that parse failure ends in the
                        // generic catch.
                        if (root.@params.ContainsKey("amount") && !string.IsNullOrWhiteSpace(root.@params["amount"]))
                        {
                            if (root.@params["amount"].Contains(".")
                                || root.@params["amount"].Contains(","))
                            {
                                decimal value = decimal.Parse(root.@params["amount"].Replace(",", "."),
                                    NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                                _result.amount = (uint) value;
                            }
                            else
                                _result.amount = uint.Parse(root.@params["amount"]);
                        }

                        if (root.@params.ContainsKey("approvalCode") &&
                            !string.IsNullOrWhiteSpace(root.@params["approvalCode"]))
                            _result.auth_code = root.@params["approvalCode"];
                        if (root.@params.ContainsKey("cardExpiryDate") &&
                            !string.IsNullOrWhiteSpace(root.@params["cardExpiryDate"]))
                            _result.exp_date = root.@params["cardExpiryDate"];
                        if (root.@params.ContainsKey("cardHolderName"))
                            _result.card_holder = root.@params["cardHolderName"];
                        // Date and time are joined with a space into date_time. Time is appended
                        // only when a non-blank date was set first, so a time on its own is
                        // dropped.
                        if (root.@params.ContainsKey("date") && !string.IsNullOrWhiteSpace(root.@params["date"]))
                            _result.date_time = root.@params["date"];
                        if (root.@params.ContainsKey("time") && !string.IsNullOrWhiteSpace(_result.date_time))
                            _result.date_time = $"{_result.date_time} {root.@params["time"]}";
                        // Discount follows the same conversion as amount and goes to add_amount.
                        if (root.@params.ContainsKey("discount") && !string.IsNullOrWhiteSpace(root.@params["discount"]))
                        {
                            if (root.@params["discount"].Contains(".")
                                || root.@params["discount"].Contains(","))
                            {
                                decimal value = decimal.Parse(root.@params["discount"].Replace(",", "."),
                                    NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                                _result.add_amount = (uint) value;
                            }
                            else
                                _result.add_amount = uint.Parse(root.@params["discount"]);
                        }

                        // invoiceNumber must be unsigned integer text; anything else throws and
                        // the whole reply becomes a failure.
                        if (root.@params.ContainsKey("invoiceNumber") &&
                            !string.IsNullOrWhiteSpace(root.@params["invoiceNumber"]))
                            _result.invoice_num = uint.Parse(root.@params["invoiceNumber"]);
                        if (root.@params.ContainsKey("issuerName"))
                            _result.issuer_name = root.@params["issuerName"];
                        if (root.@params.ContainsKey("merchant"))
                            _result.merchant_id = root.@params["merchant"];
                        if (root.@params.ContainsKey("pan"))
                            _result.pan = root.@params["pan"];
                        if (root.@params.ContainsKey("posEntryMode") &&
                            !string.IsNullOrWhiteSpace(root.@params["posEntryMode"]))
                        {
                            // Numeric entry modes 21, 51 and 71 are mapped to 1, 2 and 3; other
                            // numbers are stored unchanged and non-numeric text becomes 0.
                            if (ushort.TryParse(root.@params["posEntryMode"], out ushort code))
                            {
                                switch (code)
                                {
                                    case 21:
                                        _result.entry_mode = 0x01;
                                        break;
                                    case 51:
                                        _result.entry_mode = 0x02;
                                        break;
                                    case 71:
                                        _result.entry_mode = 0x03;
                                        break;
                                    default:
                                        _result.entry_mode = code;
                                        break;
                                }
                            }
                            else _result.entry_mode = 0;
                        }
                        if (root.@params.ContainsKey("receipt"))
                            _result.receipt = root.@params["receipt"];
                        if (root.@params.ContainsKey("rrn"))
                            _result.rrn = root.@params["rrn"];
                        if (root.@params.ContainsKey("terminalId"))
                            _result.terminal_id = root.@params["terminalId"];
                        // txnType is parsed as a byte, so values above 255 or non-numeric text
                        // make the reply fail.
                        if (root.@params.ContainsKey("txnType") && !string.IsNullOrWhiteSpace(root.@params["txnType"]))
                            _result.txn_type = byte.Parse(root.@params["txnType"]);

                        if (root.@params.ContainsKey("bankAcquirer"))
                            _result.bankAcquirer = root.@params["bankAcquirer"];
                        if (root.@params.ContainsKey("paymentSystem"))
                            _result.payment_system = root.@params["paymentSystem"];
                        // The version parameter becomes terminal_info, which GetTerminalInfo
                        // returns.
                        if (root.@params.ContainsKey("version"))
                            _result.terminal_info = root.@params["version"];
                    }
                }
            }
            catch (JsonReaderException e)
            {
                // For malformed JSON, the raw text and its bytes in hex are logged, and a
                // JsonFormatError failure is returned with false.
                Log.Fatal($"JSON error data > {responseData}\nHEX > {BitConverter.ToString(Encoding.ASCII.GetBytes(responseData)).Replace("-", " ")}");

                if (!(responseDTO is BaseResponseDTO))
                    responseDTO = new BaseResponseDTO();

                (responseDTO as BaseResponseDTO).success = false;
                (responseDTO as BaseResponseDTO).code = TerminalStatuses.JsonFormatError.Code();
                (responseDTO as BaseResponseDTO).error = TerminalStatuses.JsonFormatError.Description(Language);
                (responseDTO as BaseResponseDTO).msg = TerminalStatuses.JsonFormatError.DescriptionAdditional(Language);

                return false;
            }
            catch (Exception e)
            {
                // Any other exception, including those thrown above for missing or empty
                // parameters, becomes a failure with the code and message from AdditionalData; its
                // description is appended to msg.
                Log.Fatal(e, $"Unhandled exception data > {responseData}");

                var additionalData = e.AdditionalData();

                if (!(responseDTO is BaseResponseDTO))
                    responseDTO = new BaseResponseDTO();

                (responseDTO as BaseResponseDTO).success = false;
                (responseDTO as BaseResponseDTO).code = additionalData.ErrorCode;
                (responseDTO as BaseResponseDTO).error = additionalData.ErrorMessage;
                (responseDTO as BaseResponseDTO).msg += additionalData.ErrorDescription;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks the terminal to identify itself through ConnectManager and logs vendor and model
        /// when the reply reports result true. Every path, including exceptions and a null reply,
        /// returns the same DeviceModel value, and all exceptions are swallowed.
        /// </summary>
        private DeviceModel Identify()
        {
            Log.Information("Start run command \"Identify\"");

            try
            {
                using (ConnectManager connectManager = new ConnectManager(_deviceConfig, _readTimeOut, false))
                {
                    var data = connectManager.ExecuteCommand("{\"method\":\"ServiceMessage\",\"step\":0,\"params\": {\"msgType\": \"Identify\"}}\0");

                    var root = connectManager.GetResponse(data);
                    var _error = root?.error;

                    // Vendor and model are logged only when result parses as true and both keys
                    // are present.
                    if (root.@params.TryGetValue("result", out var result) && bool.TryParse(result, out var res) && res)
                    {
                        if (root.@params.TryGetValue("vendor", out var vendor) && root.@params.TryGetValue("model", out var model))
                        {
                            Log.Information($"vendor = '{vendor}', model='{model}'");
                            return DeviceModel.PAX_S800;
                        }
                    }
                }
            }
            catch(ServiceCommandsExceptions e)
            { }
            catch (Exception e)
            { }

            return DeviceModel.PAX_S800;
        }

        /// <summary>
        /// Builds either an instalment request or a plain purchase, runs it and turns whatever
        /// comes back into a BaseResponseDTO.
        /// </summary>
        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Log.Information("Start run command \"Purchase\"");

            object responseDTO = null;
            string command;

            // A positive amountOfParts selects the ServiceGeneric request with service number 046
            // and the number of parts in param; otherwise a Purchase with an empty discount is
            // sent. The amount arrives in minor units and is written with two decimals, so 12345
            // becomes 123.45. String.Format uses the current culture, so the decimal separator
            // follows the thread's culture.
            if (value.amountOfParts > 0)
                command = $"{{\"method\": \"ServiceGeneric\",\"step\":0,\"params\": {{\"amount\": \"{String.Format("{0:F2}", value.amount / 100.0)}\", \"param\": \"{value.amountOfParts}\", \"srvNum\": \"046\", \"merchantId\": \"{EscapeJson(value.merchant_id)}\"}}}}\0";
            else
                command = "{\"method\":\"Purchase\",\"step\":0,\"params\": {" +
                          $"\"amount\": \"{String.Format("{0:F2}", value.amount / 100.0)}\"," +
                          $"\"discount\": \"\"," +
                          $"\"merchantId\": \"{EscapeJson(value.merchant_id)}\"," +
                          $"\"facepay\": \"{(value.facepay).ToString()}\"" +
                          "}}\0";
            // A parsed BaseResponseDTO, success or failure, is returned as it is, and a message
            // dictionary or merchant list becomes a failure. A transport failure with recorded
            // details becomes a failure with that code. Anything else falls through to the
            // ValueIsNullOrEmpty default below.
            if (RunCommand(command))
            {
                if (Response(ResponseData, out responseDTO))
                {
                    if (!(responseDTO is BaseResponseDTO))
                    {
                        if (responseDTO is Dictionary<string, object> messageObject)
                        {
                            var code = TerminalStatuses.ValueIsNullOrEmpty.Code();
                            var description = TerminalStatuses.ValueIsNullOrEmpty.Description(Language);
                            var error = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language);

                            if (messageObject.ContainsKey("msgType"))
                            {
                                switch (messageObject["msgType"].ToString())
                                {
                                    // These compare the capitalized DeviceBusy and
                                    // MethodNotImplemented names carried in a message dictionary;
                                    // Response has already turned the lowercase deviceBusy case
                                    // into a BaseResponseDTO.
                                    case "DeviceBusy":
                                        code = TerminalStatuses.DeviceBusy.Code();
                                        description = TerminalStatuses.DeviceBusy.Description(Language);
                                        error = TerminalStatuses.DeviceBusy.DescriptionAdditional(Language);
                                        break;
                                    case "MethodNotImplemented":
                                        code = TerminalStatuses.MethodIsNotSupported.Code();
                                        description = TerminalStatuses.MethodIsNotSupported.Description(Language);
                                        error = TerminalStatuses.MethodIsNotSupported.DescriptionAdditional(Language);
                                        Log.Fatal("MethodNotImplemented => " + command);
                                        break;
                                    default:
                                        // Unknown message types get the additional text in both
                                        // error and msg.
                                        description = error;
                                        break;
                                }
                            }

                            responseDTO = new BaseResponseDTO() {success = false, code = code, msg = error, error = description};
                        }
                        else
                            responseDTO = new BaseResponseDTO() {success = false, code = TerminalStatuses.ValueIsNullOrEmpty.Code(), error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language), msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language)};
                    }
                }
            }
            else if (errorResponse.success)
                responseDTO = new BaseResponseDTO() { success = false, code = errorResponse.code, error = errorResponse.description };

            // Covers a transport failure with no recorded details, for example when the serial
            // ping returned false without throwing.
            if (responseDTO == null)
                responseDTO = new BaseResponseDTO() {success = false, code = TerminalStatuses.ValueIsNullOrEmpty.Code(), error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language), msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language)};

            // The final response is logged as JSON before it is returned.
            Log.Information($"Return: {Newtonsoft.Json.JsonConvert.SerializeObject(responseDTO)}");
            return responseDTO as BaseResponseDTO;
        }

        /// <summary>
        /// Chooses among three commands from the void data. With no rrn and a positive amount it
        /// sends a partial withdrawal by invoice number, and with no rrn and a zero amount a full
        /// withdrawal by invoice number. With an rrn it sends a refund carrying amount, discount,
        /// merchant id and rrn. The outcome is handled as in Purchase.
        /// </summary>
        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Refund\"");

            BaseResponseDTO responseDTO = new BaseResponseDTO();
            responseDTO.result = new ResponseDTO();

            object responseData = null;

            // A 12-character invoice number with no rrn is treated as the rrn, and this writes
            // into the caller's value object. Example: invoicenum 123456789012 with an empty rrn
            // sends a Refund with rrn 123456789012.
            if (value.invoicenum.Length == 12 && string.IsNullOrWhiteSpace(value.rrn)) // if BANK_RRN
                value.rrn = value.invoicenum;

            string command = string.IsNullOrWhiteSpace(value.rrn) ?
                  value.amount > 0 ?
                        "{\"method\":\"WithdrawalPartly\",\"step\":0,\"params\": {" +
                        $"\"amount\": \"{String.Format("{0:F2}", value.amount / 100.0)}\"," +
                        $"\"invoiceNumber\": \"{EscapeJson(value.invoicenum)}\"" +
                        "}}\0"
                        :
                        "{\"method\":\"Withdrawal\",\"step\":0,\"params\": {" +
                        $"\"invoiceNumber\": \"{EscapeJson(value.invoicenum)}\"" +
                        "}}\0"
                :
                "{\"method\":\"Refund\",\"step\":0,\"params\": {" +
                $"\"amount\": \"{String.Format("{0:F2}", value.amount / 100.0)}\"," +
                $"\"discount\": \"{String.Format("{0:F2}", value.discount / 100.0)}\"," +
                $"\"merchantId\": \"{EscapeJson(value.merchant_id)}\"," +
                $"\"rrn\": \"{EscapeJson(value.rrn)}\"" +
                "}}\0";

            if (RunCommand(command))
            {
                if (Response(ResponseData, out responseData))
                {
                    if (!(responseData is BaseResponseDTO))
                    {
                        if (responseData is Dictionary<string, object> messageObject)
                        {
                            var code = TerminalStatuses.ValueIsNullOrEmpty.Code();
                            var description = TerminalStatuses.ValueIsNullOrEmpty.Description(Language);
                            var error = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language);

                            if (messageObject.ContainsKey("msgType"))
                            {
                                switch (messageObject["msgType"].ToString())
                                {
                                    case "DeviceBusy":
                                        code = TerminalStatuses.DeviceBusy.Code();
                                        description = TerminalStatuses.DeviceBusy.Description(Language);
                                        error = TerminalStatuses.DeviceBusy.DescriptionAdditional(Language);
                                        break;
                                    case "MethodNotImplemented":
                                        code = TerminalStatuses.MethodIsNotSupported.Code();
                                        description = TerminalStatuses.MethodIsNotSupported.Description(Language);
                                        error = TerminalStatuses.MethodIsNotSupported.DescriptionAdditional(Language);
                                        Log.Fatal("MethodNotImplemented => " + command);
                                        break;
                                    default:
                                        description = error;
                                        break;
                                }
                            }

                            responseData = new BaseResponseDTO() {success = false, code = code, msg = error, error = description};
                        }
                        else
                            responseData = new BaseResponseDTO() {success = false, code = TerminalStatuses.ValueIsNullOrEmpty.Code(), error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language), msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language)};
                    }
                }
            }
            else if (errorResponse.success)
                responseData = new BaseResponseDTO() {success = false, code = errorResponse.code, error = errorResponse.description};

            if (responseData == null)
                responseData = new BaseResponseDTO() {success = false, code = TerminalStatuses.ValueIsNullOrEmpty.Code(), error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language), msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language)};

            Log.Information($"Return: {Newtonsoft.Json.JsonConvert.SerializeObject(responseData)}");
            return responseData as BaseResponseDTO;
        }

        /// <summary>
        /// Sends a Withdrawal by invoice number when rrn is blank, otherwise a Refund by rrn.
        /// Unlike Refund, the Response outcome is returned without remapping message replies and
        /// errorResponse is not consulted; only a missing result gets the ValueIsNullOrEmpty
        /// default.
        /// </summary>
        public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Void\"");

            BaseResponseDTO responseDTO = new BaseResponseDTO();
            responseDTO.result = new ResponseDTO();

            object responseData = null;

            string command = string.IsNullOrWhiteSpace(value.rrn) ?
                  "{\"method\":\"Withdrawal\",\"step\":0,\"params\": {" +
                  $"\"invoiceNumber\": \"{EscapeJson(value.invoicenum)}\"" +
                  "}}\0"
                :
                "{\"method\":\"Refund\",\"step\":0,\"params\": {" +
                $"\"amount\": \"{String.Format("{0:F2}", value.amount / 100.0)}\"," +
                $"\"discount\": \"{String.Format("{0:F2}", value.discount / 100.0)}\"," +
                $"\"merchantId\": \"{EscapeJson(value.merchant_id)}\"," +
                $"\"rrn\": \"{EscapeJson(value.rrn)}\"" +
                "}}\0";

            if (RunCommand(command))
                Response(ResponseData, out responseData);
            if (responseData == null)
                responseData = new BaseResponseDTO() { success = false, code = TerminalStatuses.ValueIsNullOrEmpty.Code(), error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language), msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language) };

            return responseData as BaseResponseDTO;
        }

        /// <summary>
        /// Sends PingDevice on an open port, framed by a null byte on each side, and reports the
        /// success flag of the parsed reply. It polls BytesToRead with 500 ms sleeps until a
        /// null-terminated reply arrives or the port's ReadTimeout has elapsed in total. A reply
        /// that is not a successful BaseResponseDTO gives false. No reply leaves ResponseData
        /// empty, so Response throws and the catch records the error and returns false.
        /// </summary>
        private bool Ping(SerialPort client)
        {
            bool result = false;


            try
            {
                client.DiscardInBuffer();
                client.DiscardOutBuffer();

                try
                {
                    var data = Encoding.ASCII.GetBytes("\0{\"method\":\"PingDevice\",\"step\":0}\0");
                    Log.Information($"Start PingDevice");
                    client.Write(data, 0, data.Length);
                    data = new Byte[10240];

                    MemoryStream responseDataArray = new MemoryStream();

                    int availableSize = 0;
                    bool processing = true;
                    Thread.Sleep(waitTimeNextCommand);
                    Log.Information($"Start read data from COM port");
                    // The port's per-read timeout is reused as the total wait for the ping reply,
                    // 180 s when called through RunCommand.
                    var timeOut = TimeSpan.FromMilliseconds(client.ReadTimeout);
                    var stopWatch = new Stopwatch();
                    stopWatch.Start();

                    while (processing && stopWatch.Elapsed <= timeOut)
                    {
                        availableSize = client.BytesToRead;
                        if (availableSize > 0)
                        {
                            // Reads only what is already buffered, so the call does not block and
                            // the stopwatch stays in control of the wait.
                            int bytes = client.Read(data, 0, Math.Min(data.Length, availableSize));
                            Log.Information($"Read {bytes} bytes");
                            responseDataArray.Write(data, 0, bytes);
                            if (responseDataArray.GetBuffer()[responseDataArray.Length - 1] == (byte) '\0')
                            {
                                ResponseData = Encoding.UTF8.GetString(responseDataArray.GetBuffer(), 0, (int) responseDataArray.Length - 1);
                                processing = false;
                            }

                            Log.Information($"Read data {Encoding.UTF8.GetString(responseDataArray.GetBuffer(), 0, (int) responseDataArray.Length - 1)}");
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }

                    stopWatch.Stop();
                    object responseData;
                    // ResponseData now holds the ping reply; the command that follows overwrites
                    // it once its own reply is complete.
                    if (Response(ResponseData, out responseData))
                    {
                        if ((responseData is BaseResponseDTO))
                            result = (responseData as BaseResponseDTO).success;
                    }
                }
                catch (Exception e)
                {
                    Log.Fatal(e, "Unhandled exception");

                    result = false;

                    var additionalData = e.AdditionalData();
                    errorResponse.success = true;
                    errorResponse.code = additionalData.ErrorCode;
                    errorResponse.description = additionalData.ErrorMessage;
                    errorResponse.error = additionalData.ErrorDescription;
                }
            }
            catch (Exception e)
            {
                Log.Fatal(e, "Unhandled exception");

                result = false;

                var additionalData = e.AdditionalData();
                errorResponse.success = true;
                errorResponse.code = additionalData.ErrorCode;
                errorResponse.description = additionalData.ErrorMessage;
                errorResponse.error = additionalData.ErrorDescription;
            }

            return result;
        }
        /// <summary>
        /// Pings through ConnectManager rather than RunCommand, so neither this class's transport
        /// code nor its shared fields are involved. A null reply gives a ValueIsNullOrEmpty failure
        /// and a reply flagged as error gives an Error failure with the terminal's description.
        /// Exceptions become failures from AdditionalData, and anything else is Ok.
        /// </summary>
        public override CommonClasses.Result Ping()
        {
            Log.Information("Start run command \"Ping\"");

            try
            {
                using (ConnectManager connectManager = new ConnectManager(_deviceConfig, _readTimeOut, false))
                {
                    // Leading and trailing null bytes frame the request as in the serial ping.
                    var data = connectManager.ExecuteCommand("\0{\"method\":\"PingDevice\",\"step\":0}\0");

                    var root = connectManager.GetResponse(data);
                    if (root == null)
                        return Result.Fail(new ErrorResponse()
                        {
                            success = false,
                            code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                            description = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                            error = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language)
                        });

                    if (root.error)
                        return Result.Fail(new ErrorResponse()
                        {
                            success = false, code = TerminalStatuses.Error.Code(), description = root.errorDescription,
                            error = TerminalStatuses.Error.DescriptionAdditional(Language)
                        });
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                var addData = e.AdditionalData();
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = addData.ErrorCode,
                    description = addData.ErrorMessage,
                    error = addData.ErrorDescription
                });
            }
            catch (Exception e)
            {
                var addData = e.AdditionalData();
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = addData.ErrorCode,
                    description = addData.ErrorMessage,
                    error = addData.ErrorDescription
                });
            }

            return Result.Ok();
        }
        /// <summary>
        /// Requests terminal information and returns Ok with the parsed BaseResponseDTO, whose
        /// result carries terminal_info from the version parameter. A BaseResponseDTO with success
        /// false, such as the deviceBusy one, also gives Ok. Message replies become failures,
        /// DeviceBusy with its own code, and a transport failure with details returns them. When
        /// Response returns false, result stays null and the ValueIsNullOrEmpty failure below is
        /// used.
        /// </summary>
        public override CommonClasses.Result GetTerminalInfo()
        {
            Log.Information("Start run command \"GetTerminalInfo\"");

            Result result = null;
            if (RunCommand("{\"method\":\"GetTerminalInfo\",\"step\":0}\0"))
            {
                object responseData;
                if (Response(ResponseData, out responseData))
                {
                    if (!(responseData is BaseResponseDTO))
                    {
                        if (responseData is Dictionary<string, object> messageObject)
                        {
                            var code = TerminalStatuses.ValueIsNullOrEmpty.Code();
                            var description = TerminalStatuses.ValueIsNullOrEmpty.Description(Language);
                            var error = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language);

                            if (messageObject.ContainsKey("msgType"))
                                if (messageObject["msgType"].ToString() == "DeviceBusy")
                                {
                                    code = TerminalStatuses.DeviceBusy.Code();
                                    description = TerminalStatuses.DeviceBusy.Description(Language);
                                    error = TerminalStatuses.DeviceBusy.DescriptionAdditional(Language);
                                }

                            result = Result.Fail(new ErrorResponse()
                            {
                                success = false,
                                code = code,
                                description = description,
                                error = error
                            });
                        }
                        else
                            result = Result.Fail(new ErrorResponse()
                            {
                                success = false,
                                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                                description = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                                error = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language)
                            });
                    }
                    else result = Result.Ok(responseData as BaseResponseDTO);
                }
            }
            else if (errorResponse.success)
                result = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = errorResponse.code,
                    description = errorResponse.description,
                    error = errorResponse.error
                });

            if (result == null)
                result = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                    description = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                    error = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language)
                });

            return result;
        }

        /// <summary>
        /// Fetches the merchant list over a direct TCP connection to the configured host whatever
        /// Mode is, without RunCommand's delay or terminator handling. A single Read of up to 10240
        /// bytes is taken as the whole reply and parsed by Response. On an exception the error is
        /// logged and the list stays empty.
        /// </summary>
        public override Merchants GetAcquirers()
        {
            Log.Information("Start run command \"GetAcquirers\"");

            var result = new List<Merchant>();
            try
            {
                var data = Encoding.ASCII.GetBytes("{\"method\":\"ServiceMessage\",\"step\":0,\"params\": {\"msgType\": \"getMerchantList\"}}\0");

                TcpClient client = new TcpClient(IP, (int)PortIP);
                NetworkStream ns = client.GetStream();

                // Pending bytes are drained first so an earlier reply is not parsed as this one.
                while (ns.DataAvailable)
                {
                    var staleData = new Byte[102400];
                    ns.Read(staleData, 0, staleData.Length);
                }

                ns.Write(data, 0, data.Length);

                data = new Byte[10240];
                string responseData = String.Empty;

                // Only one Read is made, so a reply longer than the buffer or split across packets
                // is parsed from whatever this read returned.
                int bytes = ns.Read(data, 0, data.Length);

                object responseDTO;
                // Response yields a List<Merchant> for a getMerchantList message; other shapes
                // give null from the as cast.
                if (Response(Encoding.UTF8.GetString(data, 0, bytes), out responseDTO))
                    result = responseDTO as List<Merchant>;

                ns.Close();
                client.Close();
            }
            catch (Exception e)
            {
                Log.Fatal(e, "Unhandled exception");
            }


            return new Merchants() {merchants = result.ToArray()};
        }

        /// <summary>
        /// Fixed id-to-label table; Response uses it to replace the terminal's names for merchant
        /// ids 5, 6, 3, 4 and 7 when it builds merchant lists.
        /// </summary>
        private List<Merchant> GetReservedMerchants()
        {
            return new List<Merchant>()
            {
                new Merchant() {name = "Сервіс повернення", id = "5"},
                new Merchant() {name = "Сервіс оплата частинами (ОЧ)", id = "6"},
                new Merchant() {name = "Сервіс оплата частинами в періоді", id = "3"},
                new Merchant() {name = "Сервіс миттєва розстрочка Pay by installment", id = "4"},
                new Merchant() {name = "Сервіс миттєва розстрочка акція", id = "7"},
            };
        }

        /// <summary>
        /// Table linking each reserved merchant id to its service numbers and service names.
        /// Several ids share a service number: 046 appears under ids 6, 4 and 7, and 046 is also
        /// the srvNum Purchase sends for instalment purchases.
        /// </summary>
        private List<ReservedMerchantData> GetReservedMerchantsData()
        {
            return new List<ReservedMerchantData>()
            {
                new ReservedMerchantData()
                    {serviceId = "054", serviceName = "ServiceRefund", Description = "Сервіс повернення", merchantId = "5"},

                new ReservedMerchantData()
                    {serviceId = "046", serviceName = "ServicePbP", Description = "Сервіс оплата частинами (ОЧ)", merchantId = "6"},
                new ReservedMerchantData()
                    {serviceId = "062", serviceName = "ServiceRefPbP", Description = "Сервіс оплата частинами повернення", merchantId = "6"},
                new ReservedMerchantData()
                {
                    serviceId = "047",
                    serviceName = "ServicePartlyRefPbP",
                    Description = "Сервіс оплата частинами часткове повернення",
                    merchantId = "6"
                },

                new ReservedMerchantData()
                    {serviceId = "044", serviceName = "ServicePbPperiod", Description = "Сервіс оплата частинами в періоді", merchantId = "3"},
                new ReservedMerchantData()
                {
                    serviceId = "045",
                    serviceName = "ServiceRefPbPperiod",
                    Description = "Сервіс оплата частинами в періоді повернення",
                    merchantId = "3"
                },
                new ReservedMerchantData()
                {
                    serviceId = "061",
                    serviceName = "ServicePartlyRefPbPperiod",
                    Description = "Сервіс оплата частинами в періоді часткове повернення",
                    merchantId = "3"
                },

                new ReservedMerchantData()
                    {serviceId = "046", serviceName = "ServiceInstantPbl", Description = "Сервіс миттєва розстрочка Pay by installment", merchantId = "4"},
                new ReservedMerchantData()
                {
                    serviceId = "062",
                    serviceName = "ServiceRefPbl",
                    Description = "Сервіс миттєва розстрочка Pay by installment повернення",
                    merchantId = "4"
                },
                new ReservedMerchantData()
                {
                    serviceId = "047",
                    serviceName = "ServicePartlyRefPbl",
                    Description = "Сервіс миттєва розстрочка Pay by installment часткове повернення",
                    merchantId = "4"
                },

                new ReservedMerchantData()
                    {serviceId = "046", serviceName = "ServicePblAct", Description = "Сервіс миттєва розстрочка акція", merchantId = "7"},
                new ReservedMerchantData()
                    {serviceId = "062", serviceName = "ServiceRefPblAct", Description = "Сервіс миттєва розстрочка акція повернення", merchantId = "7"},
                new ReservedMerchantData()
                {
                    serviceId = "047", serviceName = "ServicePartlyRefPblAct",
                    Description = "Сервіс миттєва розстрочка акція часткове повернення", merchantId = "7"
                }
            };
        }

        /// <summary>
        /// Requests the mask list through RunCommand, so Mode, the ping and the delays apply. The
        /// cast expects the List&lt;Merchant&gt; that Response builds for getMaskList. Any other
        /// shape, such as the deviceBusy DTO, throws InvalidCastException, which is logged and
        /// leaves the list empty, and so does an empty reply that makes Response throw.
        /// </summary>
        public override Merchants GetMerchants()
        {
            Log.Information("Start run command \"GetMerchants\"");

            var result = new List<Merchant>();
            try
            {
                if (RunCommand("{\"method\":\"ServiceMessage\",\"step\":0,\"params\": {\"msgType\": \"getMaskList\"}}\0"))
                {
                    object responseDTO;
                    if (Response(ResponseData, out responseDTO))
                        result = (List<Merchant>)responseDTO;
                }
            }
            catch (Exception e)
            {
                Log.Fatal(e, "Unhandled exception");
            }


            return new Merchants() {merchants = result.ToArray()};
        }

        /// <summary>
        /// Sends Audit for one merchant, or merchant id 0 when none is given. The parsed result,
        /// success or failure, is returned, and a transport failure gives the ValueIsNullOrEmpty
        /// default.
        /// </summary>
        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            Log.Information($"Start run command \"GetBatchTotals({merchant_id})\"");

            object responseData = null;

            if (RunCommand("{\"method\":\"Audit\",\"step\":0,\"params\": {\"merchantId\": \"" +
                           (string.IsNullOrWhiteSpace(merchant_id) ? "0" : EscapeJson(merchant_id)) + "\"}}\0"))
                Response(ResponseData, out responseData);

            if (responseData == null)
                responseData = new BaseResponseDTO() { success = false, code = TerminalStatuses.ValueIsNullOrEmpty.Code(), error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language), msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language) };

            return responseData as BaseResponseDTO;
        }

        /// <summary>
        /// Sends the same Audit command as GetBatchTotals and returns its result.
        /// </summary>
        public override BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintBatchTotals({merchant_id})\"");

            return GetBatchTotals(merchant_id);
        }

        /// <summary>
        /// Same pattern as GetBatchTotals, with the PrintBatchJournal method.
        /// </summary>
        public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintBatchJournal({merchant_id})\"");

            object responseData = null;

            if (RunCommand("{\"method\":\"PrintBatchJournal\",\"step\":0,\"params\": {\"merchantId\": \"" +
                           (string.IsNullOrWhiteSpace(merchant_id) ? "0" : EscapeJson(merchant_id)) + "\"}}\0"))
                Response(ResponseData, out responseData);

            if (responseData == null)
                responseData = new BaseResponseDTO() { success = false, code = TerminalStatuses.ValueIsNullOrEmpty.Code(), error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language), msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language) };

            return responseData as BaseResponseDTO;
        }

        /// <summary>
        /// Settlement is sent as the Verify method with the same merchant id rule.
        /// </summary>
        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            Log.Information($"Start run command \"Settlement({merchant_id})\"");

            object responseData = null;

            if (RunCommand("{\"method\":\"Verify\",\"step\":0,\"params\": {\"merchantId\": \"" +
                           (string.IsNullOrWhiteSpace(merchant_id) ? "0" : EscapeJson(merchant_id)) + "\"}}\0"))
                Response(ResponseData, out responseData);

            if (responseData == null)
                responseData = new BaseResponseDTO() { success = false, code = TerminalStatuses.ValueIsNullOrEmpty.Code(), error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language), msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language) };

            return responseData as BaseResponseDTO;
        }

        /// <summary>
        /// The copy of the last settlement is requested with VerifyCopy.
        /// </summary>
        public override BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintLastSettleCopy({merchant_id})\"");

            object responseData = null;

            if (RunCommand("{\"method\":\"VerifyCopy\",\"step\":0,\"params\": {\"merchantId\": \"" +
                           (string.IsNullOrWhiteSpace(merchant_id) ? "0" : EscapeJson(merchant_id)) + "\"}}\0"))
                Response(ResponseData, out responseData);

            if (responseData == null)
                responseData = new BaseResponseDTO() { success = false, code = TerminalStatuses.ValueIsNullOrEmpty.Code(), error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language), msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language) };

            return responseData as BaseResponseDTO;
        }

        /// <summary>
        /// Parses reply text obtained elsewhere with Response. True gives Ok with the
        /// BaseResponseDTO, or with null when the reply was a list or a message dictionary. False
        /// copies code, error, msg and result into the failure, placing error in description and
        /// msg in error. Any exception, including the one Response throws for an empty reply, gives
        /// a failure holding only the exception message.
        /// </summary>
        public Result VerificationResponse(string responseData)
        {
            Result result;
            try
            {
                object responseDTO;
                if (Response(responseData, out responseDTO))
                    result = Result.Ok(responseDTO as BaseResponseDTO);
                else result = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = (responseDTO as BaseResponseDTO).code,
                    description = (responseDTO as BaseResponseDTO).error,
                    error = (responseDTO as BaseResponseDTO).msg,
                    result = (responseDTO as BaseResponseDTO).result
                });
            }
            catch (Exception e)
            {
                result = Result.Fail(new ErrorResponse() { error = e.Message});
            }

            return result;
        }

        /// <summary>
        /// Sets breakCurrentCommand only while connected and returns a not-supported failure in
        /// every case.
        /// </summary>
        public override Result BreakCurrentCommand()
        {
            Log.Information("Start run command \"BreakCurrentCommand\"");

            if(connected)
                breakCurrentCommand = true;
            return Result.Fail("This is command not support");
        }
    }
}
