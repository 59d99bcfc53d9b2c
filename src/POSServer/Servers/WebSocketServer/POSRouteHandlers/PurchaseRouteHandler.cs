/*
 * Serves one WebSocket connection bound to one device. Each message is first read as an
 * acknowledgement; only if that is not accepted is it read as a purchase and passed to
 * ServiceCommand.Purchase for the device fixed at creation. The result, or the parse error, is
 * serialized by BuildReply and sent through SendAsync with the request's RequireAck flag.
 */
using System.Threading.Tasks;
using CommonClasses;
using CommonClasses.TransportProtocol.ExternalClientConnect;
using POSServer.Controllers;
using Serilog;

namespace POSServer.Servers.WebSocketServer.POSRouteHandlers
{
    /// <summary>
    /// Handles purchase requests on one socket for the device given at creation; a second request with
    /// Continue_Payment continues a payment that waits for the signature. A reply is resent until delivery
    /// is acknowledged when the request sets RequireAck.
    /// </summary>
    internal class PurchaseRouteHandler : BaseRouteHandler
    {
        private readonly string _deviceId;

        public WebSocketExternalClient Client => _client;

        private PurchaseRouteHandler(Microsoft.AspNetCore.Http.HttpContext context, string deviceId, Language language)
            : base(context, language)
        {
            _deviceId = deviceId;
        }

        /// <summary>
        /// The constructor is private, so handlers come only from here and are initialized before
        /// RunAsync is called.
        /// </summary>
        public static async Task<PurchaseRouteHandler> CreateAsync(Microsoft.AspNetCore.Http.HttpContext context, string deviceId, Language language = Language.En)
        {
            var handler = new PurchaseRouteHandler(context, deviceId, language);
            await handler.InitializeAsync();
            return handler;
        }

        public override async Task RunAsync()
        {
            // The handlers are attached before _client.RunAsync starts, so they are in place when
            // it raises events.
            _client.OnOpen += () => Log.Information("OnOpen > " + _context.Connection.Id);
            _client.OnClose += () => Log.Information("OnClose > " + _context.Connection.Id);
            _client.OnError += err => Log.Error("OnError > " + _context.Connection.Id + ": " + err);
            _client.OnMessage += async msg => await HandleMessage(msg);

            await _client.RunAsync();
        }

        private async Task HandleMessage(string msg)
        {
            // A message accepted as an acknowledgement gets no reply and is not treated as a
            // purchase.
            using (var ceAck = new ControllerExecution<AckMessage>(msg))
            {
                if (ceAck.isDataReading && TryHandleAck(ceAck.bodyData))
                    return;
            }

            // Stays false when the body cannot be read, so the error reply is sent without waiting
            // for an acknowledgement.
            var requireAck = false;
            string response = BuildReply(() =>
            {
                using (var ce = new ControllerExecution<PerformPurchaseDTO>(msg))
                {
                    if (!ce.isDataReading)
                        return Result.Fail<ErrorResponse>(ce.errorResponse);
                    Log.Information("Purchase > " + msg);
                    var res = ServiceCommand.Purchase(_deviceId, ce.bodyData);
                    // The flag is read from the request after the purchase has run.
                    requireAck = ce.bodyData.RequireAck;
                    return res;
                }
            });

            await SendAsync(response, requireAck);
        }
    }
}
