// Stand-in for Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService (the package is not served here):
// a ServiceBase that starts the IWebHost when the service starts and stops it when the service stops.
using System;
using System.ServiceProcess;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public class WebHostService : ServiceBase
    {
        private readonly IWebHost _host;

        public WebHostService(IWebHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        protected sealed override void OnStart(string[] args)
        {
            OnStarting(args);
            _host.Start();
            OnStarted();
        }

        protected sealed override void OnStop()
        {
            OnStopping();
            _host.StopAsync().GetAwaiter().GetResult();
            _host.Dispose();
            OnStopped();
        }

        protected virtual void OnStarting(string[] args) { }
        protected virtual void OnStarted() { }
        protected virtual void OnStopping() { }
        protected virtual void OnStopped() { }
    }
}
