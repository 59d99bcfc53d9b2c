/*
 * Internal contract giving the log file name for a logging context.
 */
namespace CommonClasses.Logger
{
    internal interface ILoggerContext { string LogFileName { get; } }
}
