namespace CommonClasses.Devices.POSTerminal.Commands
{
    /// <summary>
    /// Error codes a terminal driver reports after a command (its LastErrorCode).
    /// </summary>
    public enum CommonResponses
    {
        /// <summary>
        /// The terminal rejected the command; the reason is in the terminal's ResponseCode.
        /// </summary>
        Failed = 4
    }
}
