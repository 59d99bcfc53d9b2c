/*
 * Holds the answer to a terminal operation: a success flag, a numeric code, error and message
 * texts, the terminal status, and the operation data.
 */
using CommonClasses.Devices.POSTerminal.Statuses;

namespace CommonClasses
{
    /// <summary>
    /// Answer of a terminal operation.
    /// </summary>
    public class BaseResponseDTO
    {
        public string id { get; set; }
        public bool success { get; set; }
        public int code { get; set; }
        public string error { get; set; }
        public string msg { get; set; }
        public TerminalStatuses terminalStatus { get; set; }
        public ResponseDTO result { get; set; }
    }
}
