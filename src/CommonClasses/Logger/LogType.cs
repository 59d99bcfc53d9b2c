/*
 * Kinds of log entry; by numeric order Debug comes after Fatal.
 */
namespace CommonClasses.Logger
{
    public enum LogType
    {
        Info,
        Warning,
        Error,
        Fatal,
        Debug
    }
}
