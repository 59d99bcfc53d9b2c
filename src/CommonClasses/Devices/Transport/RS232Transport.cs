/*
 * Wraps a System.IO.Ports serial port behind the shared transport contract, with 8 data bits and
 * one stop bit fixed in every constructor. Callers construct it, call Open, then exchange bytes
 * through the synchronous, polling or async Read and Write members, and finally Close or Dispose.
 * A single MemoryStream field is shared by the buffered Read overloads and the offset Write as
 * scratch space, and each of them empties it first. Pin and line-error events from the port are
 * only logged to the console. Open and Close store failures in Exception rather than throwing,
 * while the read and write helpers log and rethrow.
 */
using Serilog;
using System;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CommonClasses.Devices.Transport
{
    /// <summary>
    /// Serial-port implementation of TransportBase; the class has no access modifier, so it is
    /// internal to its assembly.
    /// </summary>
    class RS232Transport : TransportBase, IDisposable
    {
        private readonly ILogger logger;
        private readonly string _portName;
        private readonly int _baudRate;
        /// <summary>
        /// The underlying port; it is created in every constructor, so members that dereference it
        /// assume construction succeeded.
        /// </summary>
        private SerialPort client;
        private System.Exception _exception;
        /// <summary>
        /// Filled by TryRead with the message of the last failed read, and reset to empty at the
        /// start of each TryRead.
        /// </summary>
        private string errorMessage = String.Empty;


        public override object Object => client;

        public override System.Exception Exception => _exception;

        public override bool IsConnected { get => client != null && client.IsOpen; }
        public override string GetConnectionPath()
        {
            // Returns an empty string when no port name was stored, since only the first
            // constructor assigns _portName.
            return _portName ?? "";
        }

        /// <summary>
        /// Scratch buffer shared by Read(int), Read(int, int) and Write(byte[], int, int); each of
        /// them resets its length to zero before use, so its contents never carry over between
        /// calls.
        /// </summary>
        MemoryStream memoryStream = new MemoryStream();
        /// <summary>
        /// ReadTimeout is in milliseconds and goes to SerialPort.ReadTimeout, so the default of
        /// 120_000 lets a blocking read wait up to two minutes.
        /// </summary>
        public RS232Transport(string portName, int baudrate = 115200, int ReadTimeout = 120_000, Serilog.ILogger parentLogger = null)
        {
            _portName = portName;
            _baudRate = baudrate;

            logger = parentLogger;
            client = new SerialPort(portName, baudrate, Parity.None, 8, StopBits.One);
            client.ReadTimeout = ReadTimeout;
            memoryStream = new MemoryStream();
        }

        /// <summary>
        /// Unlike the first constructor, this one also sets the DTR and RTS lines and subscribes to
        /// pin-change and error events.
        /// </summary>
        public RS232Transport(string serialPort, int baudrate = 115200, int ReadTimeout = 120000, bool DtrEnable = false, bool RtsEnable = false, Serilog.ILogger parentLogger = null)
        {
            logger = parentLogger;
            client = new SerialPort(serialPort, baudrate, Parity.None, 8, StopBits.One);
            client.ReadTimeout = ReadTimeout;
            client.DtrEnable = DtrEnable;
            client.RtsEnable = RtsEnable;
            client.PinChanged += SerialPort_PinChanged;
            client.ErrorReceived += SerialPort_ErrorReceived;
            memoryStream = new MemoryStream();
        }

        /// <summary>
        /// Same as the previous constructor, but lets the caller choose parity instead of fixing it
        /// to none.
        /// </summary>
        public RS232Transport(string serialPort, int baudrate = 115200, Parity parity = Parity.None, int ReadTimeout = 120000, bool DtrEnable = false, bool RtsEnable = false, Serilog.ILogger parentLogger = null)
        {
            logger = parentLogger;
            client = new SerialPort(serialPort, baudrate, parity, 8, StopBits.One);
            client.ReadTimeout = ReadTimeout;
            client.DtrEnable = DtrEnable;
            client.RtsEnable = RtsEnable;
            client.PinChanged += SerialPort_PinChanged;
            client.ErrorReceived += SerialPort_ErrorReceived;
            memoryStream = new MemoryStream();
        }

        public override void Dispose()
        {
            memoryStream?.Dispose();

            // The port is closed only when open, and a close failure is logged rather than thrown,
            // so Dispose can always go on to release the port.
            if (client != null)
            {
                if (client.IsOpen)
                {
                    try
                    {
                        logger?.Information("Closing COM port");
                        client.Close();
                    }
                    catch (Exception e)
                    {
                        logger?.Fatal(e, "Unhandled exception");
                    }
                }

                client.Dispose();
            };
        }

        public override bool Open()
        {
            // Opening an already-open port returns true without touching it.
            var ret = IsConnected;
            if (!ret)
            {
                try
                {
                    client.Open();
                    Serilog.Log.Information($"Baudrate = {client.BaudRate}; DataBits = {client.DataBits}; Parity = {client.Parity.ToString()}; StopBits = {client.StopBits}");

                    // A fresh scratch stream on each successful open, replacing whatever the
                    // constructor or an earlier session created.
                    memoryStream = new MemoryStream();
                    ret = true;
                }
                catch (System.Exception ex)
                {
                    // The failure is kept for the caller to read through Exception and clear with
                    // ClearException; Open itself just returns false.
                    _exception = ex;
                }
            }
            return ret;
        }

        public override bool Close()
        {
            // Returns true only when an open port closed without error; false means either it was
            // not open or Close threw, the latter leaving the exception in _exception.
            if (IsConnected)
            {
                try
                {
                    client.Close();
                    return true;
                }
                catch (System.Exception ex)
                {
                    _exception = ex;
                }
            }
            return false;
        }

        public override void ClearException()
        {
            _exception = null;
        }

        public override void DiscardInBuffer()
        {
            client.DiscardInBuffer();
        }

        public override void DiscardOutBuffer()
        {
            client.DiscardOutBuffer();
        }

        public override int InBufferBytesCount => client.BytesToRead;

        public override int OutBufferBytesCount => client.BytesToWrite;

        public override void ClearStream()
        {
            // Only discards when the driver reports pending bytes, so calling this on an empty
            // input buffer does nothing.
            if (InBufferBytesCount > 0)
            {
                DiscardInBuffer();
            }
        }

        internal Stream streamBuffer
        {
            // SerialPort.BaseStream throws if the port is not open, so this getter is only usable
            // after Open.
            get => client == null ? null : client.BaseStream;
        }

        private void SerialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            GetPinState(e.EventType);
        }

        /// <summary>
        /// Logs which modem line changed and returns the current level of CD, CTS or DSR; Break,
        /// Ring and any other change return false.
        /// </summary>
        private bool GetPinState(SerialPinChange serialPinChange)
        {
            bool signal = false;

            switch (serialPinChange)
            {
                case SerialPinChange.Break:
                    Logger.Console.Log("Сигнал переривання (Break)!", Logger.LogType.Info);
                    break;
                case SerialPinChange.CDChanged:
                    Logger.Console.Log("Зміна стану Data Carrier Detect (CD).", Logger.LogType.Info);
                    signal = client.CDHolding;
                    break;
                case SerialPinChange.CtsChanged:
                    Logger.Console.Log("Зміна стану Clear to Send (CTS).", Logger.LogType.Info);
                    signal = client.CtsHolding;
                    break;
                case SerialPinChange.DsrChanged:
                    Logger.Console.Log("Зміна стану Data Set Ready (DSR).", Logger.LogType.Info);
                    signal = client.DsrHolding;
                    break;
                case SerialPinChange.Ring:
                    Logger.Console.Log("Індикатор дзвінка (Ring) активовано.", Logger.LogType.Info);
                    break;
                default:
                    break;
            }
            return signal;
        }

        /// <summary>
        /// Logs each receive error kind at Info level; it does not stop or reset the port.
        /// </summary>
        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            switch (e.EventType)
            {
                case SerialError.RXOver:
                    Logger.Console.Log("Переповнення буфера отриманих даних!", Logger.LogType.Info);
                    break;
                case SerialError.Overrun:
                    Logger.Console.Log("Переповнення приймача!", Logger.LogType.Info);
                    break;
                case SerialError.RXParity:
                    Logger.Console.Log("Помилка парності!", Logger.LogType.Info);
                    break;
                case SerialError.Frame:
                    Logger.Console.Log("Помилка кадру!", Logger.LogType.Info);
                    break;
                default:
                    Logger.Console.Log("Невідома помилка!", Logger.LogType.Info);
                    break;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // A negative offset is treated as 0 and a non-positive count as the whole buffer
            // length, e.g. Read(buf, -1, 0) on a 64-byte buffer asks for up to 64 bytes at index
            // 0.
            return client.Read(buffer, offset >= 0 ? offset : 0, count > 0 ? count : buffer.Length);
        }

        /// <summary>
        /// Non-blocking: returns only what is already buffered, capped at length, or null when
        /// nothing is waiting.
        /// </summary>
        public override byte[] Read(int length = 4096)
        {
            memoryStream.SetLength(0);
            try
            {
                var bytesToRead = client.BytesToRead;

                if (bytesToRead > 0)
                {
                    // Читаем столько, чтобы не выйти за пределы буфера
                    int readSize = Math.Min(bytesToRead, length);
                    var buffer = new byte[readSize];
                    int readBytes = client.Read(buffer, 0, readSize);

                    if (readBytes > 0)
                    {
                        memoryStream.Write(buffer, 0, readBytes);
                        return memoryStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Console.Log("Error reading data: " + ex.Message, Logger.LogType.Fatal);
                throw;
            }

            return null;
        }

        /// <summary>
        /// Collects up to length bytes, polling the port, and returns what it gathered; the result
        /// may be shorter than length, or empty, if the timeout passes.
        /// </summary>
        public byte[] Read(int length = 4096, int timeOut = 120)
        {
            memoryStream.SetLength(0);
            try
            {
                // Ожидаем поступление данных, которые нужно прочитать
                var waitData = true;
                // The timeout is measured from entry, not from the last byte received, and is only
                // checked while no data is pending.
                var last = DateTime.Now;
                while (waitData)
                {
                    var bytesToRead = client.BytesToRead;
                    if (bytesToRead > 0)
                    {
                        // Читаем столько, чтобы не выйти за пределы буфера
                        int readSize = Math.Min(bytesToRead, length);
                        var buffer = new byte[readSize];
                        int readBytes = client.Read(buffer, 0, readSize);

                        if (readBytes > 0)
                        {
                            memoryStream.Write(buffer, 0, readBytes);
                            // Counting down the remaining demand, e.g. length 100 receiving 60
                            // then 40 leaves 0 and ends the loop after two reads.
                            length -= readBytes;
                        }
                        waitData = length > 0;
                    }
                    else
                    {
                        // timeOut is in seconds; with no data the loop spins until this many
                        // seconds have passed since the call began.
                        waitData = (DateTime.Now - last).TotalSeconds <= timeOut;
                    }
                    bytesToRead = client.BytesToRead;
                }

                return memoryStream.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Console.Log("Error reading data: " + ex.Message, Logger.LogType.Fatal);
                throw;
            }
        }

        /// <summary>
        /// Converts a read exception into a false return, saving the message in errorMessage;
        /// bytesRead is 0 whenever it returns false.
        /// </summary>
        public override bool TryRead(byte[] buffer, int offset, int count, out int bytesRead)
        {
            var ret = false;
            errorMessage = String.Empty;
            bytesRead = 0;
            try
            {
                bytesRead = Read(buffer, offset, count);
                ret = true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            return ret;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                // The whole buffer is copied through the scratch stream and sent, and the finally
                // block empties the stream again even if the port write throws.
                memoryStream.SetLength(0);
                memoryStream.Write(buffer, 0, buffer.Length);
                client.Write(memoryStream.ToArray(), 0, (int)memoryStream.Length);
            }
            finally
            {
                memoryStream.SetLength(0);
            }
        }

        public override void Write(byte[] data)
        {
            try
            {
                // An empty array returns before the output buffer is touched.
                if (data.Length == 0) return;
                // Anything still queued for transmission is dropped before this write, so a new
                // message replaces unsent earlier output instead of following it.
                client.DiscardOutBuffer();
                client.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                Logger.Console.Log("Error writing data: " + ex.Message, Logger.LogType.Fatal);
                throw;
            }
        }

        /// <summary>
        /// Polls the port on a worker thread until count bytes have been copied into buffer
        /// starting at offset, or cancellation is requested.
        /// </summary>
        public override async Task<int?> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<int?>();
            var readBytesTotal = 0;

            await Task.Run(async () =>
            {
                try
                {
                    while (readBytesTotal < count && !cancellationToken.IsCancellationRequested)
                    {
                        var bytesToRead = client.BytesToRead;
                        if (bytesToRead > 0)
                        {
                            // Читаем столько, чтобы не выйти за пределы буфера
                            var readSize = Math.Min(count - readBytesTotal, bytesToRead);
                            // Each pass reads no more than is both pending and still needed, e.g.
                            // count 8 with 5 then 3 arriving gives readSize 5 then 3 and a total
                            // of 8.
                            readBytesTotal += client.Read(buffer, offset + readBytesTotal, readSize);
                        }

                        // Задержка для освобождения процессора
                        await Task.Delay(10);
                    }

                    // Only a complete read yields a number; if cancellation ends the loop early,
                    // the bytes already copied remain in buffer but the result is null.
                    if (readBytesTotal >= count)
                    {
                        tcs.TrySetResult(readBytesTotal);
                    }
                    else
                    {
                        tcs.TrySetResult(null);
                    }
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }, cancellationToken);

            try
            {
                // A port exception captured by TrySetException is rethrown here to the caller.
                return await tcs.Task;
            }
            catch (TaskCanceledException)
            {
                return null; // Таймаут
            }
        }

        public override async Task<int?> WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            try
            {
                // The blocking port write runs on the thread pool; like Write(byte[]) it first
                // drops any queued output.
                var bytesWritten = await Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    client.DiscardOutBuffer();
                    client.Write(buffer, offset, count);
                    // Reports the requested count, since SerialPort.Write returns nothing.
                    return count;
                }, cancellationToken);

                return bytesWritten;
            }
            catch (OperationCanceledException)
            {
                return null; // Таймаут
            }
        }
    }
}
