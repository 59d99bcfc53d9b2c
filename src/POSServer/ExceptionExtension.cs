using CommonClasses;
using CommonClasses.Devices.POSTerminal.Statuses;

namespace POSServer
{
    /// <summary>
    /// The service exceptions as the server's drivers call them.
    /// </summary>
    internal static class ExceptionExtension
    {
        public static ServiceCommandsExceptions GetServiceCommandException(TerminalStatuses status, string error = null)
            => CommonClasses.ExceptionExtension.GetServiceCommandException(status, error);
    }
}
