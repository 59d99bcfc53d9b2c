/*
 * Maps a terminal error code string such as "E05" to a TerminalStatuses value. The single method
 * tests the input against a fixed list of codes using ordinal, case-insensitive comparison, so
 * "e05" and "E05" give the same result, and the first matching case sets the returned status. Any
 * code without a case, including E18 through E20, an empty string or null, yields
 * TerminalStatuses.None. E15 and E21 both lead to NeedZReport.
 */
using System;
using CommonClasses.Devices.POSTerminal.Statuses;

#nullable enable

namespace POSServer.POSTerminals.SSI
{
    internal static class ErrorCodeExtensions
    {
        /// <summary>
        /// String.Compare treats null as less than any string, so a null code matches no guard,
        /// does not throw, and returns None.
        /// </summary>
        public static TerminalStatuses GetErrorData(string ErrorCode)
        {
            // None is the result whenever no case below matches.
            TerminalStatuses returnValue = TerminalStatuses.None;
            // The patterns ignore the switch value. Each "var _ when" case only evaluates its
            // guard, in order, so the first true comparison decides the result.
            switch (ErrorCode)
            {
                // OrdinalIgnoreCase compares characters without culture rules. "e00" matches here,
                // but a padded code such as " E00" matches nothing.
                case var _ when String.Compare(ErrorCode, "E00", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.Error;
                    break;
                case var _ when string.Compare(ErrorCode, "E01", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.ProtocolIsNotSupported;
                    break;
                case var _ when string.Compare(ErrorCode, "E02", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.ChecksumError;
                    break;
                case var _ when string.Compare(ErrorCode, "E03", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.JsonFormatError;
                    break;
                case var _ when string.Compare(ErrorCode, "E04", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.RequiredFieldsAreMissing;
                    break;
                case var _ when string.Compare(ErrorCode, "E05", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.CommandExecutionError;
                    break;
                case var _ when string.Compare(ErrorCode, "E06", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.DeviceBusy;
                    break;
                case var _ when string.Compare(ErrorCode, "E07", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.InvalidMerchant;
                    break;
                case var _ when string.Compare(ErrorCode, "E08", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.InterruptProhibited;
                    break;
                case var _ when string.Compare(ErrorCode, "E09", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.ArgumentError;
                    break;
                case var _ when string.Compare(ErrorCode, "E10", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.NoConnectionWithHost;
                    break;
                case var _ when string.Compare(ErrorCode, "E11", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.VerificationErrorPIN;
                    break;
                case var _ when string.Compare(ErrorCode, "E12", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.TransactionCanceledByUser;
                    break;
                case var _ when string.Compare(ErrorCode, "E13", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.WrongMAC;
                    break;
                case var _ when string.Compare(ErrorCode, "E14", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.KeyError;
                    break;
                case var _ when string.Compare(ErrorCode, "E15", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.NeedZReport;
                    break;
                case var _ when string.Compare(ErrorCode, "E16", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.CardError;
                    break;
                case var _ when string.Compare(ErrorCode, "E17", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.EMVDecline;
                    break;
                // E21 gives the same NeedZReport status as E15, so the return value does not show
                // which of the two codes was received.
                case var _ when string.Compare(ErrorCode, "E21", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.NeedZReport;
                    break;

            }
            // Example: "E10" returns NoConnectionWithHost, and "E19" falls through every case and
            // returns None.
            return returnValue;
        }
    }
}
