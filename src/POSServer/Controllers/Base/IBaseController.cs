using System.Collections.Generic;

namespace POSServer.Controllers.Base
{
  /// <summary>
  /// Controller base interface
  /// </summary>
  /// <MetaDataID>{4E2AB85D-1492-4DC1-8608-5F8155EE12F1}</MetaDataID>
  public interface IBaseController
  {
    /// <summary>
    /// Name by which the controller identifies itself.
    /// </summary>
    string ControllerName { get; }
    /// <summary>
    /// Retrieves all available routes in the controller.
    /// </summary>
    IEnumerable<Routers.RouteDescriptor> GetControllerRoutes();

    /// <summary>
    /// determines whether the controller route is accessible or not for the user.
    /// </summary>
    /// <param name="routeTemplate">routeTemplate</param>
    /// <param name="httpMethod">httpMethod</param>
    /// <returns></returns>
    bool IsRouteAccessible(string routeTemplate, string httpMethod);
  }
}
