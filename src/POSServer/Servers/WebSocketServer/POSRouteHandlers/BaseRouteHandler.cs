/*
 * Provides the shared plumbing for WebSocket route handlers. A derived handler's factory awaits
 * InitializeAsync to accept the socket and wrap it in a WebSocketExternalClient, and the abstract
 * RunAsync then drives the message loop. Replies go out through SendAsync, which can wait for a
 * delivery acknowledgement and resend until one arrives; an incoming AckMessage goes to
 * TryHandleAck, which completes that wait. The pending acknowledgement is a single field shared by
 * SendAsync, SendInternalAsync and TryHandleAck, so each new send replaces the previous one.
 * BuildReply maps a request's Result into a JSON reply string.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using CommonClasses.TransportProtocol.ExternalClientConnect;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog;

namespace POSServer.Servers.WebSocketServer.POSRouteHandlers
{
    internal abstract class BaseRouteHandler : IDisposable
    {
        /// <summary>
        /// Used when SendAsync gets no ackTimeout: each unacknowledged attempt waits up to 5
        /// seconds before the next one.
        /// </summary>
        private static readonly TimeSpan DefaultAckTimeout = TimeSpan.FromSeconds(5);

        protected readonly HttpContext _context;
        protected readonly Language _language;
        protected WebSocket _socket;
        protected WebSocketExternalClient _client;

        /// <summary>
        /// Completion source for the reply that is waiting for an acknowledgement; it is null when
        /// the last send did not ask for one.
        /// </summary>
        private TaskCompletionSource<bool> _responseAck;

        protected BaseRouteHandler(HttpContext context, Language language)
        {
            _context = context;
            _language = language;
        }

        /// <summary>
        /// Must complete before RunAsync or SendAsync, since both use _socket and _client. The
        /// factories in derived classes await it right after construction.
        /// </summary>
        protected async Task InitializeAsync()
        {
            _socket = await _context.WebSockets.AcceptWebSocketAsync();
            _client = new WebSocketExternalClient(_socket, null, null);
        }

        /// <summary>
        /// Returns true only for a Delivery ack that completes a pending wait. Any other ack type,
        /// a null message, no pending send, or a wait that has already completed gives false, so
        /// the caller can treat the message as something else.
        /// </summary>
        protected bool TryHandleAck(AckMessage ackMessage)
        {
            if (ackMessage?.type_ack != TypeAck.Delivery)
                return false;

            return _responseAck?.TrySetResult(true) == true;
        }

        protected Task SendAsync(
            string message,
            bool requireAck = false,
            TimeSpan? ackTimeout = null,
            CancellationToken cancellationToken = default)
        {
            // When the socket is missing or not open, nothing is sent and the returned task is
            // already complete.
            if (_socket?.State != WebSocketState.Open)
                return Task.CompletedTask;

            var buffer = Encoding.UTF8.GetBytes(message);
            var timeout = ackTimeout ?? DefaultAckTimeout;

            // The completion source is created before the send starts, so an ack that arrives
            // during the send is not lost. RunContinuationsAsynchronously keeps the resumed send
            // loop from running inline on the thread that calls TryHandleAck.
            _responseAck = requireAck
                ? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)
                : null;

            return SendInternalAsync(buffer, requireAck, timeout, cancellationToken);
        }

        private async Task SendInternalAsync(
            byte[] buffer,
            bool requireAck,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            var attempt = 0;

            // The loop runs while the socket stays open. Without requireAck it returns after the
            // first send that does not throw. With requireAck it returns once the ack wins the
            // race against the timeout, and otherwise sends the same bytes again.
            while (_socket?.State == WebSocketState.Open)
            {
                attempt++;

                try
                {
                    // The full payload is logged only on the first attempt; retries log just the
                    // attempt number.
                    if (attempt == 1)
                    {
                        Log.Information("Return : " + Encoding.UTF8.GetString(buffer));
                        Log.Information("HEX : " + BitConverter.ToString(buffer));
                    }
                    else
                    {
                        Log.Information($"Repeat send answer ... attempt {attempt}");
                    }

                    await _socket.SendAsync(new ArraySegment<byte>(buffer),
                        WebSocketMessageType.Text,
                        true,
                        cancellationToken);

                    if (!requireAck)
                        return;

                    // Task.Delay honours the token. A cancelled delay ends the race without the
                    // ack, and the backoff delay below then throws the cancellation.
                    var completed = await Task.WhenAny(_responseAck.Task,
                        Task.Delay(timeout, cancellationToken));

                    if (completed == _responseAck.Task && _responseAck.Task.Result)
                        return;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the caller sees it. Every other exception is
                    // logged and the send is tried again.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Fatal("Exception > " + ex.Message);
                }

                // The backoff grows by 200 ms per attempt and stops growing at 2 seconds: attempt
                // 1 waits 200 ms, attempt 3 waits 600 ms, and attempt 10 and later wait 2000 ms.
                await Task.Delay(TimeSpan.FromMilliseconds(200 * Math.Min(attempt, 10)), cancellationToken);
            }

            // Reached only when the socket leaves the Open state before the loop returned.
            Log.Warning("Ack was not received before socket closed");
        }

        /// <summary>
        /// Decodes only the first result.Count bytes, so bytes left in the buffer from an earlier,
        /// longer message are ignored.
        /// </summary>
        protected static string GetTextMessage(WebSocketReceiveResult result, byte[] buffer)
        {
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }

        /// <summary>
        /// Runs one request and turns its result into the JSON reply: the data of a known result type,
        /// else an ErrorResponse (unknown result, or the exception's code and texts).
        /// </summary>
        protected string BuildReply(Func<Result> request)
        {
            try
            {
                switch (request())
                {
                    case Result<BaseResponseDTO> r: return JsonConvert.SerializeObject(r.GetData());
                    case Result<CommonClasses.Response.HTTPValidationError> r: return JsonConvert.SerializeObject(r.GetData());
                    case Result<CommonClasses.Response.ValidationError> r: return JsonConvert.SerializeObject(r.GetData());
                    case Result<ErrorResponse> r: return JsonConvert.SerializeObject(r.GetData());
                    case Result<CommonClasses.Devices.Search.POS.POSScanResponse> r: return JsonConvert.SerializeObject(r.GetData());
                    // The var pattern matches everything left, null included, so every result
                    // yields a reply. The serialized result is appended to the description only
                    // when there is one.
                    case var r:
                        var er = new ErrorResponse
                        {
                            success = false,
                            code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = TerminalStatuses.ResultCodeIsUnknown.Description(_language),
                            error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(_language)
                        };
                        if (r != null)
                            er.description += " => " + JsonConvert.SerializeObject(r);
                        return JsonConvert.SerializeObject(er);
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                // AdditionalData supplies the code and texts that are copied into the
                // ErrorResponse.
                var error = ex.AdditionalData();
                return JsonConvert.SerializeObject(new ErrorResponse { success = false, code = error.ErrorCode, description = error.ErrorMessage, error = error.ErrorDescription });
            }
        }

        public abstract Task RunAsync();

        /// <summary>
        /// Disposes only the socket.
        /// </summary>
        public virtual void Dispose()
        {
            _socket?.Dispose();
        }
    }
}
