/*
 * Serves one WebSocket connection on which each incoming message triggers
 * ServiceCommand.SaveConfig. The result is serialized by BuildReply and sent back. The handler
 * keeps no state of its own besides what BaseRouteHandler holds.
 */
using System.Threading.Tasks;
using CommonClasses;
using Serilog;

namespace POSServer.Servers.WebSocketServer.POSRouteHandlers
{
    /// <summary>
    /// Saves the device configuration on each message; the message content plays no part.
    /// </summary>
    internal class SaveConfigRouteHandler : BaseRouteHandler
    {
        private SaveConfigRouteHandler(Microsoft.AspNetCore.Http.HttpContext context, Language language)
            : base(context, language)
        {
        }

        /// <summary>
        /// The constructor is private, so a handler is always initialized through InitializeAsync
        /// before RunAsync is used.
        /// </summary>
        public static async Task<SaveConfigRouteHandler> CreateAsync(Microsoft.AspNetCore.Http.HttpContext context, Language language = Language.En)
        {
            var handler = new SaveConfigRouteHandler(context, language);
            await handler.InitializeAsync();
            return handler;
        }

        public override async Task RunAsync()
        {
            _client.OnOpen += () => Log.Information("OnOpen > " + _context.Connection.Id);
            _client.OnClose += () => Log.Information("OnClose > " + _context.Connection.Id);
            _client.OnError += err => Log.Error("OnError > " + _context.Connection.Id + ": " + err);
            // ServiceCommand.SaveConfig is called anew for every message, so each message gets its
            // own reply.
            _client.OnMessage += async msg => await SendAsync(BuildReply(ServiceCommand.SaveConfig));

            await _client.RunAsync();
        }
    }
}
