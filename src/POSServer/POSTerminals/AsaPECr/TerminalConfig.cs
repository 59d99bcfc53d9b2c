namespace POSServer.POSTerminals.AsaPECr
{
    /// <summary>
    /// Terminal config file passed to TRPOSX_Init.
    /// </summary>
    internal class TerminalConfig
    {
        public Terminal Terminal { get; set; }
        public Certs Certs { get; set; }
        public LogConfig Log { get; set; }
        public AsapConfig Asap { get; set; }

        public static TerminalConfig LoadFromFile(string path)
        {
            return SettingsFile.Load<TerminalConfig>(path);
        }

        public string SaveToFile(string path)
        {
            return SettingsFile.Save(this, path);
        }
    }

    /// <summary>
    /// Link to the terminal: Type "TCP" with Url "host:port". Timeouts are in seconds.
    /// </summary>
    internal class Terminal
    {
        public string Type { get; set; }
        public string Url { get; set; }
        public int TimeoutConn { get; set; }
        public int TimeoutResp { get; set; }
        public int MaxCnt { get; set; }
        public int Baudrate { get; set; }
        public string Scheme { get; set; }
        public int TimeoutExchange { get; set; }
    }

    internal class Certs
    {
        public string FileNamePfx { get; set; }
        public string FileNameCerts { get; set; }
        public string FileNameAriaPfx { get; set; }
    }

    internal class LogConfig
    {
        public LogLevel LogLevel { get; set; }
    }

    /// <summary>
    /// Log level of the library's own log.
    /// </summary>
    internal enum LogLevel
    {
        ERROR,
        WARNING,
        INFO,
        DEBUG
    }

    internal class AsapConfig
    {
        public string VersionAsapClient { get; set; }
    }
}
