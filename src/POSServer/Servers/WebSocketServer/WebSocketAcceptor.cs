/*
 * Upgrades an incoming HTTP request to a WebSocket and hands the connection to a
 * WebSocketExternalClient for as long as it runs. Requests that are not WebSocket requests get a
 * 400 status with a plain-text message.
 */
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Serilog;
using POSServer.Servers.WebSocketServer;
using CommonClasses;

using CommonClasses.TransportProtocol.ExternalClientConnect;

namespace POSServer.Servers.WebSocketServer
{
    static class WebSocketAcceptor
    {
        public static async Task AcceptAsync(HttpContext context, IWebSocketRouteHandler routeHandler)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync("WebSocket expected");
                return;
            }

            // The socket is disposed only after RunAsync completes, so the client owns it while it
            // runs and this method does not return until then.
            using (var socket = await context.WebSockets.AcceptWebSocketAsync())
            {
                var ws = new WebSocketExternalClient(socket, null, null);
                await ws.RunAsync();
            }
        }
    }
}
