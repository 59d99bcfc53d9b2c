/*
 * Wraps an already accepted, open WebSocket as an external client: incoming text frames become
 * OnMessage events, and outgoing strings become single text frames. The abstract base supplies the
 * Id, the IsConnected flag guarded by _sync, and the Open, Close, Message and Error events, which
 * the WebSocket subclass raises. A caller constructs the client, subscribes to the events, then
 * awaits RunAsync. RunAsync loops until the socket leaves the Open state or the token source is
 * cancelled by CloseAsync or Dispose.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Serilog;

namespace CommonClasses.TransportProtocol.ExternalClientConnect
{ 
    public abstract class BaseExternalClient : IExternalClientConnect, IDisposable
    {
        public string Id { get; protected set; }
        public bool IsConnected { get; protected set; }

        public event Action OnOpen;
        public event Action OnClose;
        public event Action<string> OnMessage;
        public event Action<string> OnError;

        protected readonly object _sync = new object();

        protected BaseExternalClient()
        {
            Id = Guid.NewGuid().ToString();
        }

        public abstract Task SendAsync(string message);
        public abstract Task CloseAsync(string reason = null);

        protected void RaiseOpen() => OnOpen?.Invoke();
        protected void RaiseClose() => OnClose?.Invoke();
        protected void RaiseMessage(string message) => OnMessage?.Invoke(message);
        protected void RaiseError(string error) => OnError?.Invoke(error);

        /// <summary>
        /// Raises OnClose even when CloseAsync already did, so close handlers may run more than
        /// once for one client.
        /// </summary>
        public virtual void Dispose()
        {
            lock (_sync)
            {
                IsConnected = false;
            }

            RaiseClose();
        }
    }

    public class WebSocketExternalClient : BaseExternalClient
    {
        private  ILogger _logger;

        private readonly WebSocket _socket;
        /// <summary>
        /// A token source supplied by the caller is cancelled here but never disposed, so
        /// cancelling it elsewhere also stops RunAsync.
        /// </summary>
        private readonly CancellationTokenSource _cts;

        public WebSocketExternalClient(WebSocket socket, CancellationTokenSource cts = null, ILogger logger = null)
        {
            _socket = socket ?? throw new ArgumentNullException(nameof(socket));
            IsConnected = socket != null && socket.State == WebSocketState.Open;
            if(!IsConnected)
                throw new InvalidOperationException("WebSocket is not in an open state.");

            _logger = logger?.ForContext<WebSocketExternalClient>(); 

            _cts = cts ?? new CancellationTokenSource();

            // A non-blank connection ID from ConnectionContext replaces the GUID, so the client
            // carries that ID.
            if (!string.IsNullOrWhiteSpace(ConnectionContext.ConnectionId))
            {
                Id = ConnectionContext.ConnectionId;
            }
        }

        public async Task RunAsync()
        {
            RaiseOpen();

            var buffer = new byte[4096];

            try
            {
                while (_socket.State == WebSocketState.Open && !_cts.IsCancellationRequested)
                {
                    var sb = new StringBuilder();
                    WebSocketReceiveResult result;

                    // Gathers the fragments of one message in 4096-byte reads until EndOfMessage.
                    // For example, a 10000-byte message takes three reads of 4096, 4096 and 1808
                    // bytes.
                    do
                    {
                        result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // On a Close frame, CloseAsync marks the client disconnected and
                            // cancels the token, and the outer loop then stops because the socket
                            // is no longer Open.
                            await CloseAsync("Client closed");
                            break;
                        }

                        sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                    while (!result.EndOfMessage);

                    var message = sb.ToString();
                    RaiseMessage(message);
                }
            }
            catch (Exception ex)
            {
                // Any receive failure is reported through OnError before closing, including the
                // OperationCanceledException thrown when the token is cancelled during a read.
                RaiseError(ex.Message);
                await CloseAsync("Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Each message goes out as one complete text frame. Failures are reported through OnError
        /// and still rethrown to the caller.
        /// </summary>
        public override async Task SendAsync(string message)
        {
            if (_socket.State != WebSocketState.Open)
                throw new InvalidOperationException("WebSocket is not connected.");

            try
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                var segment = new ArraySegment<byte>(bytes);
                await _socket.SendAsync(segment, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                RaiseError("Send failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends the close frame only while the socket is Open. Clearing the flag, cancelling the
        /// token and raising OnClose happen in every case, so calling this twice raises OnClose
        /// twice.
        /// </summary>
        public override async Task CloseAsync(string reason = null)
        {
            if (_socket.State == WebSocketState.Open)
            {
                try
                {
                    await _socket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        reason ?? "Closed",
                        CancellationToken.None
                    );
                }
                catch
                {
                    // Игнорируем ошибки при уже закрытом сокете
                }
            }

            lock (_sync)
            {
                IsConnected = false;
            }

            _cts.Cancel();
            RaiseClose();
        }

        public override void Dispose()
        {
            base.Dispose();

            _cts.Cancel();
            _socket?.Dispose();
        }
    }
}
