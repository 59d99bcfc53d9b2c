/*
 * ASP.NET Core middleware that takes over WebSocket requests and passes every other request to the
 * next middleware. For a WebSocket request it accepts the socket and reports it to the shared
 * WebSocketConnection. It then reads frames until the socket leaves the Open state, sending text,
 * binary and close frames to that connection.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace POSServer.Servers.WebSocketServer
{
    internal class WebSocketServerMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly WebSocketConnection _connection;

        public WebSocketServerMiddleware(RequestDelegate next, WebSocketConnection connection)
        {
            _next = next;
            _connection = connection;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            if (context.WebSockets.IsWebSocketRequest)
            {

                WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
                var path = context.Request.Path;

                _connection.OnOpen(socket);

                await Receive(socket, (result, buffer) =>
                {
                    switch (result.MessageType)
                    {
                        case WebSocketMessageType.Text:
                            {
                                // Text is cut at the first NUL character, so "ab\0cd" is delivered
                                // as "ab"; text with no NUL is passed whole.
                                var msg = Encoding.UTF8.GetString(buffer);
                                var end = msg.IndexOf('\0');
                                _connection.OnMessage(socket, end < 0 ? msg : msg.Substring(0, end));
                                break;
                            }
                        case WebSocketMessageType.Binary:
                            _connection.OnBinary(socket, buffer);
                            break;
                        // Once a close frame is received the socket state is no longer Open, so
                        // Receive stops after this call.
                        case WebSocketMessageType.Close:
                            _connection.OnClose(socket);
                            break;
                    }
                });
            }
            else
            {
                await _next(context);
            }
        }

        /// <summary>
        /// Reuses one 1024-byte buffer and gives the handler a copy trimmed to result.Count, so
        /// later reads cannot change data already passed on. A message longer than 1024 bytes
        /// reaches the handler in several calls.
        /// </summary>
        private async Task Receive(WebSocket socket, Action<WebSocketReceiveResult, byte[]> handler)
        {
            byte[] buffer = new byte[1024];
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                byte[] resizedBuffer = new byte[result.Count];
                Array.Copy(buffer, resizedBuffer, result.Count);
                handler(result, resizedBuffer);
            }
        }
    }
}
