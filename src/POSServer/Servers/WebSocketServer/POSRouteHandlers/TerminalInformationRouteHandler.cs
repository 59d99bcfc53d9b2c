using System.Threading.Tasks;
using CommonClasses;
using CommonClasses.Devices;
using Serilog;

namespace POSServer.Servers.WebSocketServer.POSRouteHandlers
{
    /// <summary>
    /// Answers each message with the information of the terminal given at creation.
    /// </summary>
    internal class TerminalInformationRouteHandler : BaseRouteHandler
    {
        private readonly POSDeviceDTO _device;

        public TerminalInformationRouteHandler(Microsoft.AspNetCore.Http.HttpContext context, POSDeviceDTO device, Language language = Language.En)
            : base(context, language)
        {
            _device = device;
            // Accepted here, as the other synchronous handlers do, so RunAsync starts on an open socket.
            InitializeAsync().GetAwaiter().GetResult();
        }

        public override async Task RunAsync()
        {
            _client.OnOpen += () => Log.Information("OnOpen > " + _context.Connection.Id);
            _client.OnClose += () => Log.Information("OnClose > " + _context.Connection.Id);
            _client.OnError += err => Log.Error("OnError > " + _context.Connection.Id + ": " + err);
            _client.OnMessage += async msg => await SendAsync(BuildReply(() => ServiceCommand.GetTerminalInfo(_device)));

            await _client.RunAsync();
        }
    }
}
