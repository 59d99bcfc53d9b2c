using POSServer.Controllers.Base.Routers;
using System.Collections.Generic;

namespace POSServer.Controllers.Base
{
    /// <summary>
    /// Routes are exposed so access can be checked per template and HTTP method before a request is
    /// dispatched.
    /// </summary>
    internal interface IBaseController
    {
        string ControllerName { get; }

        /// <summary>
        /// Возвращает все маршруты контроллера
        /// </summary>
        IEnumerable<RouteDescriptor> GetControllerRoutes();

        /// <summary>
        /// Проверяет, доступен ли маршрут для указанного шаблона и HTTP-метода
        /// </summary>
        bool IsRouteAccessible(string routeTemplate, string httpMethod);
    }
}
