using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommonClasses;
using Microsoft.AspNetCore.Http;
using Serilog;

namespace POSServer
{
    /// <summary>
    /// Logs each request and sets the connection and device ids that the log lines of the request carry.
    /// </summary>
    public class ControllerLogMiddleware
    {
        private static readonly Regex DeviceRoute = new Regex(
            @"^/api/(?:pos/(?!devices?/|protocol/)(?<id>[^/]+)/|(?:pos/)?devices/(?!search(?:/|$)|register$)(?<id>[^/]+))",
            RegexOptions.IgnoreCase);

        private readonly RequestDelegate _next;

        public ControllerLogMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            ConnectionContext.ConnectionId = context.Connection.Id;
            Match match = DeviceRoute.Match(context.Request.Path.Value ?? "");
            ConnectionContext.DeviceId = match.Success ? match.Groups["id"].Value : context.Request.Query["deviceId"].ToString();

            Log.Information($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} from {context.Connection.RemoteIpAddress}");
            // The body stays readable after model binding, for the validation filter.
            context.Request.EnableBuffering();
            await _next(context);
            Log.Information($"{context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
        }
    }
}
