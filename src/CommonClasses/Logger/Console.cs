namespace CommonClasses.Logger
{
    /// <summary>
    /// Writes a message to the common log at the level of its type.
    /// </summary>
    public static class Console
    {
        public static void Log(string msg, LogType type)
        {
            switch (type)
            {
                case LogType.Warning: Serilog.Log.Warning(msg); break;
                case LogType.Error: Serilog.Log.Error(msg); break;
                case LogType.Fatal: Serilog.Log.Fatal(msg); break;
                case LogType.Debug: Serilog.Log.Debug(msg); break;
                default: Serilog.Log.Information(msg); break;
            }
        }
    }
}
