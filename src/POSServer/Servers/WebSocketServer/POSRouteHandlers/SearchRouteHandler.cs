using System;
using System.Threading;
using System.Threading.Tasks;
using CommonClasses;
using CommonClasses.Devices.Search.POS;
using Serilog;

namespace POSServer.Servers.WebSocketServer.POSRouteHandlers
{
    /// <summary>
    /// Runs the search of the request on each message and sends its result. The search is registered under
    /// its ScanId for as long as it runs, so DELETE devices/search/{ProcessId} stops it; closing the socket stops it too.
    /// </summary>
    internal class SearchRouteHandler : BaseRouteHandler
    {
        private readonly POSScanRequest _request;
        private readonly CancellationTokenSource _closed = new CancellationTokenSource();

        private SearchRouteHandler(Microsoft.AspNetCore.Http.HttpContext context, POSScanRequest request, Language language)
            : base(context, language)
        {
            _request = request;
        }

        public static async Task<SearchRouteHandler> CreateAsync(Microsoft.AspNetCore.Http.HttpContext context, POSScanRequest request, Language language = Language.En)
        {
            var handler = new SearchRouteHandler(context, request, language);
            await handler.InitializeAsync();
            return handler;
        }

        public override async Task RunAsync()
        {
            _client.OnOpen += () => Log.Information("OnOpen > " + _context.Connection.Id);
            _client.OnClose += () => { Log.Information("OnClose > " + _context.Connection.Id); _closed.Cancel(); };
            _client.OnError += err => Log.Error("OnError > " + _context.Connection.Id + ": " + err);
            _client.OnMessage += async msg => await SendAsync(BuildReply(Search));

            await _client.RunAsync();
        }

        private Result Search()
        {
            using (CancellationTokenSource cts = CommonClasses.TaskProcessManager.TaskProcessManager.Register(_request.ScanId, _closed.Token))
                return ServiceCommand.SearchTerminals(_request, cts.Token);
        }

        public override void Dispose()
        {
            _closed.Dispose();
            base.Dispose();
        }
    }
}
