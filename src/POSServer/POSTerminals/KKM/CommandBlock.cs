using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Logger;
using CommonClasses.Localization;
using Newtonsoft.Json;
using Serilog;
using System.Threading;
using System.Globalization;
using CommonClasses.Devices.Transport.ConnectProperties;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Console = CommonClasses.Logger.Console;

namespace POSServer.POSTerminals.KKM
{
    /// <summary>
    /// Holds one terminal connection and the per-session state (session numbers, last packet,
    /// parsed tags); Dispose closes the connection through Disconnect.
    /// </summary>
    internal class CommandBlock : IDisposable
    {
        #region Const
        /// <summary>
        /// Sent under TAG.KKM_VER in every command packet that RunCommand builds.
        /// </summary>
        private const string KKM_Version = "2.0.1";
        /// <summary>
        /// Sent under TAG.ККМ_INFO in every command packet, right after the version tag.
        /// </summary>
        private const string KKM_Info = "AlroRia 2024";
        #endregion
        private byte[] writeBuffer;
        /// <summary>
        /// Body of the most recently received packet, without its two length bytes; written by the
        /// read helpers and read by Processing_ParseResult, Processing_StartSession and RunCommand.
        /// </summary>
        private byte[] readBuffer;
        /// <summary>
        /// Type of the first byte of the last packet read; ReadPacketAsync resets it to None first
        /// and leaves it None when the body is empty or the byte is not a defined TypeData.
        /// </summary>
        private TypeData lastResponseType;

        /// <summary>
        /// Read only by Processing_ForcedCancel_Init, which turns it into the leading type byte of
        /// its packet via GetTypeData.
        /// </summary>
        private OperationType typeCmd = OperationType.Nothing;
        /// <summary>
        /// Set to Open when RunCommand starts, to ExecuteOperation when the handshake echo is
        /// accepted, and to Close after a failed connect or a caught exception.
        /// </summary>
        private SessionCommand sessionCommand = SessionCommand.Nothing;
        /// <summary>
        /// Transport for the current connection; replaced by Connect with a new instance built from
        /// the device properties whenever a connection is opened.
        /// </summary>
        private DeviceTransport _device;
        private CommonClasses.Devices.POSDeviceDTO _deviceDTO;
        /// <summary>
        /// Null when no device DTO was supplied; Connect switches on its runtime type to choose the
        /// serial settings.
        /// </summary>
        private CommonClasses.Devices.Transport.ConnectProperties.ConnectPropertiesBase _properties => _deviceDTO?.Properties;
        /// <summary>
        /// When true, Connect closes an open connection and builds a fresh transport on every
        /// command instead of reusing the existing one.
        /// </summary>
        private readonly bool _needReconnect;
        /// <summary>
        /// Language used for the status descriptions placed in ErrorResponse objects.
        /// </summary>
        private CommonClasses.Language lang = CommonClasses.Language.Uk;

        /// <summary>
        /// May be null; every use goes through the null-conditional operator, so logging is
        /// optional.
        /// </summary>
        private readonly Serilog.ILogger logger;
        /// <summary>
        /// Tracks whether the transport is believed open; Connect and Disconnect keep it in step
        /// with the transport.
        /// </summary>
        private bool _IsConnected;

        /// <summary>
        /// Milliseconds allowed for the handshake reads and for the ACK after a command packet; the
        /// final reply in RunCommand uses its own 120000 ms limit.
        /// </summary>
        private int timeout = 5000;
        /// <summary>
        /// Replaced wholesale by each Processing_ParseResult call and cleared by
        /// Processing_Wait_Init_Response before it reads.
        /// </summary>
        private Dictionary<TAG, string> responseData = new Dictionary<TAG, string>();
        /// <summary>
        /// Filled by Param; a repeated tag overwrites the earlier value, and the shown code never
        /// clears it between commands.
        /// </summary>
        private readonly Dictionary<TAG, string> parameters = new Dictionary<TAG, string>();

        /// <summary>
        /// Session number taken from the handshake STX packet; RunCommand echoes it in the command
        /// packet and requires the final reply to carry the same value.
        /// </summary>
        private string SessionNumber = string.Empty;
        /// <summary>
        /// Copied from SessionNumber when the handshake reports an operation that allows forced
        /// cancellation; Processing_ForcedCancel_Init places it under TAG.SessionNo_Orig.
        /// </summary>
        private string SessionNumberCancel = string.Empty;

        /// <summary>
        /// Opens nothing here; the first RunCommand call opens the transport through Connect using
        /// the DTO's properties.
        /// </summary>
        public CommandBlock(CommonClasses.Devices.POSDeviceDTO deviceDTO,
            bool needReconnect = false,
            Serilog.ILogger parentLogger = null)
        {
            _deviceDTO = deviceDTO;
            _needReconnect = needReconnect;
            logger = parentLogger;
        }

        /// <summary>
        /// Создает экземпляр класса для использования уже установленного TCP соединения.
        /// </summary>
        /// <param name="deviceDTO">Настройки подключения.</param>
        /// <param name="client">TCP клиент.</param>
        /// <param name="parentLogger">Логгер (с префиксом) из родителя.</param>
        public CommandBlock(CommonClasses.Devices.POSDeviceDTO deviceDTO,
            TcpClient client,
            bool needReconnect = false,
            Serilog.ILogger parentLogger = null)
        {
            _deviceDTO = deviceDTO;
            _needReconnect = needReconnect;
            logger = parentLogger;
            // The supplied client is already connected, so the instance is marked connected and
            // Connect reuses this transport unless needReconnect is set, in which case it closes
            // it and builds a new one from the properties.
            _device = new DeviceTransport(client, true, logger);
            _IsConnected = true;
        }

        /// <summary>
        /// Closing goes through Disconnect, so a failure while closing is logged rather than
        /// thrown.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Registered on the serial transport by Connect; the pin state returned by GetPinState is
        /// only used for logging decisions inside it.
        /// </summary>
        private void SerialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            GetPinState(e.EventType);
        }

        /// <summary>
        /// Проверяет состояние вывода EventType-SerialPinChange на включенное или выключенное состояние.
        /// </summary>
        /// <param name="serialPinChange">Сигнал SerialPort.PinChanged.</param>
        private bool GetPinState(SerialPinChange serialPinChange)
        {
            // Stays false for Break and Ring, and for CD, CTS or DSR changes whose holding
            // parameter is missing from the transport or is not a bool.
            var value = false;

            switch (serialPinChange)
            {
                case SerialPinChange.Break:
                    Console.Log("Сигнал переривання (Break)!", LogType.Info);
                    break;
                case SerialPinChange.CDChanged:
                    Console.Log("Зміна стану Data Carrier Detect (CD).", LogType.Info);
                    // The event tells only which line changed, so the current level is read back
                    // from the transport by the matching property name.
                    if (_device.GetParameter("CDHolding", out object cdHolding))
                        if (cdHolding is bool cdState)
                            value = cdState;
                    break;
                case SerialPinChange.CtsChanged:
                    Console.Log("Зміна стану Clear to Send (CTS).", LogType.Info);
                    if (_device.GetParameter("CtsHolding", out object ctsHolding))
                        if (ctsHolding is bool ctsState)
                            value = ctsState;
                    break;
                case SerialPinChange.DsrChanged:
                    Console.Log("Зміна стану Data Set Ready (DSR).", LogType.Info);
                    if (_device.GetParameter("DsrHolding", out object dsrHolding))
                        if (dsrHolding is bool dsrState)
                            value = dsrState;
                    break;
                case SerialPinChange.Ring:
                    Console.Log("Індикатор дзвінка (Ring) активовано.", LogType.Info);
                    break;
            }

            return value;
        }

        /// <summary>
        /// Logs the kind of serial error; any error type not listed falls to the generic message,
        /// and nothing is retried or rethrown.
        /// </summary>
        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            switch (e.EventType)
            {
                case SerialError.RXOver:
                    Console.Log("Переповнення буфера отриманих даних!", LogType.Info);
                    break;
                case SerialError.Overrun:
                    Console.Log("Переповнення приймача!", LogType.Info);
                    break;
                case SerialError.RXParity:
                    Console.Log("Помилка парності!", LogType.Info);
                    break;
                case SerialError.Frame:
                    Console.Log("Помилка кадру!", LogType.Info);
                    break;
                default:
                    Console.Log("Невідома помилка!", LogType.Info);
                    break;
            }
        }

        /// <summary>
        /// Returns true at once when a connection exists and reconnection is not requested;
        /// otherwise closes any open connection, builds a new transport from the device properties,
        /// applies serial settings for RS232 and opens it.
        /// </summary>
        private bool Connect()
        {
            if (_IsConnected && !_needReconnect)
                return true;
            else if (_IsConnected)
                Disconnect();

            _device = new DeviceTransport(_properties, logger);

            var setProperties = new Dictionary<string, object>();

            // TCP properties need no extra settings; any other properties type also adds none, so
            // the transport opens with whatever it derives from the properties alone.
            switch (_properties)
            {
                case TCPConnectPropertiesPOS tcpConn:
                    break;
                case RS232ConnectPropertiesPOS rs232:
                    // Serial reads may wait up to 120000 ms, matching the longest reply wait in
                    // RunCommand; the frame is 8 data bits, no parity, one stop bit, with DTR and
                    // RTS raised.
                    setProperties.Add("ReadTimeout", 120000);
                    setProperties.Add("Parity", Parity.None);
                    setProperties.Add("DataBits", 8);
                    setProperties.Add("StopBits", StopBits.One);
                    setProperties.Add("DtrEnable", true);
                    setProperties.Add("RtsEnable", true);

                    // Delegates are immutable, so adding the handler produces a new delegate that
                    // has to be written back with SetParameter; if the current value is null the
                    // result is just this handler.
                    if (_device.GetParameter("PinChanged", out object pinChangedCheckObject))
                    {
                        var pcCh = pinChangedCheckObject as SerialPinChangedEventHandler;
                        pcCh += SerialPort_PinChanged;
                        _device.SetParameter("PinChanged", pcCh);
                    }

                    if (_device.GetParameter("ErrorReceived", out object ErrorReceivedCheckObject))
                    {
                        var erLd = ErrorReceivedCheckObject as SerialErrorReceivedEventHandler;
                        erLd += SerialPort_ErrorReceived;
                        _device.SetParameter("ErrorReceived", erLd);
                    }
                    break;
            }

            // Settings are applied after the handlers are attached and before Open, so the port
            // opens already configured.
            foreach (var device in setProperties)
                _device.SetParameter(device.Key, device.Value);

            // The connected flag mirrors Open's result; a failed open makes RunCommand report
            // CommandExecutionError.
            _IsConnected = _device.Open();

            // Both buffers are emptied so bytes left from an earlier session are not read as part
            // of the handshake reply.
            _device.DiscardInBuffer();
            _device.DiscardOutBuffer();

            return _IsConnected;
        }

        /// <summary>
        /// Closes only when the instance thinks it is connected; any exception from Close is
        /// logged, and the flag is then reread from the transport, becoming false when no transport
        /// exists.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                if (_IsConnected)
                    _device?.Close();
            }
            catch (Exception ex) { logger?.Fatal(ex.Message ?? ""); }

            _IsConnected = _device?.IsConnected ?? false;
        }

        /// <summary>
        /// Returns this so calls can be chained, for example block.Param(a, x).Param(b, y).
        /// </summary>
        public CommandBlock Param(TAG tag, string value)
        {
            parameters[tag] = value;
            return this;
        }

        /// <summary>
        /// Reverses the first two bytes in place and reads them as a UInt16, so on a little-endian
        /// host bytes 0x00 0x05 give a length of 5; the passed array is modified.
        /// </summary>
        private int GetLength(byte[] lengthBytes)
        {
            // Callers pass a fresh copy (stream.ToArray()), so reversing it in place does not
            // affect the accumulated stream.
            Array.Reverse(lengthBytes, 0, 2);
            var packetLength = BitConverter.ToUInt16(lengthBytes, 0);
            logger?.Debug($"Packet size = {packetLength}");

            return packetLength;
        }

        /// <summary>
        /// Inverse of GetLength: a length of 300 (0x012C) becomes bytes 0x2C 0x01 from BitConverter
        /// and, after the reverse, 0x01 0x2C, high byte first.
        /// </summary>
        private byte[] GetLengthBytes(int length)
        {
            // The cast keeps only the low 16 bits, so a length of 65536 would be written as 0.
            var packetLength = BitConverter.GetBytes((UInt16)length);
            Array.Reverse(packetLength, 0, 2);
            logger?.Debug("Packet size = HEX > " + BitConverter.ToString(packetLength, 0, packetLength.Length).Replace("-", ""));

            return packetLength;
        }

        /// <summary>
        /// Produces the wire frame: two length bytes followed by the body, so a 3-byte body becomes
        /// a 5-byte frame starting 0x00 0x03.
        /// </summary>
        private byte[] PreparedBuffer(byte[] data)
        {
            var buffer = new List<byte>();
            buffer.AddRange(GetLengthBytes(data.Length));
            buffer.AddRange(data);

            return buffer.ToArray();
        }

        /// <summary>
        /// The string is encoded with code page 1251 before the length is computed, so the prefix
        /// counts encoded bytes, not characters.
        /// </summary>
        private byte[] PreparedBuffer(string str)
        {
            return PreparedBuffer(System.Text.Encoding.GetEncoding(1251).GetBytes(str));
        }

        /// <summary>
        /// Инициализация сеанса < согласование параметров сеанса.
        /// </summary>
        /// <returns></returns>
        private bool Processing_StartSession()
        {
            // Sequence: send DC4, read one packet; on EOT the session is refused, on ACK a second
            // packet is read and acknowledged, and it must start with STX; the STX body is then
            // checked by Processing_ParseInitResult; any failure sends EOT to end the session.
            logger?.Information("Start Processing_StartSession()");

            var code = false;

            #region Отправлка контрольного пакета < DC4
            // 1
            if (!SendControlPacket(TypeData.DC4))
            {
                // A DC4 write that times out or is cancelled ends the handshake before anything is
                // read, without sending EOT.
                return code;
            }
            #endregion
            #region Принятие данных < ACK -> STX
            // 2
            if (Processing_ReadPacket(false, timeout))
            {
                // An empty body cannot be classified, so the handshake fails here without the EOT
                // that the later failure path sends.
                if (readBuffer.Length == 0)
                    return code;

                // Only bytes that are defined TypeData values are switched on; others are logged
                // and leave code false.
                if (Enum.IsDefined(typeof(TypeData), readBuffer[0]))
                    switch ((TypeData)readBuffer[0])
                    {
                        // EOT means the terminal declined the session; code stays false and the
                        // EOT below is still sent.
                        case TypeData.EOT:
                            logger?.Information("Received EOT packet");
                            break;
                        case TypeData.ACK:
                            logger?.Information("Received ACK packet");
                            // Passing true makes Processing_ReadPacket send ACK for the STX packet
                            // before it is parsed, which the terminal expects before it goes on.
                            if (Processing_ReadPacket(true, timeout))
                                if (readBuffer.Length != 0)
                                    if (readBuffer[0] == (byte)TypeData.STX)
                                        code = true;
                            break;
                        default:
                            logger?.Fatal($"Received unknown packet > '{readBuffer[0]}'");
                            break;
                    }
                else
                    logger?.Information($"Received unknown byte '{readBuffer[0]}'");
            }
            #endregion
            #region Обработка результата < ACK -> STX
            // readBuffer still holds the STX body at this point, which Processing_ParseInitResult
            // reads through Processing_ParseResult.
            if (code)
            {
                logger?.Information("Received STX packet");
                code = Processing_ParseInitResult();
            }
            #endregion
            #region При ошибке обработки данных отправляем пакет для завершение сессии < EOT
            // Reached on any failed step after the DC4 was sent, so the terminal is told to drop
            // the half-open session.
            if (!code)
            {
                Processing_Send_EOT();
            }
            #endregion
            return code;
        }

        #region read\write data
        /// <summary>
        /// Reads one frame in two phases by polling the transport's byte count: first the two
        /// length bytes, then exactly that many body bytes; returns the body, or null when a read
        /// yields null or is cancelled with an exception.
        /// </summary>
        private async Task<byte[]> ReadPacketAsync(CancellationToken token)
        {
            logger?.Information("Start ReadPacketAsync()");

            // The buffer holds either the length bytes or the body; it is emptied between the two
            // phases.
            var stream = new MemoryStream();
            stream.SetLength(0);
            lastResponseType = TypeData.None;

            int? bytes = 0;

            try
            {
                var waitData = true;
                var IsReadSizeData = true;
                // Starts at 2 because the first phase reads only the length prefix; after that it
                // holds the body length.
                var packetSize = 2;

                int bytesNeedRead = 0;
                int bytesCountInBuffer = _device.InBufferBytesCount;

                byte[] buffer = new byte[packetSize];

                // The loop polls without waiting, so it runs until the body is complete or the
                // token is cancelled; on cancellation it leaves with whatever body bytes arrived,
                // possibly none, rather than null.
                while (waitData && !token.IsCancellationRequested)
                {
                    if (bytesCountInBuffer > 0)
                    {
                        // Never asks for more than the current phase still needs, so a length
                        // prefix and the following body in the buffer are never read together into
                        // one chunk.
                        bytesNeedRead = Math.Min(packetSize - (int)stream.Length, bytesCountInBuffer); // Определяем, сколько байт читать

                        if (bytesNeedRead > 0)
                        {
                            // ReadAsync returns an int?; a null result ends the read with null,
                            // which callers treat like an empty packet.
                            bytes = await _device.ReadAsync(buffer, 0, bytesNeedRead, token);
                            if (bytes == null)
                                return null;
                            stream.Write(buffer, 0, bytes.Value);

                            // Once two bytes are in, they are decoded into the body length, the
                            // stream is emptied, and the scratch buffer is resized so the body can
                            // be read into it.
                            if (IsReadSizeData && stream.Length >= packetSize)
                            {
                                packetSize = GetLength(stream.ToArray());
                                stream.SetLength(0);

                                buffer = new byte[packetSize];
                                IsReadSizeData = false; // Данных о длине более не осталось, переходим к чтению данных.
                            }
                            else
                                waitData = stream.Length < packetSize;
                        }
                    }

                    // The byte count is read again each round so newly arrived data is noticed on
                    // the next pass.
                    bytesCountInBuffer = _device.InBufferBytesCount;
                }

                // At this point the stream holds only body bytes, since the length prefix was
                // removed when the phase changed.
                buffer = stream.ToArray();

                // The first body byte identifies the packet kind (for example ACK, EOT or STX);
                // bytes outside TypeData leave lastResponseType at None.
                if (buffer != null && buffer.Length > 0)
                    if (Enum.IsDefined(typeof(TypeData), buffer[0]))
                        lastResponseType = (TypeData)buffer[0];

                logger?.Debug("Packet type = " + lastResponseType.ToString());
                if (buffer.Length > 1)
                    logger?.Debug("Packet data = HEX > " + BitConverter.ToString(buffer, 1, buffer.Length - 1).Replace("-", ""));

                return buffer;
            }
            catch (OperationCanceledException eoc) { logger?.Fatal("Operation canceled > " + eoc.Message); }
            // Reached only after an OperationCanceledException from the transport; other
            // exceptions propagate to the caller.
            return null;
        }

        /// <summary>
        /// Convenience overload that writes the stream's whole contents as one packet body.
        /// </summary>
        private async Task<int?> WritePacketAsync(MemoryStream stream, CancellationToken token)
        {
            return await WritePacketAsync(stream.ToArray(), token);
        }

        /// <summary>
        /// Prefixes the body with its two-byte length and writes it; returns the transport's count,
        /// 0 for an empty body, or null when cancelled.
        /// </summary>
        private async Task<int?> WritePacketAsync(byte[] buffer, CancellationToken token)
        {
            logger?.Information("Start WritePacketAsync()");
            logger?.Information("Packet data = HEX > " + BitConverter.ToString(buffer));

            // An empty body is not sent at all, so no zero-length frame ever goes on the wire from
            // here.
            if (buffer.Length == 0) return 0;
            try
            {
                buffer = PreparedBuffer(buffer);
                return await _device.WriteAsync(buffer, 0, buffer.Length, token);
            }
            catch (OperationCanceledException eoc) { logger?.Fatal("Operation canceled > " + eoc.Message); }
            return null;
        }

        /// <summary>
        /// Three-way result: null when no packet arrived, true when the body starts with ACK, false
        /// for any other packet; the body is kept in readBuffer either way.
        /// </summary>
        private async Task<bool?> ReceiveAckAsync(CancellationToken token)
        {
            logger?.Information("Start ReceiveAckAsync()");
            try
            {
                readBuffer = await ReadPacketAsync(token);

                if (readBuffer == null || readBuffer.Length == 0)
                    return null;

                return readBuffer[0] == (byte)TypeData.ACK;
            }
            catch (OperationCanceledException eoc) { logger?.Fatal("Operation canceled > " + eoc.Message); }
            return null;
        }
        #endregion

        #region SendControlPacket
        /// <summary>
        /// Отправка контрольного пакета < 1 byte.
        /// </summary>
        /// <param name="typeData">Типы полей данных.</param>
        /// <returns></returns>
        private bool SendControlPacket(TypeData typeData)
        {
            // Sends a one-byte body (the control code) as a normal length-prefixed frame: 0x00
            // 0x01 followed by the code.
            logger?.Information($"Start SendControlPacket({typeData.ToString()})");
            // The write has 150 ms; blocking on Result makes the call synchronous, and exceptions
            // other than cancellation surface wrapped by the task.
            using (var cts = new CancellationTokenSource(150))
            {
                if (WritePacketAsync(new byte[] { (byte)typeData }, cts.Token).Result == null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Отправка контрольного подтверждения.
        /// </summary>
        /// <returns></returns>
        private bool SendConfirmPacket()
        {
            // An acknowledgement is the ACK control code sent as a one-byte framed packet.
            return SendControlPacket(TypeData.ACK);
        }
        #endregion

        #region Processing
        /// <summary>
        /// Ожидание ответа.
        /// </summary>
        /// <param name="sendFlagSuccessfulDelivery">Flag vitalization completion of the readout in the socket.</param>
        /// <param name="operationTimeOut">Waiting time for response.</param>
        /// <returns></returns>
        private bool Processing_ReadPacket(bool sendFlagSuccessfulDelivery = false, int operationTimeOut = 0)
        {
            // Blocks until one packet arrives or operationTimeOut milliseconds pass; returns false
            // for a missing or empty packet and true otherwise, whatever its type.
            logger?.Information("Start Processing_ReadPacket()");

            using (var cts = new CancellationTokenSource(operationTimeOut))
            {
                try
                {
                    // The body is stored in the shared readBuffer field, so callers inspect it
                    // right after this returns.
                    readBuffer = ReadPacketAsync(cts.Token).Result;
                    if (readBuffer == null || readBuffer.Length == 0) return false;

                    // When requested, ACK is sent only after a non-empty packet; its own success
                    // is not checked.
                    if (sendFlagSuccessfulDelivery)
                        SendConfirmPacket();
                    return true;
                }
                catch (Exception e)
                {
                    // Any failure, including exceptions wrapped by Result, is rethrown as
                    // ServiceCommandsExceptions, which RunCommand turns into an ErrorResponse.
                    throw new ServiceCommandsExceptions(e);
                }
            }
        }

        /// <summary>
        /// Отправка пакета.
        /// </summary>
        /// <param name="buffer">Пакет данных.</param>
        /// <param name="waitFlagSuccessfulDelivery">Flag vitalization verify success status.</param>
        /// <param name="operationTimeOut">Waiting timeout.</param>
        /// <returns></returns>
        private bool Processing_WritePacket(byte[] buffer, bool waitFlagSuccessfulDelivery = false, int operationTimeOut = 0)
        {
            // Writes one packet with the given time limit and, if asked, reads the reply with the
            // same limit; returns false when the write is cancelled.
            logger?.Information("Start Processing_WritePacket()");

            // Disposed in the finally block so the timer is released on the early return and on
            // exceptions alike.
            var cts = new CancellationTokenSource(operationTimeOut);
            try
            {
                if (WritePacketAsync(buffer, cts.Token).Result == null) return false;
            }
            catch (Exception e)
            {
                throw new ServiceCommandsExceptions(e);
            }
            finally
            {
                if (cts != null)
                    cts.Dispose();
            }
            // The reply read here does not send an ACK back and leaves its body in readBuffer.
            if (waitFlagSuccessfulDelivery) return Processing_ReadPacket(false, operationTimeOut);
            return true;
        }

        /// <summary>
        /// Ожидание ответа.
        /// </summary>
        /// <param name="waitResponse">Waiting timeout.</param>
        /// <returns></returns>
        private bool Processing_Wait_Init_Response(out byte[] buffer, int waitResponse = 0)
        {
            // Reads one packet into the out buffer and returns true only when it is an STX packet;
            // the caller can tell EOT from a timeout through lastResponseType.
            logger?.Information("Start Processing_Wait_Init_Response()");

            // Old tags are dropped first so a failed wait cannot leave the previous reply's values
            // to be parsed.
            responseData.Clear();

            try
            {
                // A waitResponse of 0 selects the default timeout field, so 0 here means 5000 ms
                // rather than no wait.
                using (var cts = new CancellationTokenSource(waitResponse == 0 ? timeout : waitResponse))
                {
                    buffer = ReadPacketAsync(cts.Token).Result;
                    if (buffer == null || buffer.Length == 0) return false;
                }
                // An empty body returns false earlier, leaving lastResponseType at None, which
                // RunCommand reports as TimedOut.
                return lastResponseType == TypeData.STX;
            }
            catch (Exception e) { throw new ServiceCommandsExceptions(e); }
        }

        /// <summary>
        /// Sends ACK as a framed packet through the synchronous WriteData path, with no timeout
        /// token.
        /// </summary>
        private bool Processing_Send_ACK()
        {
            logger?.Information("Start Processing_Send_ACK()");

            var stream = new MemoryStream();
            stream.AddTypeDataToBuffer(TypeData.ACK);
            return _device.WriteData(PreparedBuffer(stream.ToArray()));
        }

        /// <summary>
        /// Sends EOT the same way; Processing_StartSession uses it to end a failed handshake.
        /// </summary>
        private bool Processing_Send_EOT()
        {
            logger?.Information("Start Processing_Send_EOT()");

            var stream = new MemoryStream();
            stream.AddTypeDataToBuffer(TypeData.EOT);
            return _device.WriteData(PreparedBuffer(stream.ToArray()));
        }

        /// <summary>
        /// Обработка результата ответа.
        /// </summary>
        /// <returns></returns>
        private bool Processing_ParseInitResult()
        {
            // Accepts the handshake only when the STX body has a non-blank session number and the
            // OPER tag equals "?"; every other OPER value throws, and a parse that finds no
            // session number returns false.
            logger?.Information("Start Processing_ParseInitResult()");

            var code = false;

            // Cleared first so a failed parse never leaves the previous session's number to be
            // echoed in the next command.
            SessionNumber = string.Empty;

            try
            {
                if (Processing_ParseResult())
                {
                    // TryGetValue writes null to SessionNumber when the tag is absent, so both
                    // missing and blank numbers end here as FormatError.
                    if (!this.responseData.TryGetValue(TAG.SessionNo, out SessionNumber) || string.IsNullOrWhiteSpace(SessionNumber))
                        throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.FormatError, "Session number is empty.");

                    if (!this.responseData.TryGetValue(TAG.OPER, out var tmp))
                        throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.ArgumentError, "Invalid tag '03'.");

                    // "?" is the only OPER value that lets the session continue.
                    if (tmp.Equals("?")/*Echo*/)
                    {
                        code = true;
                        sessionCommand = SessionCommand.ExecuteOperation;
                    }
                    else if (Enum.TryParse(tmp, out OperationType operation) && operation.IsPossibleForcedCancellation())
                    {
                        // The number is saved before throwing so a later forced cancel can refer
                        // to the interrupted session.
                        SessionNumberCancel = SessionNumber;
                        throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.ArgumentError, "Invalid tag data '03'='" + tmp + "'.");
                    }
                    else
                        throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.ArgumentError, "Invalid tag data '03'='" + tmp + "'.");
                }
            }
            catch (Exception e)
            {
                // The ServiceCommandsException created above is wrapped again here and caught in
                // RunCommand.
                throw new ServiceCommandsExceptions(e);
            }

            return code;
        }

        /// <summary>
        /// Skips the leading type byte, splits the rest into tags, stores them in responseData and
        /// reports whether a session number was among them.
        /// </summary>
        private bool Processing_ParseResult()
        {
            logger?.Information("Start Processing_ParseResult()");

            bool code = false;

            try
            {
                var stx = Encoding.GetEncoding(1251).GetString(readBuffer, 1, readBuffer.Length - 1);
                // A malformed body throws from ResultToDictionary and is rethrown here as
                // ServiceCommandsExceptions.
                responseData = ResultToDictionary(readBuffer.Skip(1).ToArray());

                logger?.Debug("Processing_Wait_Init_Response responseData > " + JsonConvert.SerializeObject(responseData));
                // The session number is the one tag every accepted reply must carry; callers rely
                // on this check before indexing it.
                code = responseData.ContainsKey(TAG.SessionNo);
            }
            catch (Exception e) { throw new ServiceCommandsExceptions(e); }

            return code;
        }
        #endregion

        /// <summary>
        /// Assembles a cancel packet: type byte from typeCmd, the current session number, OPER set
        /// to LastOperationCancel's symbol, and the saved session number under TAG.SessionNo_Orig,
        /// separated by FS.
        /// </summary>
        private bool Processing_ForcedCancel_Init()
        {
            logger?.Information("Start Processing_ForcedCancel_Init()");

            bool code = false;

            var stream = new MemoryStream();

            stream.AddTypeDataToBuffer(typeCmd.GetTypeData());
            stream.AddTagToBuffer(TAG.SessionNo, SessionNumber);
            stream.AddTypeDataToBuffer(TypeData.FS);
            stream.AddTagToBuffer(TAG.OPER, OperationType.LastOperationCancel.GetSymbol().ToString());
            stream.AddTypeDataToBuffer(TypeData.FS);
            stream.AddTagToBuffer(TAG.SessionNo_Orig, SessionNumberCancel);

            return code;
        }

        /// <summary>
        /// Runs one terminal command end to end and returns a Result: success with a ResponseDTO,
        /// or an ErrorResponse built from the terminal's status, a failed connect, or any exception
        /// thrown along the way.
        /// </summary>
        public Result RunCommand(OperationType cmd, Parameters @params = null)
        {
            // Starts as a failure with an empty message; a path that sets nothing else, such as a
            // command that does not wait for a second packet, returns this value.
            Result result = Result.Fail("");

            // Each stored Param becomes key, the numeric value of the TAG symbol and value, joined
            // into the command text that is logged below.
            var temp = new List<string>();
            foreach (var item in parameters)
            {
                temp.Add($@"{item.Key}{(byte)Symbol.TAG}{item.Value}");
            }

            logger?.Information($"{BitConverter.ToString(Encoding.GetEncoding(1251).GetBytes(TAG.OPER.GetOperation("")))}");
            logger?.Information($"{BitConverter.ToString(Encoding.GetEncoding(1251).GetBytes("="))}");
            logger?.Information($"{BitConverter.ToString(Encoding.GetEncoding(1251).GetBytes(cmd.GetSymbol().ToString()))}");

            string data = new StringBuilder($@"{(byte)TypeData.STX}{TAG.OPER.GetOperation("")}{(byte)Symbol.TAG}{cmd.GetSymbol()}")
                .Append(TypeData.FS)
                .Append(String.Join(TypeData.FS.ToString(), temp)).ToString();

            logger?.Information($"Command > {data}");

            var buffer = Encoding.UTF8.GetBytes(data.ToString());
            var packetLength = BitConverter.GetBytes((UInt16)buffer.Length);
            Array.Reverse(packetLength, 0, 2);

            var b = new List<byte>();
            b.AddRange(packetLength);
            b.AddRange(buffer);

            // Marked before connecting so the state reflects an open attempt even if the connect
            // fails.
            sessionCommand = SessionCommand.Open;

            try
            {
                // A failed connect skips the protocol entirely and produces CommandExecutionError
                // naming the command.
                if (Connect())
                {
                    // Leftover bytes in the stream would be read as the handshake reply, so they
                    // are cleared before DC4 is sent.
                    _device.ClearStream();

                    // The handshake must succeed before the command can be sent, because the
                    // command packet needs its session number.
                    if (!Processing_StartSession())
                        throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.DataPacketError, "Error create session data.");
                    else
                    {
                        var tmp = new MemoryStream();

                        tmp.SetLength(0);
                        // Packet layout: STX, then session number, OPER with the command's symbol,
                        // version and info tags, each followed by FS, then the caller's raw
                        // parameter bytes.
                        tmp.AddTypeDataToBuffer(TypeData.STX);

                        logger?.Debug($"'{TAG.SessionNo.GetCode()}'='{SessionNumber}'");
                        tmp.AddTagToBuffer(TAG.SessionNo, SessionNumber);
                        tmp.AddTypeDataToBuffer(TypeData.FS);

                        logger?.Debug($"'{TAG.OPER.GetCode()}'='{cmd.GetSymbol()}'");
                        tmp.AddTagToBuffer(TAG.OPER, cmd.GetSymbol().ToString());
                        tmp.AddTypeDataToBuffer(TypeData.FS);

                        logger?.Debug($"'{TAG.KKM_VER.GetCode()}'='{KKM_Version}'");
                        tmp.AddTagToBuffer(TAG.KKM_VER, KKM_Version);
                        tmp.AddTypeDataToBuffer(TypeData.FS);

                        logger?.Debug($"'{TAG.ККМ_INFO.GetCode()}'='{KKM_Info}'");
                        tmp.AddTagToBuffer(TAG.ККМ_INFO, KKM_Info);
                        tmp.AddTypeDataToBuffer(TypeData.FS);

                        // Parameter bytes are appended as given, so they must already be
                        // tag-formatted for the terminal.
                        if (@params != null)
                        {
                            var p = @params.Params;
                            tmp.Write(p, 0, p.Length);
                        }

                        // The write result is not checked; a lost packet shows up as a missing ACK
                        // below.
                        _device.WriteData(PreparedBuffer(tmp.ToArray()));

                        // A fixed half-second pause before the ACK wait.
                        Thread.Sleep(500);
                        bool? flag = Processing_ReadPacket(false, timeout);
                        // A successful read guarantees a non-empty readBuffer, so checking its
                        // first byte is safe; anything other than ACK ends the command with
                        // ValueIsNullOrEmpty.
                        if (flag == null || !(bool)flag || readBuffer[0] != (byte)TypeData.ACK)
                            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.ValueIsNullOrEmpty, "Error waiting for ACK code.");

                        // Only commands flagged by IsWaitSecondPacket get a reply to parse; for
                        // others the method returns the initial result after the ACK.
                        if (cmd.IsWaitSecondPacket())
                        {
                            #region  Ожидание ответа < ETX
                            // The reply may come only after the customer acts on the terminal, so
                            // this wait is 120000 ms; the body lands in readBuffer through the out
                            // argument.
                            if (!Processing_Wait_Init_Response(out readBuffer, waitResponse: 120000))
                            {
                                // An EOT instead of STX is reported as a user cancellation;
                                // anything else, including no packet, as a timeout.
                                if (lastResponseType == TypeData.EOT)
                                    throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.TransactionCanceledByUser);
                                else
                                    throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.TimedOut);
                            }

                            // Failure here means the reply had no session number.
                            if (!Processing_ParseResult())
                                throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.DataPacketError, "Packet data = HEX > " + BitConverter.ToString(readBuffer));

                            // Indexing is safe because Processing_ParseResult already confirmed
                            // the key; a reply for another session is rejected as DataPacketError.
                            if (responseData[TAG.SessionNo].Equals(SessionNumber))
                            {
                                var r = new ResponseDTO();

                                var responseCode = string.Empty;
                                var terminalInfo = string.Empty;
                                var terminalIdsList = string.Empty;

                                var rrn1 = string.Empty;
                                var rrn2 = string.Empty;

                                // CopyValue handles tags that map straight onto DTO fields; only
                                // tags it does not take fall to the switch below.
                                foreach (var item in responseData)
                                {
                                    var value = item.Value.TrimEnd();
                                    // Values are trimmed at the end first, so padded fields arrive
                                    // without trailing spaces.
                                    if (!item.Key.CopyValue(r, value))
                                        switch (item.Key)
                                        {
                                            case TAG.RCODE:
                                                responseCode = value;
                                                break;
                                            case TAG.RRN:
                                                rrn1 = value;
                                                break;
                                            case TAG.RRN_2:
                                                rrn2 = value;
                                                break;
                                            case TAG.Currency:
                                                r.currency_code = value;
                                                break;
                                            case TAG.TERM_SERIAL_NO:
                                                // The serial number is put in front of whatever is
                                                // already collected while other parts are added
                                                // after it, so with serial 123 and name X the text
                                                // is "S/n 123, X" in either arrival order.
                                                terminalInfo = string.IsNullOrWhiteSpace(terminalInfo) ? $"S/n {value}" : $"S/n {value}, {terminalInfo}";
                                                break;
                                            case TAG.PMS_SERIAL_NO:
                                                terminalInfo = string.IsNullOrWhiteSpace(terminalInfo) ? $"PMS S/n {value}" : $"{terminalInfo}, PMS S/n {value}";
                                                break;
                                            case TAG.KKM_TermName:
                                                terminalInfo = string.IsNullOrWhiteSpace(terminalInfo) ? $"{value}" : $"{terminalInfo}, {value}";
                                                break;
                                            case TAG.TID_LIST:
                                                terminalIdsList = value;
                                                break;
                                            // Y sets entry_mode 2, F sets 12, N sets 1,
                                            // case-insensitively; any other value is kept as an
                                            // external key.
                                            case TAG.USED_CARD:
                                                switch (value)
                                                {
                                                    case var _ when "Y".Equals(value, StringComparison.OrdinalIgnoreCase):
                                                        r.entry_mode = 2;
                                                        break;
                                                    case var _ when "F".Equals(value, StringComparison.OrdinalIgnoreCase):
                                                        r.entry_mode = 12;
                                                        break;
                                                    case var _ when "N".Equals(value, StringComparison.OrdinalIgnoreCase):
                                                        r.entry_mode = 1;
                                                        break;
                                                    default:
                                                        r.AddExternalKey(item.Key.GetCode(), value);
                                                        break;
                                                }
                                                break;
                                            // Only Y (any case) sets signature_required; any other
                                            // value clears it.
                                            case TAG.SIG_CHECK:
                                                switch (value)
                                                {
                                                    case var _ when "Y".Equals(value, StringComparison.OrdinalIgnoreCase):
                                                        r.signature_required = true;
                                                        break;
                                                    default:
                                                        r.signature_required = false;
                                                        break;
                                                }
                                                break;
                                            case TAG.TERM_TOTALS:
                                                // Expected form is D/count/amount/C/count/amount,
                                                // for example "D/3/1500/C/1/200" gives debit 3 and
                                                // 1500, credit 1 and 200; other shapes are only
                                                // logged, and non-numeric parts throw and end the
                                                // command as a failure.
                                                var totals = value.Split('/');
                                                if (totals.Length == 6 && totals[0] == "D" && totals[3] == "C")
                                                {
                                                    r.totals_debit_num = uint.Parse(totals[1]);
                                                    r.totals_debit_amt = uint.Parse(totals[2]);
                                                    r.totals_credit_num = uint.Parse(totals[4]);
                                                    r.totals_credit_amt = uint.Parse(totals[5]);
                                                }
                                                else
                                                    logger?.Fatal("Invalid format > " + value);
                                                break;
                                            default:
                                                r.AddExternalKey(item.Key.GetCode(), value);
                                                break;
                                        }
                                }

                                // Terminal info built from tags replaces anything CopyValue set;
                                // the terminal ID list is then appended, leaving a leading ", "
                                // when no other info exists.
                                if (!string.IsNullOrWhiteSpace(terminalInfo))
                                    r.terminal_info = terminalInfo;

                                if (!string.IsNullOrWhiteSpace(terminalIdsList))
                                    r.terminal_info = $"{r.terminal_info}, TerminalIDs='{terminalIdsList}'";

                                // The first RRN tag wins; the second is used only when the first
                                // is missing or blank.
                                r.rrn = string.IsNullOrWhiteSpace(rrn1) ? rrn2 : rrn1;
                                // Left-padded to 16 characters with '*', so "1234" becomes
                                // "************1234" and a missing mask becomes sixteen asterisks.
                                r.card_mask = (r.card_mask ?? string.Empty).PadLeft(16, '*');

                                // The terminal's response code is mapped to a TerminalStatuses
                                // value; for an unknown code the description below gets the raw
                                // code appended.
                                var RCODE = ErrorCode_FenviZa.GetTerminalStatus(responseCode);
                                // Even a declined result carries the filled DTO, so callers still
                                // see the card and totals data.
                                if (IsSuccessfulStatus(RCODE))
                                    result = Result.Ok(new BaseResponseDTO()
                                    {
                                        success = true,
                                        result = r
                                    });
                                else
                                    result = Result.Fail(new ErrorResponse()
                                    {
                                        success = false,
                                        code = RCODE.Code(),
                                        description = RCODE == TerminalStatuses.ResultCodeIsUnknown ? RCODE.Description(lang) + " => " + responseCode : RCODE.Description(lang),
                                        error = RCODE.DescriptionAdditional(lang),
                                        result = r
                                    });
                            }
                            else
                                throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.DataPacketError, "Packet data = HEX > " + BitConverter.ToString(readBuffer));
                            #endregion
                        }
                    }
                    return result;
                }
                else
                {
                    // Reached when Connect returns false; the result names the command that could
                    // not be sent.
                    logger?.Information($"Can't send a request \"{cmd}\" to POS.");
                    result = Result.Fail(new ErrorResponse()
                    {
                        success = false,
                        code = TerminalStatuses.CommandExecutionError.Code(),
                        description = $"{TerminalStatuses.CommandExecutionError.Description(lang)} => {cmd}",
                        error = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang)
                    });
                }
            }
            catch (ServiceCommandsExceptions eSC)
            {
                // Protocol failures raised above arrive here with their status code and
                // descriptions copied into the ErrorResponse.
                logger?.Fatal($"({eSC.ErrorCode}): {eSC.ErrorDescription} => {eSC.ErrorMessage}");
                result = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = eSC.ErrorCode,
                    description = eSC.ErrorMessage,
                    error = eSC.ErrorDescription
                });
            }
            catch (Exception e)
            {
                // Any other exception is turned into error details by AdditionalData so the caller
                // always gets a Result, never an exception.
                var ad = e.AdditionalData();
                logger?.Fatal($"({ad.ErrorCode}): {ad.ErrorDescription} => {ad.ErrorMessage}");
                result = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = ad.ErrorCode,
                    description = ad.ErrorMessage,
                    error = ad.ErrorDescription
                });
            }

            // Reached after a failed connect or a caught exception; the paths that reach the
            // return inside the try leave sessionCommand as it was.
            sessionCommand = SessionCommand.Close;

            return result;
        }

        /// <summary>
        /// These four statuses count as approval; every other mapped status makes RunCommand return
        /// a failure.
        /// </summary>
        private bool IsSuccessfulStatus(TerminalStatuses status)
        {
            return status == TerminalStatuses.Success ||
                status == TerminalStatuses.ApprovedOfflineByCard ||
                status == TerminalStatuses.ApprovedOfflineByCardVoiceReferral ||
                status == TerminalStatuses.ApprovedOfflineNoConnection;
        }

        /// <summary>
        /// Parses a packet body of the form tag[:length], TAG symbol byte, value, FS, repeated;
        /// tags from GetTag that come back as the default TAG are logged and dropped, and a
        /// repeated tag keeps its last value.
        /// </summary>
        public Dictionary<TAG, string> ResultToDictionary(byte[] data)
        {
            var r = new Dictionary<TAG, string>();

            var length = data.Length;

            var pos = 0;
            var delimeterPosition = 0;
            var termCode = 0;
            int strLen = 0;
            var tag = string.Empty;
            var tagData = string.Empty;

            // Parsing stops when no TAG delimiter is left, so trailing bytes without one are
            // ignored.
            while (pos < length) // iterate over input bytes
            {
                delimeterPosition = Array.IndexOf(data, (byte)Symbol.TAG, pos, length - pos);
                if (delimeterPosition < 0) // stop looking if we don't have a delimiter at all
                    break;

                // The part before the delimiter is read as ASCII and split on ':'; a missing
                // length gives 0, and a non-numeric length throws FormatException.
                var lenData = Encoding.ASCII.GetString(data, pos, delimeterPosition - pos).Split(':');
                tag = lenData[0];
                strLen = lenData.Length > 1 ? int.Parse(lenData[1]) : 0;
                pos = delimeterPosition + 1;

                // Receipt and binary tags are read by their declared length, which lets their
                // values contain FS bytes; other tags run to the next FS.
                switch (tag.GetTag())
                {
                    case TAG.Receipt:
                        // A Receipt without a declared length yields an empty string and the next
                        // step expects FS right after the delimiter.
                        tagData = Encoding.GetEncoding(1251).GetString(data, pos, strLen);
                        break;
                    case TAG.BINDATA:
                    case TAG.PRNDATA:
                        // Binary values are kept as uppercase hex without dashes, so bytes 0x0A
                        // 0xFF become "0AFF".
                        tagData = BitConverter.ToString(data, pos, strLen).Replace("-", "");
                        break;
                    default:
                        // Any declared length is replaced by the distance to the next FS; for
                        // example with the delimiter at 2 and FS at 7, the value is bytes 3 to 6,
                        // strLen 4.
                        termCode = Array.IndexOf(data, (byte)TypeData.FS, pos, length - pos);
                        strLen = (termCode < 0 ? length : termCode) - pos;
                        tagData = Encoding.GetEncoding(1251).GetString(data, pos, strLen);
                        break;
                }

                if (tag.GetTag() == default(TAG))
                    logger?.Fatal($"Unknown TAG > '{tag}'='{tagData}'");
                else
                    r[tag.GetTag()] = tagData;

                // After each value the next byte must be FS or the end of data; anything else
                // throws DataPacketError, and a final value may end without FS.
                pos += strLen;
                if (pos < length)
                {
                    if (data[pos] != (byte)TypeData.FS) // Message terminator char. C - {28}
                        throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.DataPacketError);

                    ++pos;
                }
            }

            return r;
        }

        /// <summary>
        /// Maps a dynamic object of named values onto a ResponseDTO, matching key names
        /// case-insensitively; unknown keys go to additional properties, and any exception turns
        /// the whole result into a failure.
        /// </summary>
        private Result getResponse(dynamic response)
        {
            Result ret = null;
            // The DTO starts with success false; it is set true only after every key has been
            // processed.
            var success = new BaseResponseDTO { success = false, result = new ResponseDTO() };
            var r = success.result;
            string serialNumbet = string.Empty;
            string modelNumber = string.Empty;
            try
            {
                // The dynamic object is converted with ToObject to a string-keyed dictionary, so
                // it must support that call, as Newtonsoft JSON tokens do.
                foreach (dynamic item in response.ToObject<Dictionary<string, object>>())
                {
                    var key = item.Key as string;
                    switch (key)
                    {
                        // Date, time and track2 values are dropped without being stored anywhere.
                        case var _ when "time".Equals(key, StringComparison.OrdinalIgnoreCase):
                        case var _ when "date".Equals(key, StringComparison.OrdinalIgnoreCase):
                            break;
                        case var _ when "pan".Equals(key, StringComparison.OrdinalIgnoreCase):
                            r.pan = item.Value as string;
                            break;
                        case var _ when "cardholderName".Equals(key, StringComparison.OrdinalIgnoreCase):
                            r.card_holder = item.Value as string;
                            break;
                        // Values with a decimal point or comma are treated as major units and
                        // scaled by 100, so "12.34" gives 1234 and "12,5" gives 1250; digits alone
                        // are stored as given, so "1234" stays 1234; a third decimal digit is
                        // truncated by the cast.
                        case var _ when "transAmount".Equals(key, StringComparison.OrdinalIgnoreCase):
                            {
                                var number = item.Value as string;
                                // The as cast yields null for a non-string value, and the Contains
                                // call then throws, failing the whole response.
                                if (number.Contains(".") || number.Contains(","))
                                {
                                    var d = (decimal.Parse(number.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100);
                                    r.amount = (UInt32)d;
                                }
                                else
                                    r.amount = UInt32.Parse(number);
                                break;
                            }
                        case var _ when "discount".Equals(key, StringComparison.OrdinalIgnoreCase):
                            {
                                var number = item.Value as string;
                                if (number.Contains(".") || number.Contains(","))
                                {
                                    var d = (decimal.Parse(number.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100);
                                    r.add_amount = (UInt32)d;
                                }
                                else
                                    r.add_amount = UInt32.Parse(number);
                                break;
                            }
                        case var _ when "discountedAmount".Equals(key, StringComparison.OrdinalIgnoreCase):
                            {
                                var number = item.Value as string;
                                if (number.Contains(".") || number.Contains(","))
                                {
                                    var d = (decimal.Parse(number.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100);
                                    r.discountedAmount = (UInt32)d;
                                }
                                else
                                    r.discountedAmount = UInt32.Parse(number);
                                break;
                            }
                        case var _ when "transCurrency".Equals(key, StringComparison.OrdinalIgnoreCase):
                            r.currency_code = item.Value as string;
                            break;
                        case var _ when "merchantId".Equals(key, StringComparison.OrdinalIgnoreCase):
                            r.merchant_id = item.Value as string;
                            break;
                        case var _ when "terminalId".Equals(key, StringComparison.OrdinalIgnoreCase):
                            r.terminal_id = item.Value as string;
                            break;
                        case var _ when "terminalSerialNumber".Equals(key, StringComparison.OrdinalIgnoreCase):
                            serialNumbet = item.Value as string;
                            break;
                        case var _ when "terminalModel".Equals(key, StringComparison.OrdinalIgnoreCase):
                            modelNumber = item.Value as string;
                            break;
                        // An unparsable invoice number skips to the next key through continue,
                        // leaving invoice_num unset.
                        case var _ when "invoiceNum".Equals(key, StringComparison.OrdinalIgnoreCase):
                            {
                                var v = item.Value as string;
                                UInt32 i;
                                if (!UInt32.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                                    continue;
                                r.invoice_num = i;
                                break;
                            }
                        case var _ when "authCode".Equals(key, StringComparison.OrdinalIgnoreCase):
                            r.auth_code = item.Value as string;
                            break;
                        case var _ when "rrn".Equals(key, StringComparison.OrdinalIgnoreCase):
                            r.rrn = item.Value as string;
                            break;
                        // Known operation names map case-insensitively to fixed txn_type codes;
                        // any other name is kept as an external key, and a failure to add it is
                        // only logged.
                        case var _ when "originalTrnName".Equals(key, StringComparison.OrdinalIgnoreCase):
                            {
                                var v = item.Value as string;
                                switch (v)
                                {
                                    case { } when "Purchase".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 1;
                                        break;
                                    case { } when "CashBack".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 23;
                                        break;
                                    case { } when "Refund".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 2;
                                        break;
                                    case { } when "Void".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 3;
                                        break;
                                    case { } when "XReport".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 5;
                                        break;
                                    case { } when "ZReport".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 6;
                                        break;
                                    case { } when "Deposit".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 16;
                                        break;
                                    case { } when "Preauthorization".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 24;
                                        break;
                                    case { } when "SalePreauth".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 25;
                                        break;
                                    case { } when "VoidPreauth".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 26;
                                        break;
                                    case { } when "Cash".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 27;
                                        break;
                                    case { } when "Balance".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 28;
                                        break;
                                    case { } when "Echo".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 29;
                                        break;
                                    case { } when "PartialVoid".Equals(v, StringComparison.OrdinalIgnoreCase):
                                        r.txn_type = 30;
                                        break;
                                    default:
                                        try { r.AddExternalKey(item.Key, v); } catch (Exception ex) { logger?.Fatal(ex.Message); }
                                        break;
                                }
                            }
                            break;
                        case var _ when "track2".Equals(key, StringComparison.OrdinalIgnoreCase):
                            break;
                        case var _ when "bankName".Equals(key, StringComparison.OrdinalIgnoreCase):
                            r.bank_name = item.Value as string;
                            break;
                        case var _ when "binName".Equals(key, StringComparison.OrdinalIgnoreCase):
                            r.payment_system = item.Value as string;
                            break;
                        // Counts and amounts are parsed as plain unsigned integers; an unparsable
                        // value is skipped by continue and leaves the field at its default.
                        case var _ when "totalSaleCount".Equals(key, StringComparison.OrdinalIgnoreCase):
                            {
                                var v = item.Value as string;
                                UInt32 i;
                                if (!UInt32.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                                    continue;
                                r.totals_debit_num = (UInt32)i;
                                break;
                            }
                        case var _ when "totalSaleAmount".Equals(key, StringComparison.OrdinalIgnoreCase):
                            {
                                var v = item.Value as string;
                                UInt32 i;
                                if (!UInt32.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                                    continue;
                                r.totals_debit_amt = (UInt32)i;
                                break;
                            }
                        case var _ when "totalRefundCount".Equals(key, StringComparison.OrdinalIgnoreCase):
                            {
                                var v = item.Value as string;
                                UInt32 i;
                                if (!UInt32.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                                    continue;
                                r.totals_cancelled_num = (UInt32)i;
                                break;
                            }
                        case var _ when "totalRefundAmount".Equals(key, StringComparison.OrdinalIgnoreCase):
                            {
                                var v = item.Value as string;
                                UInt32 i;
                                if (!UInt32.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                                    continue;
                                r.totals_cancelled_amt = (UInt32)i;
                                break;
                            }
                        case var _ when "receipt".Equals(key, StringComparison.OrdinalIgnoreCase):
                            r.receipt = item.Value as string;
                            break;
                        default:
                            // Unrecognised keys are kept on the DTO; a failure to add one is
                            // logged and does not stop the loop.
                            try { r.AddExternalKey(item.Key, item.Value); } catch (Exception ex) { logger?.Fatal(ex.Message); }
                            break;
                    }
                }

                // Any keys kept as additional properties are logged as unsupported before the
                // result is returned.
                if (r?.AdditionalProperties != null)
                    try
                    {
                        logger?.Fatal($"Unsupport keys > \"{JsonConvert.SerializeObject(r.AdditionalProperties)}\"");
                    }
                    catch (Exception ex) { logger?.Fatal(ex.Message); }

                // Model is added first and serial second, so with both present and no earlier info
                // the text is "Model A, S/N 1".
                if (!string.IsNullOrWhiteSpace(modelNumber))
                    r.terminal_info = string.IsNullOrWhiteSpace(r.terminal_info) ? $"Model {modelNumber}" : $"{r.terminal_info.Trim()}, Model {modelNumber}";

                if (!string.IsNullOrWhiteSpace(serialNumbet))
                    r.terminal_info = string.IsNullOrWhiteSpace(r.terminal_info) ? $"S/N {serialNumbet}" : $"{r.terminal_info.Trim()}, S/N {serialNumbet}";

                success.success = true;
            }
            catch (Exception e)
            {
                // Any failure during mapping replaces the whole result with an ErrorResponse built
                // from AdditionalData.
                logger?.Fatal(e, e.Message);
                var ad = e.AdditionalData();
                ret = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = ad.ErrorCode,
                    description = ad.ErrorMessage,
                    error = ad.ErrorDescription
                });
            }
            // The success Result is created only when no failure result was set; the final log
            // line writes the DTO in both cases.
            if (ret == null)
                ret = Result.Ok(success);

            logger?.Information("Response > " + JsonConvert.SerializeObject(success));

            return ret;
        }
    }
}
