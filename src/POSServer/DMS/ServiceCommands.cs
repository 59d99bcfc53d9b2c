using CommonClasses;

namespace POSServer.DMS
{
    internal static class ServiceCommands
    {
        private static string _envApp;

        /// <summary>
        /// Получение параметров запуска POSWebService
        /// </summary>
        /// <returns></returns>
        public static string GetAppEnv()
        {
            // Returns the stored launch parameters, or null while nothing has assigned them.
            return _envApp;
        }
    }
}
