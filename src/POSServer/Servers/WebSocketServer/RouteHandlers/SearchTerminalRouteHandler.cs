/*
 * Declares the handler for the "search" route, whose HandleAsync completes at once without reading
 * the message or replying.
 */
using System.Threading.Tasks;
using CommonClasses.Models.Devices;
using CommonClasses.TransportProtocol.ExternalClientConnect;

namespace POSServer.Servers.WebSocketServer.RouteHandlers
{
    internal class SearchTerminalRouteHandler: IWebSocketRouteHandler
    {
        public string Route => "search";

        public async Task HandleAsync(WebSocketExternalClient client, string message)
        {
           

        }
    }
}
