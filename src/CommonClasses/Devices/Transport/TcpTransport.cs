/*
 * Wraps a TcpClient and its NetworkStream behind the shared transport contract. It is built either
 * by connecting to a host and port with a bounded, retried connect, or by adopting an already
 * connected TcpClient. When it is built with the adopting constructor and the socket-connection
 * flag, Open, Close and Dispose leave the connection untouched. Reads and writes go through the
 * network stream with fixed send and receive timeouts, while the input-discard and pending-byte
 * members work on the underlying socket. Failures in reads and writes are logged and rethrown,
 * except that async cancellation yields null.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Serilog;
using System.IO.Ports;

namespace CommonClasses.Devices.Transport
{
    class TCPTransport : TransportBase, IDisposable
    {
        private readonly ILogger logger;
        private readonly string _ipAddress;
        private readonly int _port;
        /// <summary>
        /// When true, the transport does not own the connection, and Open, Close and Dispose return
        /// without acting on it.
        /// </summary>
        private bool _isSocketConnection = false;
        private TcpClient client;
        private System.Exception _exception;
        private NetworkStream networkStream;

        public override object Object => client;

        public override System.Exception Exception => _exception;

        public override bool IsConnected { get => client != null && client.Connected; }

        public override string GetConnectionPath()
        {
            return $"{_ipAddress}:{_port}";
        }

        public TCPTransport(string host, int port, Serilog.ILogger parentLogger = null)
        {
            logger = parentLogger;
            _ipAddress = host;
            _port = port;
            // Connects immediately; the constructor throws if all three 3-second attempts fail, so
            // an instance built this way starts connected.
            client = ConnectWithTimeout(host, port, timeoutMs: 3000);
            // Timeouts in milliseconds: 30 s socket send, 150 s socket receive, and slightly
            // shorter 25 s and 145 s on the stream used for actual I/O.
            client.SendTimeout = 30000;
            client.ReceiveTimeout = 150000;
            networkStream = client.GetStream();
            networkStream.WriteTimeout = 25000;
            networkStream.ReadTimeout = 145000;
        }

        public TCPTransport(TcpClient client, bool isSocketConnection = false, Serilog.ILogger parentLogger = null)
        {
            logger = parentLogger;
            // Because the field starts false, this OR simply takes the passed value.
            _isSocketConnection |= isSocketConnection;
            this.client = client;
            this.client.SendTimeout = 30000;
            this.client.ReceiveTimeout = 150000;
            networkStream = this.client.GetStream();
            networkStream.WriteTimeout = 25000;
            networkStream.ReadTimeout = 145000;
        }

        /// <summary>
        /// Each attempt waits at most timeoutMs for BeginConnect, then pauses 200 ms on failure;
        /// with the defaults the worst case is about 3 × (3000 + 200) ms before giving up.
        /// </summary>
        private TcpClient ConnectWithTimeout(string host, int port, int timeoutMs, int retryCount = 3)
        {
            Exception lastError = null;

            for (int attempt = 1; attempt <= retryCount; attempt++)
            {
                TcpClient c = null;
                try
                {
                    c = new TcpClient();
                    var iar = c.BeginConnect(host, port, null, null);
                    if (!iar.AsyncWaitHandle.WaitOne(timeoutMs))
                    {
                        c.Close();
                        // Thrown only to reach the catch below, which records it and moves on to
                        // the next attempt.
                        throw new TimeoutException($"Connect timeout {timeoutMs}ms (attempt {attempt})");
                    }

                    c.EndConnect(iar);
                    return c; // подключились — возвращаем
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    try { c?.Close(); } catch { }
                    Thread.Sleep(200); // маленькая пауза перед ретраем
                }
            }

            // After the last attempt the final failure becomes the inner exception.
            throw new Exception($"TCP connect failed after {retryCount} attempts to {host}:{port}", lastError);
        }


        public override void Dispose()
        {
            if (!_isSocketConnection)
            {
                networkStream?.Dispose();
                if (client != null)
                {
                    client.Close();
                }
            }
        }

        public override bool Open()
        {
            if (_isSocketConnection || IsConnected)
            {
                return true;
            }

            try
            {
                // Replaces the client with a fresh one and connects synchronously, without the
                // timeout and retry used by the constructor.
                client = new TcpClient();
                client.Connect(_ipAddress, _port);
                return true;
            }
            catch (Exception ex)
            {
                _exception = ex;
            }

            return false;
        }

        public override bool Close()
        {
            if (_isSocketConnection || !IsConnected)
            {
                return true;
            }

            try
            {
                client.Close();
                client.Dispose();
                // Nulling the client makes IsConnected false afterwards.
                client = null;
                return true;
            }
            catch (Exception ex)
            {
                _exception = ex;
            }

            return false;
        }

        public override void ClearException()
        {
            _exception = null;
        }

        public override void DiscardInBuffer()
        {
            // Drops the bytes the socket reports as available at this moment; a single Receive may
            // take fewer than that, and later arrivals are untouched.
            var available = InBufferBytesCount;
            if (available > 0)
            {
                byte[] buffer = new byte[available];
                _ = client.Client.Receive(buffer, 0, available, SocketFlags.None);
            }
        }

        public override void DiscardOutBuffer()
        {
            // TCP is not required
        }

        public override void ClearStream()
        {
            DiscardInBuffer();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return networkStream.Read(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Failures are logged and rethrown, so this returns true whenever it returns at all.
        /// </summary>
        public override bool TryRead(byte[] buffer, int offset, int count, out int bytesRead)
        {
            var ret = false;
            bytesRead = 0;
            try
            {
                bytesRead = Read(buffer, offset, count);
                ret = true;
            }
            catch (Exception ex)
            {
                logger?.Fatal("TryRead > " + ex.Message);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Blocks until exactly length bytes have arrived and returns the full buffer, e.g. length
        /// 10 read as 4 then 6 returns all 10.
        /// </summary>
        public override byte[] Read(int length = 4096)
        {
            byte[] buffer = new byte[length];
            int bytesRead = 0;
            // The token source is only checked between reads; a single blocked read is bounded by
            // the stream's 145 s ReadTimeout instead.
            CancellationTokenSource cts = new CancellationTokenSource(networkStream.ReadTimeout);

            try
            {
                while (bytesRead < length && !cts.Token.IsCancellationRequested)
                {
                    int read = networkStream.Read(buffer, bytesRead, length - bytesRead);
                    // A zero-byte read means the peer closed the connection, so it is reported as
                    // lost rather than looping forever.
                    if (read == 0)
                        throw new IOException("Connection lost during read operation.");
                    bytesRead += read;
                }
                return buffer;
            }
            catch (OperationCanceledException)
            {
                logger?.Fatal($"Read > Operation timed out after {networkStream.ReadTimeout} ms");
                throw;
            }
            catch (Exception ex)
            {
                logger?.Fatal("Read > " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Bytes waiting in the socket receive buffer, or 0 when the client has been nulled by
        /// Close.
        /// </summary>
        public override int InBufferBytesCount => client?.Client.Available ?? 0;

        public override int OutBufferBytesCount => 0;

        public override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                networkStream.Write(buffer, offset, count);
            }
            catch (Exception ex)
            {
                logger?.Fatal("Write > " + ex.Message);
                DiscardOutBuffer();
                throw;
            }
            finally { DiscardOutBuffer(); }
        }

        public override void Write(byte[] buffer)
        {
            Write(buffer, 0, buffer.Length);
        }

        public override async Task<int?> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            try
            {
                // Returns whatever one stream read delivers, which can be fewer than count, or 0
                // once the peer has closed.
                int bytesRead = await networkStream.ReadAsync(buffer, offset, count, cancellationToken);
                return bytesRead;
            }
            catch (OperationCanceledException)
            {
                logger?.Fatal("ReadAsync > Time out");
                return null; // Таймаут
            }
        }

        public override async Task<int?> WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            try
            {
                DiscardOutBuffer();
                // Returns count after the stream write finishes; cancellation is reported as null
                // instead of an exception.
                await networkStream.WriteAsync(buffer, offset, count, cancellationToken);
                return count;
            }
            catch (OperationCanceledException)
            {
                logger?.Fatal("WriteAsync > Time out");
                return null; // Таймаут
            }
        }
    }
}
