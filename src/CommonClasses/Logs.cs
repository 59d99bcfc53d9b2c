using System;
using System.IO;
using System.Threading.Tasks;
using Serilog;

namespace CommonClasses
{
    public static class Logs
    {
        /// <summary>
        /// Daily rolling file log at path, keeping fileSizeLimitDays files. Events are not sent to sentryDsn: no such service is reached from here.
        /// </summary>
        public static LoggerConfiguration loggerConfiguration(string path, int fileSizeLimitDays, string sentryDsn)
        {
            return new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.With<ConnectionIdEnricher>()
                .WriteTo.File(path, rollingInterval: RollingInterval.Day, retainedFileCountLimit: fileSizeLimitDays, shared: true,
                    outputTemplate: "{Timestamp:HH:mm:ss.fff} [{Level:u3}] {ConnectionId}{Message:lj}{NewLine}{Exception}");
        }

        /// <summary>
        /// Deletes, in the background, the files in dir that match pattern and were last written before olderThan.
        /// </summary>
        public static void StartDeleteLogs(string dir, string pattern, DateTime olderThan)
        {
            Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                        return;
                    foreach (var file in Directory.GetFiles(dir, pattern))
                        if (File.GetLastWriteTime(file) < olderThan)
                            File.Delete(file);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"Delete logs '{dir}\\{pattern}'");
                }
            });
        }
    }
}
