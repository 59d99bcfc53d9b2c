using Microsoft.AspNetCore.Mvc.ActionConstraints;

namespace POSServer.Controllers
{
    /// <summary>
    /// Accepts only WebSocket requests, so an action that upgrades can share its route with a plain HTTP action:
    /// MVC takes the constrained action for a WebSocket request and the unconstrained one otherwise.
    /// </summary>
    internal class WebSocketRequestAttribute : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(Microsoft.AspNetCore.Routing.RouteContext routeContext, Microsoft.AspNetCore.Mvc.Abstractions.ActionDescriptor action)
        {
            return routeContext.HttpContext.WebSockets.IsWebSocketRequest;
        }
    }
}
