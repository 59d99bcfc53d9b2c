/*
 * Runs an ASP.NET Core web host as a Windows service: RunAsCustomService wraps the host in the
 * derived WebHostService and passes it to ServiceBase.Run, which blocks until the service stops.
 * The lifecycle overrides only call the base class, so start and stop behaviour is that of the
 * base service.
 */
namespace POSServer.ScalesServer.Hosting
{
    using System.ServiceProcess;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.AspNetCore.Hosting.WindowsServices;

    class WebHostService : Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService
    {
        private ILogger _logger;

        public WebHostService(IWebHost host) : base(host)
        {
            // GetRequiredService throws if no ILogger<WebHostService> is registered, so the host
            // must have logging configured before this wrapper is created.
            this._logger = host.Services.GetRequiredService<ILogger<WebHostService>>();
        }

        protected override void OnStarting(string[] args)
        {
            base.OnStarting(args);
        }

        protected override void OnStarted()
        {
            base.OnStarted();
        }
        protected override void OnStopping()
        {
            base.OnStopping();
        }
    }


    static class WebHostServiceExtensions
    {
        public static void RunAsCustomService(this IWebHost host)
        {
            var webHostService = new WebHostService(host);
            ServiceBase.Run(webHostService);
        }
    }
}
