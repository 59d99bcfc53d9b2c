/*
 * RunAsCustomService wraps the host in WebHostService and hands it to ServiceBase.Run, which
 * blocks until the service stops.
 */
using System.ServiceProcess;
using Microsoft.AspNetCore.Hosting;

namespace POSServer
{
    internal static class WebHostServiceExtensions
    {
        public static void RunAsCustomService(this IWebHost host)
        {
            var webHostService = new WebHostService(host);
            ServiceBase.Run(webHostService);
        }
    }
}
