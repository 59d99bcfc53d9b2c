using System.Collections.Generic;
using System.Linq;
using POSServer.Controllers.Base.Routers;
using Microsoft.AspNetCore.Mvc;

namespace POSServer.Controllers.Base
{
  /// <summary>
  /// controller base abstract class
  /// implement interface
  /// </summary>
  /// <MetaDataID>{E403C04F-5882-418E-BACA-3253F7B2C0E6}</MetaDataID>
  public abstract class BaseController : ControllerBase, IBaseController
  {
    /// <summary>
    /// Name the controller reports through IBaseController.
    /// </summary>
    public abstract string ControllerName { get; }
    #region IBaseController Implementation
    /// <summary>
    /// Returns no routes unless a derived controller overrides this.
    /// </summary>
    public virtual IEnumerable<RouteDescriptor> GetControllerRoutes()
    {
      // no routes available by default
      return Enumerable.Empty<RouteDescriptor>();
    }
    /// <summary>
    /// Denies every route unless overridden; derived controllers must grant access explicitly.
    /// </summary>
    public virtual bool IsRouteAccessible(string routeTemplate, string httpMethod)
    {
      // no route is accessible by any user by default, need to override this method to grant access to routes.
      return false;
    }
    #endregion
  }
}
