/*
 * Holds callbacks for a WebSocket's open, close, text and binary events, each defaulting to a
 * no-op, and sends text frames. Start passes this instance to a setup action that assigns
 * handlers.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace POSServer.Servers.WebSocketServer
{
    internal class WebSocketConnection
    {

        public void Start(Action<WebSocketConnection> connection)
        {
            connection.Invoke(this);
        }


        /// <summary>
        /// Nullable setters allow null, so invokers should check before calling.
        /// </summary>
        public Action<WebSocket>? OnOpen { get; set; } = (webSocket) => { };
        public Action<WebSocket>? OnClose { get; set; } = (webSocket) => { };
        public Action<WebSocket, string>? OnMessage { get; set; } = (webSocket, message) =>
        {

        };
        public Action<WebSocket, byte[]>? OnBinary { get; set; } = (webSocket, bytes) => { };

        public async Task SendAsync(WebSocket socket, string message)
        {
            // Sends nothing unless open; ASCII gives one byte per character, so the message length
            // is the byte count.
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(new ArraySegment<byte>(Encoding.ASCII.GetBytes(message), 0, message!.Length), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }
}
