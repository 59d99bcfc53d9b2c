/*
 * Runs the web host as a Windows service through the ASP.NET Core service base class. Each
 * lifecycle override only defers to the base, so start and stop behave as in that class.
 */
using System.ServiceProcess;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace POSServer
{
    /// <summary>
    /// A program abstraction for <see cref="ServiceBase"/>.
    /// </summary>
    internal class WebHostService : Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService
    {
        private ILogger _logger;

        public WebHostService(IWebHost host): base(host)
        {
            // GetRequiredService throws if no logger is registered, so a host without logging
            // fails at construction.
            _logger = host.Services.GetRequiredService<ILogger<WebHostService>>();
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
}
