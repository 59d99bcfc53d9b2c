using System;
using CommonClasses.Devices.POSTerminal.Statuses;

namespace POSServer.POSTerminals.AsaPECr
{
    /// <summary>
    /// Reads the ErrorReason of a reply, given as its number (0 to 4) or its name, and maps it to
    /// a terminal status.
    /// </summary>
    internal static class ErrorReasonCode
    {
        public static ErrorReason GetErrorReason(string value)
        {
            return Enum.TryParse(value?.Trim(), true, out ErrorReason reason) && Enum.IsDefined(reason) ? reason : ErrorReason.UnknownError;
        }

        public static TerminalStatuses GetStatuses(ErrorReason reason)
        {
            switch (reason)
            {
                case ErrorReason.CANCELLED_BY_USER_OR_USER_TIMEOUT: return TerminalStatuses.TransactionCanceledByUser;
                case ErrorReason.REFUSED_BY_HOST: return TerminalStatuses.Decline;
                case ErrorReason.REFUSED_BY_TERMINAL: return TerminalStatuses.EMVDecline;
                case ErrorReason.NO_ERROR: return TerminalStatuses.Success;
                case ErrorReason.OTHER_ERROR: return TerminalStatuses.Error;
                default: return TerminalStatuses.ResultCodeIsUnknown;
            }
        }
    }
}
