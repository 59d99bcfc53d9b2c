using System.IO;
using Serilog;

namespace CommonClasses.Logger
{
    /// <summary>
    /// Gives a class its own log file, in the dated category folder named by LogFileName.
    /// </summary>
    public abstract class LoggerContext : ILoggerContext
    {
        private ILogger _logger;

        public virtual string LogFileName { get; } = string.Empty;

        public ILogger Logger => _logger ??= new LoggerConfiguration()
            .Enrich.With<ConnectionIdEnricher>()
            .WriteTo.File(Path.Combine(LogPathResolver.GetCategoryPathByDate(LogFileName), (string.IsNullOrWhiteSpace(LogFileName) ? "system" : LogFileName) + "_.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:HH:mm:ss.fff} [{Level:u3}] {ConnectionId}{Message:lj}{NewLine}{Exception}",
                shared: true)
            .CreateLogger();
    }
}
