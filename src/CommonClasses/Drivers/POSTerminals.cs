/*
 * Fetches the installer path for a terminal, identified by vendor ID, product ID and OS
 * architecture, from an update service and runs that installer. It reports success only when the
 * installer exits with code 0.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

using Serilog;

using CommonClasses.Routes;

using CommonClasses.Drivers.Protocol;
using CommonClasses.SwaggerSchemas.Devices.POS;
using CommonClasses.TerminalsData;

namespace CommonClasses.Drivers
{
    public static class POSTerminals
    {
        public static async Task<bool> DownloadAndInstallDeviceDriver(string idVendor, string idProduct, string archOS, string updateServer = null)
        {
            // 1. Загрузить инструкцию с сервера и инсталлировать/обновить драйвер если нужно
            int result = 1;

            Routes.Routes route = new()
            {
                server = "api.pos-updates.example",
                service = "update-service"
            };
            // A blank updateServer uses the client's default setup; otherwise the given address is
            // used.
            if (string.IsNullOrWhiteSpace(updateServer))
                route.CreateClient();
            else
                route.CreateClient(updateServer);

            try
            {
                // The architecture is lower-cased before the lookup, and a null archOS throws here
                // and is caught below, giving false. When no package path comes back, the method
                // returns false without running anything.
                string? pathInstallPackage = RouteDrivers.GetInstallPackageOfTerminal(route, idVendor, idProduct, archOS.ToLower() ?? "");
                if (string.IsNullOrWhiteSpace(pathInstallPackage))
                {
                    return false;
                }

                Log.Information("Install driver " + pathInstallPackage);

                CommonClasses.SystemOperations.Process.ProcessRunner _ProcessRunner = new();
                // .Result blocks the current thread until StartProcess's task completes and yields
                // the installer's exit code.
                result = _ProcessRunner.StartProcess(pathInstallPackage, "", true).Result;
                Log.Information(string.Format("Exit code => {0}", result));
            }
            catch (Exception e)
            {
                Log.Fatal(e.Message ?? "");
                return false;
            }

            return result == 0;
        }
    }

}
