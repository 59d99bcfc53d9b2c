/*
 * Empty route description type, the element of the route lists that controllers return.
 */
namespace POSServer.Controllers.Base.Routers
{
  public class RouteDescriptor
  {
  }
}
