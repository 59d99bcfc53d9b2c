/*
 * Converts a terminal state code such as "S02" into a TerminalStatuses value, in the same way the
 * error-code mapping handles E-prefixed codes. Each guard compares the input ordinally and
 * case-insensitively against one code from S00 to S08, and the first match sets the result. Codes
 * outside that range, an empty string or null match no case and give TerminalStatuses.None.
 */
using System;
using CommonClasses.Devices.POSTerminal.Statuses;

#nullable enable

namespace POSServer.POSTerminals.SSI
{
    internal static class TerminalsStatus_SSI_JSON
    {
        public static TerminalStatuses GetTerminalStatus(string strStatus)
        {
            // The result stays None unless one of the guards below matches.
            TerminalStatuses returnValue = TerminalStatuses.None;
            switch (strStatus)
            {
                case var _ when String.Compare(strStatus, "S00", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.StandbyMode;
                    break;
                case var _ when string.Compare(strStatus, "S01", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.KeepAlive;
                    break;
                case var _ when string.Compare(strStatus, "S02", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.WaitingForCard;
                    break;
                case var _ when string.Compare(strStatus, "S03", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.PinEntryIsNeeded;
                    break;
                case var _ when string.Compare(strStatus, "S04", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.CommunicationWithBank;
                    break;
                case var _ when string.Compare(strStatus, "S05", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.PrintingReceipt;
                    break;
                case var _ when string.Compare(strStatus, "S06", StringComparison.OrdinalIgnoreCase) == 0:
                    // S06 yields the same NeedZReport status that error codes E15 and E21 produce.
                    // A caller that checks for that status sees it for both kinds of report.
                    returnValue = TerminalStatuses.NeedZReport;
                    break;
                case var _ when string.Compare(strStatus, "S07", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.RequiresOutCardFromCardSlot;
                    break;
                case var _ when string.Compare(strStatus, "S08", StringComparison.OrdinalIgnoreCase) == 0:
                    returnValue = TerminalStatuses.PaymentSignMode;
                    break;
            }
            // Example: "s04" returns CommunicationWithBank because case is ignored, and "S09"
            // returns None.
            return returnValue;
        }
    }
}
