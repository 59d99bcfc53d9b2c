// The scale drivers call this class DeviceManager.
global using DeviceManager = POSServer.POSTerminals.DeviceTransport;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport;
using CommonClasses.Devices.Transport.ConnectProperties;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using Newtonsoft.Json;
using Serilog;

namespace POSServer.POSTerminals
{
    /// <summary>
    /// One link to a device, TCP or serial, chosen by the connect properties. A TCP link connects
    /// while it is built, a serial port opens on Open. Serial settings are read and written by name
    /// on the underlying SerialPort; a TCP link has none of them.
    /// </summary>
    internal class DeviceTransport : IDisposable
    {
        /// <summary>
        /// How long WriteData waits for the device to start answering when waitAnswer is set.
        /// </summary>
        private const int WaitAnswerSeconds = 3;

        private readonly ILogger logger;
        private readonly ITransport _transport;
        private readonly bool _waitAnswer;
        private Exception _exception;

        public DeviceTransport(ConnectPropertiesBase properties, ILogger parentLogger = null) : this(properties, false, parentLogger)
        {
        }

        /// <param name="waitAnswer">WriteData reports success only once the device has started to answer.</param>
        public DeviceTransport(ConnectPropertiesBase properties, bool waitAnswer, ILogger parentLogger)
        {
            logger = parentLogger;
            _waitAnswer = waitAnswer;

            switch (properties)
            {
                case TCPConnectPropertiesPOS tcp:
                    _transport = new TCPTransport(tcp.Host, (int)tcp.Port, logger);
                    break;
                case RS232ConnectPropertiesPOS rs232:
                    // A Windows port number becomes a device name, for example 3 becomes "COM3".
                    _transport = new RS232Transport($"COM{rs232.Port}", (int)rs232.Baudrate, 120_000, logger);
                    break;
                case LinuxRS232ConnectPropertiesPOS linuxRs232:
                    _transport = new RS232Transport(linuxRs232.Port, (int)linuxRs232.Baudrate, 120_000, logger);
                    break;
                case ScaleRS232 scaleRs232:
                    _transport = new RS232Transport($"COM{scaleRs232.port}", (int)scaleRs232.baudrate, 120_000, logger);
                    break;
                case ScaleTCP scaleTcp:
                    _transport = new TCPTransport(scaleTcp.host, (int)scaleTcp.port, logger);
                    break;
                default:
                    throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.ArgumentError, JsonConvert.SerializeObject(properties));
            }
        }

        /// <summary>
        /// Works over a connection that is already open. With isSocketConnection the connection
        /// belongs to someone else (a terminal that dialled in), and Close and Dispose leave it open.
        /// </summary>
        public DeviceTransport(TcpClient client, bool isSocketConnection, ILogger parentLogger)
        {
            logger = parentLogger;
            _transport = new TCPTransport(client, isSocketConnection, logger);
        }

        public bool IsConnected => _transport.IsConnected;

        /// <summary>
        /// The last failure of this link: a failed read or write here, or else the transport's own.
        /// </summary>
        public Exception Exception => _exception ?? _transport.Exception;

        /// <summary>
        /// The message of Exception; null when there was no failure.
        /// </summary>
        public string Error => Exception?.Message;

        public string GetConnectionPath()
        {
            return _transport.GetConnectionPath();
        }

        public int InBufferBytesCount => _transport.InBufferBytesCount;

        public bool Open()
        {
            return _transport.Open();
        }

        public bool Close()
        {
            return _transport.Close();
        }

        public void Dispose()
        {
            _transport.Dispose();
        }

        public void ClearStream()
        {
            _transport.ClearStream();
        }

        public void DiscardInBuffer()
        {
            _transport.DiscardInBuffer();
        }

        public void DiscardOutBuffer()
        {
            _transport.DiscardOutBuffer();
        }

        public Task<int?> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return _transport.ReadAsync(buffer, offset, count, cancellationToken);
        }

        public Task<int?> WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return _transport.WriteAsync(buffer, offset, count, cancellationToken);
        }

        /// <summary>
        /// Sends the whole array. A failure is kept in Exception and gives false.
        /// </summary>
        public bool WriteData(byte[] data)
        {
            try
            {
                _transport.Write(data);
            }
            catch (Exception ex)
            {
                logger?.Fatal("WriteData > " + ex.Message);
                _exception = ex;
                return false;
            }

            if (!_waitAnswer)
                return true;

            var deadline = DateTime.Now.AddSeconds(WaitAnswerSeconds);
            while (InBufferBytesCount == 0 && DateTime.Now < deadline)
                Thread.Sleep(10);

            return InBufferBytesCount > 0;
        }

        /// <summary>
        /// Waits up to timeoutSeconds for length bytes. Gives what arrived in that time, at most
        /// length bytes, or null when nothing arrived. A failed read is kept in Exception and ends
        /// the wait.
        /// </summary>
        public byte[] ReadData(int length, int timeoutSeconds = WaitAnswerSeconds)
        {
            var data = new List<byte>(length);
            var deadline = DateTime.Now.AddSeconds(timeoutSeconds);

            try
            {
                while (data.Count < length && DateTime.Now < deadline)
                {
                    int available = InBufferBytesCount;
                    if (available > 0)
                    {
                        // Never more than is waiting, so the read does not block, and never past
                        // length, so the bytes of the next message stay in the buffer.
                        var buffer = new byte[Math.Min(available, length - data.Count)];
                        int read = _transport.Read(buffer, 0, buffer.Length);
                        data.AddRange(new ArraySegment<byte>(buffer, 0, read));
                    }
                    else
                        Thread.Sleep(10);
                }
            }
            catch (Exception ex)
            {
                logger?.Fatal("ReadData > " + ex.Message);
                _exception = ex;
            }

            return data.Count > 0 ? data.ToArray() : null;
        }

        /// <summary>
        /// Reads a property of the serial port by name; the case of the name does not matter
        /// ("baudrate" is BaudRate). The handlers of an event cannot be read: an event gives true
        /// and null, so the caller combines its handler with null and SetParameter adds it. False
        /// when the link is not a serial port or the port has no such member.
        /// </summary>
        public bool GetParameter(string name, out object value)
        {
            value = null;
            if (!(_transport.Object is SerialPort port))
                return false;

            var property = typeof(SerialPort).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property != null && property.CanRead)
            {
                value = property.GetValue(port);
                return true;
            }

            return typeof(SerialPort).GetEvent(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) != null;
        }

        /// <summary>
        /// Writes a property of the serial port by name, converting the value to the property's type
        /// (a uint baud rate to int). For an event the value is a handler to add; handlers already
        /// there stay. Does nothing when the link is not a serial port or the port has no such member.
        /// </summary>
        public void SetParameter(string name, object value)
        {
            if (!(_transport.Object is SerialPort port))
                return;

            var property = typeof(SerialPort).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property != null && property.CanWrite)
            {
                property.SetValue(port, property.PropertyType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, property.PropertyType));
                return;
            }

            if (value is Delegate handler)
                typeof(SerialPort).GetEvent(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.AddEventHandler(port, handler);
        }
    }
}
