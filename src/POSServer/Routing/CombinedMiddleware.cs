/*
 * ASP.NET Core middleware that normalizes a request's content type and then passes the request to
 * the next middleware. When the request is a WebSocket upgrade, it accepts the handshake first.
 * UseCombinedMiddleware registers it in the pipeline and passes the route template list to its
 * constructor.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using CommonClasses.Helpers;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using POSServer.Consts;
using CommonClasses;
using Microsoft.AspNetCore.Http.Features;
using System.Net.WebSockets;
using Microsoft.Extensions.Primitives;
using CommonClasses.Devices.POSTerminal.Statuses;
using POSServer.Controllers;
using CommonClasses.ClassesExtension;
using CommonClasses.Localization;
using CommonClasses.Log;
using CommonClasses.Devices.POSTerminal.Device;

namespace POSServer.Routing
{
    internal class CombinedMiddleware
    {
        private readonly RequestDelegate _next;

        private readonly List<KeyValuePair<string, Dictionary<string, string>>> _routeTemplates;

        public CombinedMiddleware(RequestDelegate next, List<KeyValuePair<string, Dictionary<string, string>>> routeTemplates)
        {
            _next = next;
            _routeTemplates = routeTemplates;
        }

        public async Task Invoke(HttpContext context)
        {
            // Если в запросе котнроллеры POS, достаточно поставить дататипа. 
            if (context?.Request != null)
            {
                // A request with no Content-Type is treated as JSON, so the empty-body check below
                // also applies to it.
                if (string.IsNullOrWhiteSpace(context.Request.ContentType))
                {
                    context.Request.ContentType = "application/json";
                }

                if (context.Request.ContentType.Equals("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    // GetValueOrDefault treats a missing Content-Length as 0, so both an absent
                    // header and an explicit 0 qualify. "{}" is written only when the body stream
                    // reports that it is writable.
                    if (context.Request.ContentLength.GetValueOrDefault() == 0 && context.Request.Body.CanWrite)
                    {
                        var emptyJsonBytes = Encoding.UTF8.GetBytes("{}");
                        await context.Request.Body.WriteAsync(emptyJsonBytes, 0, emptyJsonBytes.Length);
                    }
                }
            }

            // WebSocket upgrade requests are accepted here, and every other request goes straight
            // to the next middleware.
            if (context.WebSockets.IsWebSocketRequest)
            {
                await HandleWebSocketRequest(context);
            }
            else
            {
                await HandleHttpRequest(context);
            }
        }

        private async Task HandleWebSocketRequest(HttpContext context)
        {
            // The handshake is completed before _next runs, so the socket is already accepted when
            // later middleware execute.
            await context.WebSockets.AcceptWebSocketAsync();
            await _next(context);
        }

        private async Task HandleHttpRequest(HttpContext context)
        {
            await _next(context);
        }
    }

    internal static class CombinedMiddlewareExtensions
    {
        public static IApplicationBuilder UseCombinedMiddleware(
                    this IApplicationBuilder builder,
                    List<KeyValuePair<string, Dictionary<string, string>>> routeTemplates)
        {
            // UseMiddleware passes routeTemplates as the constructor argument that follows the
            // RequestDelegate.
            return builder.UseMiddleware<CombinedMiddleware>(routeTemplates);
        }
    }
}
